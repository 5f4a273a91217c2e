// Stand-in for Grasshopper.Kernel: documents, components and their parameters, and a plain solve the host
// runs (ComputeData: inputs collect their persistent data, outputs are cleared, SolveInstance runs once,
// as iteration 0). Components come from .gha assemblies the host loads through Instances.ComponentServer.
using System.Drawing;
using System.Reflection;
using GH_IO.Serialization;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel
{
    public enum GH_ParamAccess { item, list, tree }

    public enum GH_Exposure { primary = 2 }

    public enum GH_RuntimeMessageLevel { Remark = 1, Warning = 10, Error = 20 }

    public enum GH_DocumentContext { Loaded = 2, Unloaded = 3, Open = 4 }

    public abstract class GH_AssemblyInfo
    {
        public virtual string Name => null;
        public virtual Bitmap Icon => null;
        public virtual string Description => null;
        public virtual Guid Id => Guid.Empty;
        public virtual string AuthorName => null;
        public virtual string AuthorContact => null;
        public virtual string AssemblyVersion => null;
    }

    public interface IGH_DocumentObject
    {
        string Name { get; }
        IGH_Attributes Attributes { get; }
        void AddedToDocument(GH_Document document);
        void RemovedFromDocument(GH_Document document);
    }

    public interface IGH_Component : IGH_DocumentObject { }

    public abstract class GH_DocumentObject : IGH_DocumentObject
    {
        protected IGH_Attributes m_attributes;

        protected GH_DocumentObject(string name, string nickname, string description, string category, string subCategory)
        {
            Name = name;
            NickName = nickname;
            Description = description;
            Category = category;
            SubCategory = subCategory;
        }

        public string Name { get; set; }
        public string NickName { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
        public string SubCategory { get; set; }
        public abstract Guid ComponentGuid { get; }
        protected virtual Bitmap Icon => null;
        public virtual GH_Exposure Exposure => GH_Exposure.primary;

        public IGH_Attributes Attributes
        {
            get
            {
                if (m_attributes == null) CreateAttributes();
                return m_attributes;
            }
        }

        public abstract void CreateAttributes();

        public virtual void AddedToDocument(GH_Document document) { }

        public virtual void RemovedFromDocument(GH_Document document) { }

        public virtual void DocumentContextChanged(GH_Document document, GH_DocumentContext context) { }

        /// <summary>The stand-in draws nothing.</summary>
        public void OnDisplayExpired(bool redraw) { }
    }

    public abstract class GH_Component : GH_DocumentObject, IGH_Component
    {
        private readonly List<(GH_RuntimeMessageLevel Level, string Text)> _messages = new List<(GH_RuntimeMessageLevel, string)>();

        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory)
        {
            RegisterInputParams(new GH_InputParamManager(Params));
            RegisterOutputParams(new GH_OutputParamManager(Params));
        }

        public GH_ComponentParamServer Params { get; } = new GH_ComponentParamServer();

        public string Message { get; set; }

        protected abstract void RegisterInputParams(GH_InputParamManager pManager);

        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);

        protected abstract void SolveInstance(IGH_DataAccess DA);

        public override void CreateAttributes() => m_attributes = new GH_ComponentAttributes(this);

        /// <summary>Restores the input parameters the reader carries.</summary>
        public virtual bool Read(GH_IReader reader)
        {
            Params.Input.Clear();
            Params.Input.AddRange(reader.InputParams);
            return true;
        }

        public void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text)
        {
            lock (_messages) _messages.Add((level, text));
        }

        public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level)
        {
            lock (_messages) return _messages.Where(message => message.Level == level).Select(message => message.Text).ToList();
        }

        public void ClearRuntimeMessages()
        {
            lock (_messages) _messages.Clear();
        }

        /// <summary>Solves the component once: inputs take their persistent data, outputs start empty, iteration 0.</summary>
        public void ComputeData()
        {
            ClearRuntimeMessages();
            foreach (var input in Params.Input) input.CollectData();
            foreach (var output in Params.Output) output.VolatileData.Clear();
            SolveInstance(new GH_DataAccess(this, 0));
        }

        private sealed class GH_DataAccess : IGH_DataAccess
        {
            private readonly GH_Component _component;

            public GH_DataAccess(GH_Component component, int iteration)
            {
                _component = component;
                Iteration = iteration;
            }

            public int Iteration { get; }

            public bool GetData<T>(int index, ref T destination)
            {
                // Takes the Iteration-th item of the input's data flattened over all its branches;
                // Grasshopper instead picks each iteration's item by matching the inputs' branches
                // and items.
                var item = _component.Params.Input[index].VolatileData.AllData(false).ElementAtOrDefault(Iteration);
                switch (item)
                {
                    case null:
                        return false;
                    case T same:
                        destination = same;
                        return true;
                    default:
                        if (!item.CastTo<T>(out var cast)) return false;
                        destination = cast;
                        return true;
                }
            }

            public bool SetData(int paramIndex, object data)
            {
                _component.Params.Output[paramIndex].AddVolatileData(new GH_Path(0), Iteration, data);
                return true;
            }
        }
    }

    public interface IGH_DataAccess
    {
        int Iteration { get; }
        bool GetData<T>(int index, ref T destination);
        bool SetData(int paramIndex, object data);
    }

    public interface IGH_Param
    {
        string Name { get; set; }
        string NickName { get; set; }
        string Description { get; set; }
        GH_ParamAccess Access { get; set; }
        bool Optional { get; set; }
        IGH_Structure VolatileData { get; }
        int VolatileDataCount { get; }
        void AddVolatileData(GH_Path path, int index, object data);
        void CollectData();
    }

    public interface IGH_PersistentParam
    {
        void SetPersistentData(params object[] values);
    }

    public abstract class GH_Param<T> : IGH_Param where T : class, IGH_Goo, new()
    {
        public string Name { get; set; }
        public string NickName { get; set; }
        public string Description { get; set; }
        public GH_ParamAccess Access { get; set; }
        public bool Optional { get; set; }
        public GH_Structure<T> VolatileData { get; } = new GH_Structure<T>();
        IGH_Structure IGH_Param.VolatileData => VolatileData;
        public int VolatileDataCount => VolatileData.DataCount;

        public void AddVolatileData(GH_Path path, int index, object data) => VolatileData.Insert(Convert(data), path, index);

        /// <summary>Fills the volatile data; the stand-in has no wires, so a parameter collects nothing of its own.</summary>
        public virtual void CollectData() => VolatileData.Clear();

        internal static T Convert(object data)
        {
            if (data == null || data is T) return (T)data;
            var goo = new T();
            if (!goo.CastFrom(data))
                throw new InvalidCastException($"Data conversion failed from {(data as IGH_Goo)?.TypeName ?? data.GetType().Name} to {goo.TypeName}.");
            return goo;
        }
    }

    public abstract class GH_PersistentParam<T> : GH_Param<T>, IGH_PersistentParam where T : class, IGH_Goo, new()
    {
        public GH_Structure<T> PersistentData { get; } = new GH_Structure<T>();

        public void SetPersistentData(params object[] values)
        {
            var items = values.Select(Convert).ToList();
            PersistentData.Clear();
            foreach (var item in items) PersistentData.Append(item, new GH_Path(0));
        }

        public override void CollectData()
        {
            VolatileData.Clear();
            foreach (var item in PersistentData.AllData(false)) VolatileData.Append((T)item, new GH_Path(0));
        }
    }

    public sealed class GH_ComponentParamServer
    {
        public List<IGH_Param> Input { get; } = new List<IGH_Param>();
        public List<IGH_Param> Output { get; } = new List<IGH_Param>();

        public bool RegisterInputParam(IGH_Param new_param)
        {
            Input.Add(new_param);
            return true;
        }

        /// <summary>
        /// isolate is ignored here, where there are no wires; in Grasshopper, true also disconnects
        /// the parameter's sources.
        /// </summary>
        public bool UnregisterInputParameter(IGH_Param param, bool isolate) => Input.Remove(param);

        /// <summary>
        /// Empty here, unlike Grasshopper, where it signals that the parameter set has changed.
        /// </summary>
        public void OnParametersChanged() { }
    }

    public sealed class GH_InputParamManager
    {
        private readonly GH_ComponentParamServer _params;

        internal GH_InputParamManager(GH_ComponentParamServer parameters) { _params = parameters; }

        public IGH_Param this[int index] => _params.Input[index];

        public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access, int @default)
        {
            var parameter = new Param_Integer { Name = name, NickName = nickname, Description = description, Access = access };
            parameter.SetPersistentData(@default);
            _params.Input.Add(parameter);
            return _params.Input.Count - 1;
        }
    }

    public sealed class GH_OutputParamManager
    {
        private readonly GH_ComponentParamServer _params;

        internal GH_OutputParamManager(GH_ComponentParamServer parameters) { _params = parameters; }

        public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access)
        {
            _params.Output.Add(new Param_String { Name = name, NickName = nickname, Description = description, Access = access });
            return _params.Output.Count - 1;
        }
    }

    public class GH_Document
    {
        private readonly List<IGH_DocumentObject> _objects = new List<IGH_DocumentObject>();

        public IList<IGH_DocumentObject> Objects => _objects.AsReadOnly();

        /// <summary>
        /// index is ignored and the object always goes last, unlike Grasshopper, which inserts it
        /// at a non-negative index.
        /// </summary>
        public bool AddObject(IGH_DocumentObject obj, bool update, int index = -1)
        {
            if (_objects.Contains(obj)) return false;
            _objects.Add(obj);
            obj.AddedToDocument(this);
            return true;
        }

        public bool RemoveObject(IGH_DocumentObject obj, bool update)
        {
            if (!_objects.Remove(obj)) return false;
            obj.RemovedFromDocument(this);
            return true;
        }
    }

    /// <summary>The components of the .gha assemblies the host has loaded.</summary>
    public sealed class GH_ComponentServer
    {
        private readonly List<Type> _componentTypes = new List<Type>();

        /// <summary>Stand-in host entry point: loads a .gha assembly and returns its GH_AssemblyInfo.</summary>
        public GH_AssemblyInfo LoadAssembly(Assembly assembly)
        {
            var types = assembly.GetTypes().Where(type => !type.IsAbstract).ToArray();
            var infoType = types.FirstOrDefault(type => typeof(GH_AssemblyInfo).IsAssignableFrom(type))
                ?? throw new InvalidOperationException($"{assembly.GetName().Name} has no GH_AssemblyInfo.");
            lock (_componentTypes)
                _componentTypes.AddRange(types.Where(type => typeof(GH_Component).IsAssignableFrom(type) && type.GetConstructor(Type.EmptyTypes) != null));
            return (GH_AssemblyInfo)Activator.CreateInstance(infoType);
        }

        /// <summary>Stand-in host entry point: a new instance of the loaded component with this name, or null.</summary>
        public GH_Component EmitObject(string name)
        {
            Type[] types;
            lock (_componentTypes) types = _componentTypes.ToArray();
            return types.Select(type => (GH_Component)Activator.CreateInstance(type))
                .FirstOrDefault(component => string.Equals(component.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
