/*
 * Builds the CAD command API from an embedded catalog of Rhino MCP, Cordyceps and image-edit
 * capabilities. It serves that API through a loopback CadTransportServer and the adapter process
 * that goes with it. All start and stop requests pass through one ComponentServerLifecycle, the
 * only caller of StartCore and StopCore, and it calls them inside its lock. The lifecycle
 * arbitrates between plain starts, explicit standalone starts and a component owner identified by
 * a GUID that fixes the HTTP port. AdapterChanged is raised after that lock is released.
 */
using Newtonsoft.Json;
using Seltalin.Cad.Api;
using Seltalin.Cad.Service.ImageEdit;
using Seltalin.Cad.Service.Rhino;
using Seltalin.Cad.Tools.Banana;
using Seltalin.Cad.Tools.Seg;
using Seltalin.Cad.Tools.Upscale;
using Seltalin.Cad.Transport;
using Rhino;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace Seltalin.Cad.Host.Rhino
{
    /// <summary>
    /// Manages the CAD transport server lifecycle
    /// </summary>
    public static class CadTransportServerController
    {
        /// <summary>
        /// Created together in StartCore and cleared together in StopCore.
        /// </summary>
        private static CadTransportServer _server;
        private static HttpClient _imageHttpClient;
        private static AdapterProcessHost _adapter;
        public static AdapterProcessHost Adapter => _adapter;
        public static string LastStartupError => Lifecycle.LastStartupError;
        public static event EventHandler AdapterChanged;
        public static bool StartServer() => Lifecycle.Start(false);
        public static bool StartStandaloneServer() => Lifecycle.Start(true);
        public static string AcquireComponentServer(string ownerId, int port) => Lifecycle.Acquire(ownerId, port);
        public static void ReleaseComponentServer(string ownerId) => Lifecycle.Release(ownerId);
        private static bool StartCore(int httpPort)
        {
            if (_adapter != null && _server?.IsRunning() != true) throw new InvalidOperationException("The previous adapter has not stopped.");
            if (httpPort != 0) ComponentServerLifecycle.CheckPortAvailable(httpPort);
            if (_server == null)
            {
                var ownership = new NativeOwnership();
                _imageHttpClient = CreateImageHttpClient();
                var imageEditService = new ImageEditService(
                    new BananaApiTool(_imageHttpClient),
                    new SegApiTool(_imageHttpClient),
                    new UpscaleApiTool(_imageHttpClient));
                var imageEditApi = new ImageEditCommandApi(imageEditService);

                CadCommandApi cadApi;
                try
                {
                    cadApi = new CadCommandApi(
                        new CadService(CapabilityRegistry.LoadEmbedded(
                            new Dictionary<string, ICadCapabilitySource>
                            {
                                ["rhinomcp"] = new RhinoMcpCapabilities(),
                                ["cordyceps"] = new CordycepsCapabilities(),
                                ["image-edit"] = new ImageEditCapabilities(arguments => imageEditApi
                                    .ExecuteAsync(arguments).GetAwaiter().GetResult())
                            })));
                }
                catch (Exception exception)
                {
                    _imageHttpClient.Dispose();
                    _imageHttpClient = null;
                    var startup = new CatalogStartupException(exception);
                    RhinoApp.WriteLine("Seltalin: " + startup.Message);
                    throw startup;
                }

                _server = new CadTransportServer(cadApi, "127.0.0.1", 0, ownership);

                if (!_server.Start())
                {
                    _server = null;
                    _imageHttpClient?.Dispose();
                    _imageHttpClient = null;
                    return false;
                }
                // The adapter shares the server's ownership object and receives the port the
                // server actually bound.
                _adapter = new AdapterProcessHost(ownership, _server.Port, httpPort);
                _adapter.Start();
                return true;
            }

            if (_server.Start()) return true;
            _server = null;
            _imageHttpClient?.Dispose();
            _imageHttpClient = null;
            return false;
        }

        private static readonly ComponentServerLifecycle Lifecycle = new ComponentServerLifecycle(
            StartCore,
            StopCore,
            () => _server?.IsRunning() == true,
            NotifyAdapterChanged);

        /// <summary>
        /// Stops the CAD transport server
        /// </summary>
        public static void StopServer() => Lifecycle.Shutdown();
        /// <summary>
        /// The adapter is disposed first, killing its process and deleting its endpoint file; the
        /// finally still releases the server and image client if that throws.
        /// </summary>
        private static void StopCore()
        {
            try
            {
                _adapter?.Dispose();
                _adapter = null;
            }
            finally
            {
                _server?.Stop();
                _server = null;
                _imageHttpClient?.Dispose();
                _imageHttpClient = null;
            }
        }

        /// <summary>
        /// Checks if the server is currently running
        /// </summary>
        /// <returns>True if server is running</returns>
        public static bool IsServerRunning() => Lifecycle.IsRunning();

        /// <summary>
        /// Each subscriber runs separately with exceptions swallowed, so one failing handler
        /// neither stops the rest nor escapes from the lifecycle's finally blocks.
        /// </summary>
        private static void NotifyAdapterChanged()
        {
            var changed = AdapterChanged;
            if (changed == null) return;
            foreach (EventHandler handler in changed.GetInvocationList())
            {
                try { handler(null, EventArgs.Empty); }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// No redirects, gzip and deflate, a 15 s connect timeout, four connections per server,
        /// connections recycled after 10 minutes, and no overall timeout here.
        /// </summary>
        private static HttpClient CreateImageHttpClient() => new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
            ConnectTimeout = TimeSpan.FromSeconds(15),
            MaxConnectionsPerServer = 4,
            PooledConnectionLifetime = TimeSpan.FromMinutes(10)
        }) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
    }

    /// <summary>
    /// _owner and _port record the component holding the server. _passiveSuppressed blocks plain
    /// starts once a component has acquired or released the server, or after Shutdown. _shutdown is
    /// permanent.
    /// </summary>
    internal sealed class ComponentServerLifecycle
    {
        private readonly Func<int, bool> _start;
        private readonly Action _stop;
        private readonly Func<bool> _running;
        private readonly Action _changed;
        private Guid? _owner;
        private int _port;
        private bool _passiveSuppressed;
        private bool _shutdown;
        private readonly object _gate = new object();
        internal string LastStartupError { get; private set; }
        internal ComponentServerLifecycle(Func<int, bool> start, Action stop, Func<bool> running, Action changed)
        {
            _start = start;
            _stop = stop;
            _running = running;
            _changed = changed;
        }
        /// <summary>
        /// Checks run in this order: shutdown refuses; an owner's server is only reported, never
        /// started; suppression refuses plain starts; a running server returns true; an explicit
        /// start clears suppression. Listeners are notified only when a start was attempted, and
        /// failures other than catalog errors just return false.
        /// </summary>
        internal bool Start(bool explicitStandalone)
        {
            var shouldNotify = false;
            try
            {
                lock (_gate)
                {
                    if (_shutdown) return false;
                    if (_owner != null) return _running();
                    if (_passiveSuppressed && !explicitStandalone) return false;
                    if (_running()) return true;
                    if (explicitStandalone) _passiveSuppressed = false;
                    shouldNotify = true;
                    LastStartupError = null;
                    try { return _start(0); }
                    catch (CatalogStartupException startup)
                    {
                        LastStartupError = startup.Message;
                        return false;
                    }
                    catch (Exception) { return false; }
                }
            }
            finally
            {
                if (shouldNotify) _changed();
            }
        }
        /// <summary>
        /// Returns null on success, otherwise a message. Owner and port are recorded before
        /// starting, so a failed start still leaves the component as owner. Example: owner A on
        /// 8000 calling Acquire(A, 8001) stops and restarts on 8001; owner B is refused.
        /// </summary>
        internal string Acquire(string ownerId, int port)
        {
            if (!Guid.TryParse(ownerId, out var parsed) || parsed == Guid.Empty)
                return "The component lifecycle owner is invalid.";
            if (port < 1 || port > 65535) return "MCP HTTP port must be between 1 and 65535.";
            var changed = false;
            try
            {
                lock (_gate)
                {
                    if (_shutdown) return "The Rhino host is shutting down.";
                    if (_owner != null && _owner.Value != parsed)
                        return "The shared MCP server is already owned by another Seltalin component.";
                    var bindingChanged = _owner == null || _port != port;
                    _owner = parsed;
                    _port = port;
                    _passiveSuppressed = true;
                    // Same owner, same port and a running server leave everything untouched
                    // without notifying.
                    if (!bindingChanged && _running()) return null;
                    changed = true;
                    LastStartupError = null;
                    try
                    {
                        _stop();
                        return _start(port) ? null : "The component's MCP service could not start.";
                    }
                    catch (SocketException)
                    {
                        return $"MCP HTTP port {port} is unavailable. Choose another port.";
                    }
                    catch (CatalogStartupException startup)
                    {
                        return LastStartupError = startup.Message;
                    }
                    catch (Exception)
                    {
                        return "The component's MCP service could not be rebound safely.";
                    }
                }
            }
            finally
            {
                if (changed) _changed();
            }
        }
        /// <summary>
        /// Only the current owner can release; an unparseable id is ignored. Suppression stays on,
        /// so a plain Start will not bring the server back.
        /// </summary>
        internal void Release(string ownerId)
        {
            if (!Guid.TryParse(ownerId, out var parsed)) return;
            var changed = false;
            try
            {
                lock (_gate)
                {
                    if (_owner == null || _owner.Value != parsed) return;
                    _owner = null;
                    _port = 0;
                    _passiveSuppressed = true;
                    changed = true;
                    _stop();
                }
            }
            finally
            {
                if (changed) _changed();
            }
        }
        /// <summary>
        /// After this, Start and Acquire refuse for good; listeners are notified even if stopping
        /// throws.
        /// </summary>
        internal void Shutdown()
        {
            try
            {
                lock (_gate)
                {
                    _shutdown = true;
                    _passiveSuppressed = true;
                    _owner = null;
                    _port = 0;
                    _stop();
                }
            }
            finally
            {
                _changed();
            }
        }
        /// <summary>
        /// Always false after Shutdown, whatever the server reports.
        /// </summary>
        internal bool IsRunning()
        {
            lock (_gate) return !_shutdown && _running();
        }
        /// <summary>
        /// Binds the loopback port exclusively and releases it at once, throwing SocketException
        /// when it is taken; the result holds only for that moment.
        /// </summary>
        internal static void CheckPortAvailable(int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, port) { ExclusiveAddressUse = true };
            try { listener.Start(); }
            finally { listener.Stop(); }
        }
    }

    internal sealed class CatalogStartupException : InvalidOperationException
    {
        private static readonly HashSet<string> BindingErrors = new HashSet<string>(StringComparer.Ordinal)
        {
            "Missing catalog provider",
            "Missing catalog binding",
            "Invalid or duplicate CAD binding",
            "Catalog schema differs from installed binding",
            "Duplicate catalog action",
            "Missing catalog knowledge provider",
            "Missing catalog knowledge binding",
            "Catalog action uses a reserved native control name",
            "Unknown Image Edit binding"
        };

        internal CatalogStartupException(Exception failure) : base(PublicDiagnostic(failure)) { }

        /// <summary>
        /// Takes the text before the first colon (index 0 excluded). A known binding error with a
        /// trimmed detail of 1 to 160 characters from letters, digits and _ . : / { } - is
        /// repeated. Example: "Duplicate catalog action: rhino.move" yields "Function catalog could
        /// not load. Duplicate catalog action: rhino.move. Rebuild or reinstall Seltalin." A detail
        /// with spaces, an unknown prefix or a null failure gets the generic category.
        /// </summary>
        private static string PublicDiagnostic(Exception failure)
        {
            var text = failure?.Message ?? string.Empty;
            var category = "The installed catalog is missing, invalid, or incompatible.";
            var separator = text.IndexOf(':');
            if (separator > 0 && BindingErrors.Contains(text.Substring(0, separator)))
            {
                var detail = text.Substring(separator + 1).Trim();
                if (Regex.IsMatch(detail, "\\A[A-Za-z0-9_.:/{}-]{1,160}\\z"))
                    category = text.Substring(0, separator) + ": " + detail + ".";
            }
            return "Function catalog could not load. " + category +
                " Rebuild or reinstall Seltalin.";
        }
    }
}
