// Stand-in for RhinoCommon's Rhino.PlugIns.PlugIn and Rhino's plug-in loader: a plug-in assembly the host
// loads is known by its assembly Guid; loading creates its PlugIn subclass, calls OnLoad and, when that
// succeeds, registers the assembly's commands.
using System.Reflection;
using System.Runtime.InteropServices;
using Rhino.Commands;

namespace Rhino.PlugIns
{
    public enum LoadReturnCode { ErrorNoDialog = -1, ErrorShowDialog = 0, Success = 1 }

    public abstract class PlugIn
    {
        private static readonly Dictionary<Guid, Assembly> Known = new Dictionary<Guid, Assembly>();
        private static readonly Dictionary<Guid, PlugIn> Loaded = new Dictionary<Guid, PlugIn>();

        public Guid Id { get; private set; }

        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

        protected virtual void OnShutdown() { }

        public static PlugIn Find(Guid plugInId)
        {
            lock (Loaded) return Loaded.TryGetValue(plugInId, out var plugIn) ? plugIn : null;
        }

        /// <summary>True when the host knows the plug-in; <paramref name="loaded"/> tells whether it is loaded.</summary>
        public static bool PlugInExists(Guid id, out bool loaded, out bool loadProtected)
        {
            loadProtected = false;
            lock (Loaded) loaded = Loaded.ContainsKey(id);
            lock (Known) return Known.ContainsKey(id);
        }

        /// <summary>Loads a plug-in the host knows; a failed load is reported on the command line.</summary>
        public static bool LoadPlugIn(Guid pluginId, bool loadQuietly, bool forceLoad)
        {
            if (Find(pluginId) != null) return true;
            Assembly assembly;
            lock (Known)
                if (!Known.TryGetValue(pluginId, out assembly)) return false;
            if (Load(pluginId, assembly, out var errorMessage) == LoadReturnCode.Success) return true;
            RhinoApp.WriteLine($"Unable to load {assembly.GetName().Name} plug-in: {errorMessage}");
            return false;
        }

        /// <summary>
        /// Stand-in host entry point: makes the plug-in assembly known by its [assembly: Guid] and loads it.
        /// </summary>
        public static LoadReturnCode LoadPlugInAssembly(Assembly assembly, out string errorMessage)
        {
            var guid = assembly.GetCustomAttribute<GuidAttribute>()
                ?? throw new ArgumentException($"{assembly.GetName().Name} has no assembly Guid.", nameof(assembly));
            var id = new Guid(guid.Value);
            lock (Known) Known[id] = assembly;
            errorMessage = null;
            return Find(id) != null ? LoadReturnCode.Success : Load(id, assembly, out errorMessage);
        }

        /// <summary>Stand-in host entry point: calls OnShutdown of every loaded plug-in, as Rhino does when it closes.</summary>
        public static void ShutdownPlugIns()
        {
            PlugIn[] plugIns;
            lock (Loaded)
            {
                plugIns = Loaded.Values.ToArray();
                Loaded.Clear();
            }
            foreach (var plugIn in plugIns)
            {
                try { plugIn.OnShutdown(); }
                catch (Exception exception) { Console.Error.WriteLine($"{plugIn.GetType().Assembly.GetName().Name} shutdown failed: {exception}"); }
            }
        }

        private static LoadReturnCode Load(Guid id, Assembly assembly, out string errorMessage)
        {
            errorMessage = null;
            var types = assembly.GetTypes().Where(type => !type.IsAbstract).ToArray();
            var plugInType = types.SingleOrDefault(type => typeof(PlugIn).IsAssignableFrom(type));
            if (plugInType == null)
            {
                errorMessage = "The assembly holds no plug-in class.";
                return LoadReturnCode.ErrorShowDialog;
            }
            LoadReturnCode result;
            try
            {
                var plugIn = (PlugIn)Activator.CreateInstance(plugInType, true);
                plugIn.Id = id;
                result = plugIn.OnLoad(ref errorMessage);
                if (result == LoadReturnCode.Success)
                {
                    lock (Loaded) Loaded[id] = plugIn;
                    foreach (var type in types.Where(type => typeof(Command).IsAssignableFrom(type)))
                        Command.Register((Command)Activator.CreateInstance(type, true));
                }
            }
            catch (Exception exception)
            {
                errorMessage = (exception is TargetInvocationException { InnerException: { } inner } ? inner : exception).Message;
                result = LoadReturnCode.ErrorShowDialog;
            }
            if (result != LoadReturnCode.Success && string.IsNullOrEmpty(errorMessage))
                errorMessage = "OnLoad failed.";
            return result;
        }
    }
}
