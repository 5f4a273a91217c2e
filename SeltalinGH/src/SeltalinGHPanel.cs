/*
 * Hosts a Rhino dockable panel whose Eto WebView shows the page served by the running MCP adapter.
 * ConnectOrStart loads the Rhino backend plugin, finds the adapter by reflection, asks it for a
 * panel URL and navigates there on the UI thread. It then tries in the background to start an
 * optional chat server if nothing answers at the resolved address. Each connect attempt, Reconnect
 * and Shutdown increment _connectionVersion, and every queued UI step compares it with its
 * captured value so superseded attempts are dropped. Failures at any stage go through
 * ShowStartupFailure, which records StartupError, raises StartupStatusChanged, logs the message
 * and shows an HTML error page.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Rhino.UI;

namespace SeltalinGH
{
    /// <summary>
    /// The attribute sets the type's GUID, which PanelId returns as the panel's id.
    /// </summary>
    [System.Runtime.InteropServices.Guid("D4E5F6A7-8B9C-0D1E-2F3A-4B5C6D7E8F90")]
    public class SeltalinGHPanel : Eto.Forms.Panel, IPanel
    {
        private readonly Eto.Forms.WebView _webView;
        private bool _shutdown;
        /// <summary>
        /// Passed to DesktopEndpointResolver.ResolveRuntime along with an environment variable
        /// name; the resolved Url is sent to the adapter and probed for the chat server.
        /// </summary>
        private const string DefaultBackendUiUrl = "http://127.0.0.1:18794";
        private static readonly Guid RhinoPluginId = new Guid("A3D7E1F0-8B2C-4D5E-9F6A-1C3B5D7E9F0A");
        /// <summary>
        /// Static, so across every panel in the process at most one chat start runs at a time;
        /// others skip instead of waiting.
        /// </summary>
        private static readonly SemaphoreSlim StartLock = new SemaphoreSlim(1, 1);
        private bool _connecting;
        /// <summary>
        /// The adapter the current page came from; Reconnect compares it by reference with the
        /// running one.
        /// </summary>
        private object _connectedAdapter;
        private int _connectionVersion;

        public static Guid PanelId => typeof(SeltalinGHPanel).GUID;
        internal string? StartupError { get; private set; }
        internal event EventHandler? StartupStatusChanged;

        public SeltalinGHPanel(uint documentSerialNumber)
        {
            _webView = new Eto.Forms.WebView();
            Content = _webView;
            // PanelShown also calls ConnectOrStart; the _connecting flag makes the second call a
            // no-op while the first is in progress.
            _ = ConnectOrStart();
        }

        public void PanelShown(uint documentSerialNumber, ShowPanelReason reason) => _ = ConnectOrStart();

        public void PanelHidden(uint documentSerialNumber, ShowPanelReason reason) { }

        public void PanelClosing(uint documentSerialNumber, bool onCloseDocument) => Shutdown();

        /// <summary>
        /// Incrementing the version makes every queued callback discard its result, and clearing
        /// the event stops further notifications after closing.
        /// </summary>
        internal void Shutdown()
        {
            _shutdown = true;
            _connectionVersion++;
            StartupStatusChanged = null;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) Shutdown();
            base.Dispose(disposing);
        }

        internal void Reconnect()
        {
            if (_shutdown) return;
            try
            {
                // Nothing to do when there is no error and the page came from the adapter that is
                // running now.
                if (StartupError == null && _connectedAdapter == GetRunningAdapter()) return;
                _connectionVersion++;
                // Clearing the flag lets a new attempt start even while an older one is awaiting;
                // the older one's finally then leaves the flag alone because its version no longer
                // matches.
                _connecting = false;
                _ = ConnectOrStart();
            }
            catch (Exception exception)
            {
                ShowStartupFailure(_connectionVersion, "backend-lookup", "The panel could not access the loaded Rhino backend.", exception);
            }
        }

        private async Task ConnectOrStart()
        {
            if (_shutdown || _connecting) return;
            _connecting = true;
            int version = ++_connectionVersion;
            SetStartupError(null);
            // Records how far the attempt got, so the catch block and error page can name the
            // failing stage.
            string stage = "panel-settings";
            object? adapter = null;
            try
            {
                var endpoint = Seltalin.Desktop.DesktopEndpointResolver.ResolveRuntime(
                    "grasshopper", DefaultBackendUiUrl, "SELTALIN_GRASSHOPPER_UI_URL");
                stage = "native-plugin-load";
                if (!EnsureRhinoBackendLoaded(out var loadError, out var loadException))
                {
                    ShowStartupFailure(version, stage, loadError, loadException);
                    return;
                }
                stage = "backend-lookup";
                adapter = GetRunningAdapter();
                if (adapter == null)
                {
                    ShowStartupFailure(version, stage, "The MCP server is stopped. Check the Seltalin component's Status output before reopening this panel.");
                    return;
                }
                adapter.GetType().GetMethod("Start")?.Invoke(adapter, null);
                stage = "panel-endpoint";
                var panelUrlMethod = adapter.GetType().GetMethod("PanelUrl");
                if (panelUrlMethod == null)
                {
                    ShowStartupFailure(version, stage, "The installed backend has no panel endpoint. Update the Seltalin Rhino package.");
                    return;
                }
                // The panel URL method must return Task<string>; any other result is reported as
                // an unsupported backend.
                if (!(panelUrlMethod.Invoke(adapter, new object[] { "grasshopper", endpoint.Url }) is Task<string> panelUrlTask))
                {
                    ShowStartupFailure(version, stage, "The installed backend returned an unsupported panel response. Update the Seltalin Rhino package.");
                    return;
                }
                string panelUrl = await panelUrlTask;
                // The panel may have closed or a newer attempt started while awaiting the URL.
                if (_shutdown || version != _connectionVersion) return;
                if (panelUrl != null) LoadPage(panelUrl, adapter, version);
                else ShowStartupFailure(version, stage, "The MCP adapter did not publish its panel address. Check the component's Status output before reopening this panel.", null, adapter);
                // Started whatever the page outcome and not awaited; chat failures are only logged
                // and leave MCP untouched.
                _ = EnsureOptionalChat(endpoint.Url, endpoint.ExplicitConfigPath);
            }
            catch (Exception exception)
            {
                // Any stage without its own entry, such as "panel-endpoint", falls back to the
                // adapter-address message.
                ShowStartupFailure(version, stage, stage switch
                {
                    "panel-settings" => "The panel settings could not be read.",
                    "native-plugin-load" => "Rhino could not load the Seltalin backend.",
                    "backend-lookup" => "The panel could not access the loaded Rhino backend.",
                    _ => "The panel could not obtain an address from the MCP adapter.",
                }, exception, adapter);
            }
            finally
            {
                // Only the current attempt clears the flag; a superseded attempt leaves it to the
                // newer one.
                if (version == _connectionVersion) _connecting = false;
            }
        }

        /// <summary>
        /// Raises the event only when the value changes; null clears the error.
        /// </summary>
        private void SetStartupError(string? error)
        {
            if (_shutdown || StartupError == error) return;
            StartupError = error;
            StartupStatusChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Reads the adapter's own Error property by reflection when an adapter is given, ignoring
        /// lookup failures, and then applies the failure on the UI thread only if the attempt is
        /// still current.
        /// </summary>
        private void ShowStartupFailure(int version, string stage, string message, Exception? exception = null, object? adapter = null)
        {
            string? adapterError = null;
            try { adapterError = adapter?.GetType().GetProperty("Error")?.GetValue(adapter) as string; }
            catch (Exception) { /* The startup failure remains the displayed error. */ }
            var failure = PanelStartupDiagnostics.Create(stage, message, exception, adapterError);
            Eto.Forms.Application.Instance.AsyncInvoke(() =>
            {
                if (_shutdown || version != _connectionVersion) return;
                SetStartupError(failure.Message);
                PanelStartupDiagnostics.WriteLastError(failure);
                Rhino.RhinoApp.WriteLine("Seltalin: " + failure.Message);
                try
                {
                    // The message and stage are HTML-encoded before being inserted into the error
                    // page.
                    _webView.LoadHtml("<html><body style='font:14px system-ui;padding:20px'><h3>Seltalin</h3><p>" +
                        System.Net.WebUtility.HtmlEncode(failure.Message) + "</p><p>Diagnostic stage: " +
                        System.Net.WebUtility.HtmlEncode(stage) + "</p></body></html>");
                }
                catch (Exception htmlException)
                {
                    // If the WebView cannot show the page, a second failure under its own stage
                    // replaces the error and is logged as well.
                    var htmlFailure = PanelStartupDiagnostics.Create(
                        "error-page-navigation",
                        failure.Message + " The embedded browser also could not display this error.",
                        htmlException);
                    SetStartupError(htmlFailure.Message);
                    PanelStartupDiagnostics.WriteLastError(htmlFailure);
                    Rhino.RhinoApp.WriteLine("Seltalin: " + htmlFailure.Message);
                }
            });
        }

        /// <summary>
        /// Probes the address, takes StartLock without waiting, then holds the coordinator's handle
        /// and probes again before launching. Example: when two panels connect at once, the second
        /// fails WaitAsync(0) and returns without starting anything.
        /// </summary>
        private static async Task EnsureOptionalChat(string url, string? config)
        {
            bool acquired = false;
            try
            {
                if (await ServerExists(url)) return;
                acquired = await StartLock.WaitAsync(0);
                if (!acquired) return;
                using (await Seltalin.Desktop.GatewayStartupCoordinator.AcquireAsync())
                {
                    if (await ServerExists(url)) return;
                    await StartServer(config);
                }
            }
            catch (Exception)
            {
                Rhino.RhinoApp.WriteLine("Seltalin: Optional Hermes chat could not start. MCP connections remain available.");
            }
            finally
            {
                // Released only when it was actually taken.
                if (acquired) StartLock.Release();
            }
        }

        /// <summary>
        /// A 2xx reply to a GET within 2 seconds counts as running; redirects are not followed, so
        /// a 3xx counts as absent, and any exception gives false.
        /// </summary>
        private static async Task<bool> ServerExists(string backendUiUrl)
        {
            try
            {
                using var handler = new System.Net.Http.HttpClientHandler { AllowAutoRedirect = false };
                using var client = new System.Net.Http.HttpClient(handler) { Timeout = TimeSpan.FromSeconds(2) };
                using var response = await client.GetAsync(backendUiUrl);
                return response.IsSuccessStatusCode;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Resolves the chat runtime from two environment values and this assembly's location,
        /// builds the launcher's start info and runs it. A false result is always logged first.
        /// </summary>
        private static async Task<bool> StartServer(string? explicitConfigPath)
        {
            try
            {
                if (!Seltalin.Desktop.HermesRuntimeLocator.TryResolve(
                    Seltalin.Desktop.DesktopEndpointResolver.ReadProductEnvironment("SELTALIN_ROOT"),
                    Seltalin.Desktop.DesktopEndpointResolver.ReadProductEnvironment("SELTALIN_PYTHON"),
                    typeof(SeltalinGHPanel).Assembly.Location,
                    out var runtime,
                    out _))
                {
                    Rhino.RhinoApp.WriteLine("Seltalin: Optional Hermes chat is not installed or its runtime is unavailable. MCP connections remain available.");
                    return false;
                }
                var start = Seltalin.Desktop.HermesRuntimeLauncher.CreateStartInfo(runtime.PythonExecutable, runtime.WorkingDirectory);
                // An explicit config path must exist and be named config.yaml, case-insensitively;
                // its directory is then set in the child's environment as its home.
                if (!string.IsNullOrWhiteSpace(explicitConfigPath))
                {
                    string path = System.IO.Path.GetFullPath(explicitConfigPath);
                    if (!System.IO.File.Exists(path))
                    {
                        Rhino.RhinoApp.WriteLine("Seltalin: Hermes chat settings could not be opened. Check the Hermes configuration.");
                        return false;
                    }
                    if (!string.Equals(System.IO.Path.GetFileName(path), "config.yaml", StringComparison.OrdinalIgnoreCase))
                    {
                        Rhino.RhinoApp.WriteLine("Seltalin: Hermes chat settings are invalid. Check the Hermes configuration.");
                        return false;
                    }
                    start.Environment["HERMES_HOME"] = System.IO.Path.GetDirectoryName(path) ?? runtime.WorkingDirectory;
                }
                var process = System.Diagnostics.Process.Start(start);
                if (process == null)
                {
                    Rhino.RhinoApp.WriteLine("Seltalin: Optional Hermes chat could not start. MCP connections remain available.");
                    return false;
                }
                var completion = FinishLauncher(process);
                // Waits at most 20 seconds: a launcher still running then counts as started,
                // otherwise its exit result decides. Example: exit code 1 after 3 seconds gives
                // false.
                return await Task.WhenAny(completion, Task.Delay(TimeSpan.FromSeconds(20))) != completion
                    || await completion;
            }
            catch (Exception)
            {
                Rhino.RhinoApp.WriteLine("Seltalin: Optional Hermes chat could not start. MCP connections remain available.");
                return false;
            }
        }

        /// <summary>
        /// Drains both output streams before waiting for exit so the child cannot stall on a full
        /// pipe; the text is discarded, only exit code 0 counts as success, and the process is
        /// disposed in every case.
        /// </summary>
        private static async Task<bool> FinishLauncher(System.Diagnostics.Process process)
        {
            try
            {
                var stdout = process.StandardOutput.ReadToEndAsync();
                var stderr = process.StandardError.ReadToEndAsync();
                await process.WaitForExitAsync();
                await stdout;
                await stderr;
                if (process.ExitCode == 0) return true;
                Rhino.RhinoApp.WriteLine("Seltalin: Optional Hermes chat could not start. MCP connections remain available.");
                return false;
            }
            catch (Exception)
            {
                Rhino.RhinoApp.WriteLine("Seltalin: Optional Hermes chat could not start. MCP connections remain available.");
                return false;
            }
            finally
            {
                process.Dispose();
            }
        }

        /// <summary>
        /// Navigates on the UI thread, but only if the attempt is still current and the same
        /// adapter is still running; on success it records that adapter and clears the error.
        /// </summary>
        private void LoadPage(string panelUrl, object adapter, int version)
        {
            Eto.Forms.Application.Instance.AsyncInvoke(() =>
            {
                if (_shutdown || version != _connectionVersion) return;
                string stage = "backend-lookup";
                try
                {
                    if (adapter != GetRunningAdapter()) return;
                    stage = "panel-navigation";
                    _webView.Url = new Uri(panelUrl);
                    _connectedAdapter = adapter;
                    SetStartupError(null);
                }
                catch (Exception exception)
                {
                    ShowStartupFailure(version, stage, stage == "panel-navigation"
                        ? "The embedded browser could not open the Seltalin panel. The MCP server may still be running. Close and reopen the panel to retry."
                        : "The panel could not access the loaded Rhino backend.", exception);
                }
            });
        }

        /// <summary>
        /// Reads the controller's static Adapter property; null when the plugin is not loaded, the
        /// type is missing or the property is absent.
        /// </summary>
        internal static object? GetRunningAdapter()
        {
            var rhinoPlugin = Rhino.PlugIns.PlugIn.Find(RhinoPluginId);
            var controller = rhinoPlugin?.GetType().Assembly.GetType("Seltalin.Cad.Host.Rhino.CadTransportServerController");
            return controller?.GetProperty("Adapter")?.GetValue(null);
        }

        internal static bool EnsureRhinoBackendLoaded() => EnsureRhinoBackendLoaded(out _, out _);

        /// <summary>
        /// RhinoCommon's PlugInExists returns false when the plugin is not installed, and its first
        /// out value reports whether it is already loaded. If loaded, it asks the controller to
        /// start the server; otherwise it loads the plugin. Exceptions become a load error with the
        /// exception attached.
        /// </summary>
        private static bool EnsureRhinoBackendLoaded(out string? error, out Exception? failure)
        {
            error = null;
            failure = null;
            try
            {
                if (!Rhino.PlugIns.PlugIn.PlugInExists(RhinoPluginId, out bool exists, out _))
                {
                    error = "The Seltalin Rhino plugin is not installed. Install the Rhino package, then reopen this panel.";
                    return false;
                }
                if (exists)
                {
                    TryRestartLoadedBackend();
                    return true;
                }
                bool loaded = Rhino.PlugIns.PlugIn.LoadPlugIn(RhinoPluginId, true, true);
                if (!loaded) error = "Rhino could not load the Seltalin backend. Check Rhino's command history for the plugin load error.";
                return loaded;
            }
            catch (Exception exception)
            {
                error = "Rhino could not load the Seltalin backend. Check Rhino's command history for the plugin load error.";
                failure = exception;
                return false;
            }
        }

        /// <summary>
        /// Calls the controller's static StartServer when both are found; errors are swallowed here
        /// and surface through status polling.
        /// </summary>
        private static void TryRestartLoadedBackend()
        {
            try
            {
                var rhinoPlugin = Rhino.PlugIns.PlugIn.Find(RhinoPluginId);
                var controller = rhinoPlugin?.GetType().Assembly.GetType("Seltalin.Cad.Host.Rhino.CadTransportServerController");
                controller?.GetMethod("StartServer")?.Invoke(null, null);
            }
            catch (Exception)
            {
                /* Startup failures are reported by status polling and Rhino's command history. */
            }
        }
    }
}
