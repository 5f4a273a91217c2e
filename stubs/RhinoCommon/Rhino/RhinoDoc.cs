// Stand-in for RhinoCommon's RhinoDoc and its object table: one active document holding points, with
// undo records that snapshot the object table and _Undo/_Redo that restore them.
using System.Collections;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;

namespace Rhino
{
    public sealed class RhinoDoc
    {
        private static uint _nextSerialNumber;
        private readonly object _gate = new object();
        private readonly Stack<UndoRecord> _undo = new Stack<UndoRecord>();
        private readonly Stack<UndoRecord> _redo = new Stack<UndoRecord>();
        private uint _nextRecord = 1;
        private uint _activeRecord;
        private string _activeDescription;
        private RhinoObject[] _activeBefore;
        private int _runningCommands;

        private RhinoDoc()
        {
            RuntimeSerialNumber = Interlocked.Increment(ref _nextSerialNumber);
            Objects = new ObjectTable(_gate);
        }

        public static RhinoDoc ActiveDoc { get; private set; }

        /// <summary>Stand-in host entry point: creates a new empty document, which becomes the active one.</summary>
        public static RhinoDoc Create(string modelTemplateFileName)
        {
            // The template file name is ignored here, whereas Rhino uses that template to set up
            // the new document.
            var doc = new RhinoDoc();
            ActiveDoc = doc;
            return doc;
        }

        public uint RuntimeSerialNumber { get; }
        public ObjectTable Objects { get; }
        public ViewTable Views { get; } = new ViewTable();
        public bool IsCommandRunning => Volatile.Read(ref _runningCommands) > 0;

        public bool UndoRecordingIsActive
        {
            get { lock (_gate) return _activeRecord != 0; }
        }

        /// <summary>Starts a record of the object table; 0 while another record is active.</summary>
        public uint BeginUndoRecord(string description)
        {
            lock (_gate)
            {
                if (_activeRecord != 0) return 0;
                _activeRecord = _nextRecord++;
                _activeDescription = description;
                _activeBefore = Objects.Snapshot();
                return _activeRecord;
            }
        }

        /// <summary>Ends the record; a record that changed the object table can be undone.</summary>
        public bool EndUndoRecord(uint undoRecordSerialNumber)
        {
            lock (_gate)
            {
                if (undoRecordSerialNumber == 0 || undoRecordSerialNumber != _activeRecord) return false;
                var after = Objects.Snapshot();
                if (!after.SequenceEqual(_activeBefore))
                {
                    _undo.Push(new UndoRecord(_activeDescription, _activeBefore, after));
                    _redo.Clear();
                }
                _activeRecord = 0;
                _activeBefore = null;
                _activeDescription = null;
                return true;
            }
        }

        internal Result RunCommand(string name, Func<Result> run)
        {
            Interlocked.Increment(ref _runningCommands);
            var record = BeginUndoRecord(name);
            try { return run(); }
            finally
            {
                if (record != 0) EndUndoRecord(record);
                Interlocked.Decrement(ref _runningCommands);
            }
        }

        internal bool Undo() => Step(_undo, _redo, redo: false);

        internal bool Redo() => Step(_redo, _undo, redo: true);

        private bool Step(Stack<UndoRecord> from, Stack<UndoRecord> to, bool redo)
        {
            UndoRecord record;
            lock (_gate)
            {
                if (_activeRecord != 0 || from.Count == 0)
                {
                    RhinoApp.WriteLine(redo ? "Nothing to redo." : "Nothing to undo.");
                    return false;
                }
                record = from.Pop();
                Objects.Restore(redo ? record.After : record.Before);
                to.Push(record);
            }
            RhinoApp.WriteLine((redo ? "Redo " : "Undo ") + record.Description);
            Command.OnUndoRedo(new UndoRedoEventArgs(isEndUndo: !redo, isEndRedo: redo));
            return true;
        }

        private sealed record UndoRecord(string Description, RhinoObject[] Before, RhinoObject[] After);
    }
}

namespace Rhino.DocObjects
{
    /// <summary>
    /// The stub object carries only an id and a point location, while RhinoCommon's RhinoObject
    /// also exposes Geometry, Attributes and much more.
    /// </summary>
    public class RhinoObject
    {
        internal RhinoObject(Geometry.Point3d location)
        {
            Id = Guid.NewGuid();
            Location = location;
        }

        public Guid Id { get; }
        public bool IsValid => Location.IsValid;
        internal Geometry.Point3d Location { get; }
    }
}

namespace Rhino.DocObjects.Tables
{
    public sealed class ObjectTable : IEnumerable<RhinoObject>
    {
        private readonly object _gate;
        /// <summary>
        /// The stub table holds only points added through AddPoint, with none of the other Add
        /// methods of RhinoCommon's ObjectTable.
        /// </summary>
        private List<RhinoObject> _objects = new List<RhinoObject>();

        internal ObjectTable(object gate) { _gate = gate; }

        public Guid AddPoint(Geometry.Point3d point)
        {
            var added = new RhinoObject(point);
            lock (_gate) _objects.Add(added);
            return added.Id;
        }

        public IEnumerator<RhinoObject> GetEnumerator() => ((IEnumerable<RhinoObject>)Snapshot()).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal RhinoObject[] Snapshot()
        {
            lock (_gate) return _objects.ToArray();
        }

        internal void Restore(RhinoObject[] objects)
        {
            lock (_gate) _objects = new List<RhinoObject>(objects);
        }
    }

    public sealed class ViewTable
    {
        /// <summary>The stand-in has no viewports to draw.</summary>
        public void Redraw() { }
    }
}
