// Stand-in for RhinoCommon's Rhino.Commands: commands registered by name when their plug-in loads,
// run by RhinoApp.RunScript, and the UndoRedo event raised by _Undo and _Redo.
namespace Rhino.Commands
{
    /// <summary>
    /// Only Success and Failure exist in this stub, while RhinoCommon's Result also has Cancel,
    /// Nothing and further codes.
    /// </summary>
    public enum Result { Success = 0, Failure = 3 }

    public enum RunMode { Interactive = 0, Scripted = 1 }

    public class UndoRedoEventArgs : EventArgs
    {
        internal UndoRedoEventArgs(bool isEndUndo, bool isEndRedo)
        {
            IsEndUndo = isEndUndo;
            IsEndRedo = isEndRedo;
        }

        public bool IsEndUndo { get; }
        public bool IsEndRedo { get; }
    }

    public abstract class Command
    {
        private static readonly Dictionary<string, Command> Registered = new Dictionary<string, Command>(StringComparer.OrdinalIgnoreCase);

        public static event EventHandler<UndoRedoEventArgs> UndoRedo;

        public abstract string EnglishName { get; }

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        internal Result Run(RhinoDoc doc, RunMode mode) => RunCommand(doc, mode);

        internal static void Register(Command command)
        {
            lock (Registered) Registered[command.EnglishName] = command;
        }

        internal static Command Find(string englishName)
        {
            lock (Registered) return Registered.TryGetValue(englishName, out var command) ? command : null;
        }

        internal static void OnUndoRedo(UndoRedoEventArgs args) => UndoRedo?.Invoke(null, args);
    }
}
