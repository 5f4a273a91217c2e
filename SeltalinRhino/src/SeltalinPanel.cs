/*
 * Hosts a Rhino dockable panel whose content is an Eto WebView, and keeps that view pointed at the
 * page served by the current CAD transport adapter. Construction, panel shows and adapter-change
 * events all lead to ConnectOrStart, which bumps a shared connection version. Every later view
 * update captures that version and is dropped if a newer attempt or Dispose has bumped it since,
 * so only the latest attempt paints the view. When a panel URL is obtained, the page loads and an
 * optional chat backend is probed and, if absent, launched as a Python process under a static
 * one-starter-at-a-time lock. Page messages go to a shared native image-edit window, and pop-up
 * requests go to the external browser.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Eto.Forms;
using Grasshopper;
using Seltalin.Cad.Host.Rhino;
using Seltalin.Desktop;
using Rhino;
using Rhino.PlugIns;
using Rhino.UI;

namespace Seltalin
{
    /// <summary>
    /// PanelId reads this value through typeof(SeltalinPanel).GUID, so changing it changes the
    /// identity the panel is registered and found under.
    /// </summary>
    [Guid("B5A6D3E2-7F41-4C89-9D1A-3E8B0C6F2A57")]
    public class SeltalinPanel : Panel, IPanel
    {
        private readonly WebView _webView;
        /// <summary>
        /// Null until a connect attempt yields a panel URL; it is passed with every page message to
        /// the image-edit window host.
        /// </summary>
        private Uri _backendUiUri;
        /// <summary>
        /// Set by Dispose and checked before and after awaits and inside UI-thread callbacks, so
        /// late work does not touch a disposed view.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// Attempt token raised with Interlocked by every ConnectOrStart and by Dispose. For
        /// example, attempt A takes 1, the adapter changes and attempt B takes 2; when A's await
        /// resumes, 1 != 2, so A returns without loading anything.
        /// </summary>
        private int _connectionVersion;

        /// <summary>
        /// Fallback handed to DesktopEndpointResolver together with the name of an environment
        /// variable.
        /// </summary>
        private const string DefaultBackendUiUrl = "http://127.0.0.1:18792";
        /// <summary>
        /// Static, so it is shared by every panel instance; WaitAsync(0) makes a second starter
        /// skip rather than queue.
        /// </summary>
        private static readonly SemaphoreSlim StartLock = new(1, 1);
        /// <summary>
        /// One window shared by all panels; the owner window and icon are supplied through
        /// delegates, and its messages are written to the Rhino command line with a prefix.
        /// </summary>
        private static readonly NativeImageEditWindowHost ImageEditWindow = new(
            "Seltalin Image Edit - Rhino",
            () => RhinoEtoApp.MainWindowForOwner,
            () => PluginIcons.Window,
            null,
            message => RhinoApp.WriteLine("Seltalin: " + message));

        public static Guid PanelId => typeof(SeltalinPanel).GUID;

        public SeltalinPanel(uint documentSerialNumber)
        {
            _webView = new WebView();
            _webView.MessageReceived += OnWebViewMessageReceived;
            _webView.OpenNewWindow += OnOpenNewWindow;
            Content = _webView;

            // The static event keeps this instance reachable until Dispose unsubscribes.
            CadTransportServerController.AdapterChanged += OnAdapterChanged;
            // The task is discarded because a constructor cannot await it.
            _ = ConnectOrStart();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _disposed = true;
                // Raising the version invalidates any attempt still awaiting PanelUrl or queued on
                // the UI thread.
                Interlocked.Increment(ref _connectionVersion);
                CadTransportServerController.AdapterChanged -= OnAdapterChanged;
            }
            base.Dispose(disposing);
        }

        public void PanelShown(uint documentSerialNumber, ShowPanelReason reason)
        {
            // Each show starts a fresh attempt that supersedes any earlier one still in flight.
            _ = ConnectOrStart();
        }

        public void PanelHidden(uint documentSerialNumber, ShowPanelReason reason)
        {
        }

        public void PanelClosing(uint documentSerialNumber, bool onCloseDocument)
        {
            // The window is static, so closing any panel closes it for all of them.
            ImageEditWindow.Close();
        }

        private void OnAdapterChanged(object sender, EventArgs args)
        {
            // The disposed check runs inside the dispatched callback because disposal can happen
            // between the event and the dispatch.
            Eto.Forms.Application.Instance.AsyncInvoke(() =>
            {
                if (!_disposed) _ = ConnectOrStart();
            });
        }

        private async Task ConnectOrStart()
        {
            if (_disposed)
            {
                return;
            }

            var version = Interlocked.Increment(ref _connectionVersion);
            var adapter = CadTransportServerController.Adapter;
            // With no adapter, panelUrl stays null and the stopped page is shown with a null
            // error, which becomes the default text.
            adapter?.Start();
            try
            {
                var endpoint = DesktopEndpointResolver.ResolveRuntime("rhino", DefaultBackendUiUrl, "SELTALIN_RHINO_UI_URL");
                var panelUrl = adapter is null
                    ? null
                    : await adapter.PanelUrl("rhino", endpoint.Url);
                // After the await, the attempt is stale if the panel was disposed, a newer attempt
                // began, or the adapter instance was replaced.
                if (_disposed || version != _connectionVersion || adapter != CadTransportServerController.Adapter)
                {
                    return;
                }

                if (panelUrl is not null)
                {
                    // Stored before the page loads, so messages from the new page carry the
                    // matching backend address.
                    _backendUiUri = new Uri(endpoint.Url);
                    LoadPage(panelUrl, version);
                    // Not awaited; chat start failures are logged to the command line and never
                    // change what the panel shows.
                    _ = EnsureOptionalChat(endpoint.Url, endpoint.ExplicitConfigPath);
                    return;
                }

                ShowMcpStopped(version, adapter?.Error);
            }
            catch (Exception)
            {
                // Any exception from endpoint resolution or PanelUrl ends in the same generic
                // message.
                ShowMcpStopped(version, "The MCP panel could not connect.");
            }
        }

        private void ShowMcpStopped(int version, string error)
        {
            Eto.Forms.Application.Instance.AsyncInvoke(() =>
            {
                if (_disposed || version != _connectionVersion)
                {
                    return;
                }

                // HTML-encoding makes the error text render literally inside the inline page
                // markup; a null error becomes the default sentence.
                var safeError = WebUtility.HtmlEncode(error ?? "MCP server stopped.");
                _webView.LoadHtml("<html><body style='font:14px system-ui;padding:20px'><h3>Seltalin</h3><p>" + safeError + "</p><p>Add an Seltalin component in Grasshopper, or run Seltalin in Rhino to start it.</p></body></html>", null);
            });
        }

        /// <summary>
        /// Checks twice: a quick probe, then a non-blocking try of the in-process lock, then the
        /// GatewayStartupCoordinator handle, then a second probe, because another starter may have
        /// brought the server up meanwhile. StartServer's result is ignored.
        /// </summary>
        private static async Task EnsureOptionalChat(string url, string config)
        {
            if (await ServerExists(url))
            {
                return;
            }

            if (!await StartLock.WaitAsync(0))
            {
                return;
            }

            try
            {
                using var lifecycle = await GatewayStartupCoordinator.AcquireAsync();
                if (!await ServerExists(url))
                {
                    await StartServer(config);
                }
            }
            finally
            {
                StartLock.Release();
            }
        }

        /// <summary>
        /// A 2xx answer within two seconds counts as running. Redirects are not followed, so a 3xx
        /// counts as absent, as do timeouts, refused connections and malformed URLs.
        /// </summary>
        private static async Task<bool> ServerExists(string backendUiUrl)
        {
            try
            {
                using var handler = new HttpClientHandler { AllowAutoRedirect = false };
                using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(2) };
                var response = await client.GetAsync(backendUiUrl);
                return response.IsSuccessStatusCode;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true when the launcher exits with code 0 or is still running after 20 seconds;
        /// every false path writes one line to the command line.
        /// </summary>
        private static async Task<bool> StartServer(string explicitConfigPath)
        {
            try
            {
                var rootOverride = DesktopEndpointResolver.ReadProductEnvironment("SELTALIN_ROOT");
                var root = HermesRuntimeLocator.FindRepositoryRoot(typeof(SeltalinPanel).Assembly.Location, rootOverride);
                if (string.IsNullOrWhiteSpace(root))
                {
                    RhinoApp.WriteLine("Seltalin: Optional Hermes chat is not installed. MCP connections remain available.");
                    return false;
                }

                var pythonOverride = DesktopEndpointResolver.ReadProductEnvironment("SELTALIN_PYTHON");
                var python = HermesRuntimeLocator.FindPython(root, pythonOverride);
                if (string.IsNullOrWhiteSpace(python))
                {
                    RhinoApp.WriteLine("Seltalin: The optional Hermes chat runtime is unavailable. MCP connections remain available.");
                    return false;
                }

                var startInfo = HermesRuntimeLauncher.CreateStartInfo(python, root);
                // An explicit config must exist and be named config.yaml in any case; its folder
                // becomes HERMES_HOME for the child, e.g. cfg/config.yaml gives the full path of
                // cfg.
                if (!string.IsNullOrWhiteSpace(explicitConfigPath))
                {
                    var configPath = Path.GetFullPath(explicitConfigPath);
                    if (!File.Exists(configPath))
                    {
                        RhinoApp.WriteLine("Seltalin: Hermes chat settings could not be opened. Check the Hermes configuration.");
                        return false;
                    }

                    if (!string.Equals(Path.GetFileName(configPath), "config.yaml", StringComparison.OrdinalIgnoreCase))
                    {
                        RhinoApp.WriteLine("Seltalin: Hermes chat settings are invalid. Check the Hermes configuration.");
                        return false;
                    }

                    startInfo.Environment["HERMES_HOME"] = Path.GetDirectoryName(configPath) ?? "";
                }

                var process = Process.Start(startInfo);
                if (process is null)
                {
                    RhinoApp.WriteLine("Seltalin: Optional Hermes chat could not start. MCP connections remain available.");
                    return false;
                }

                var completion = FinishLauncher(process);
                // If the launcher outlives 20 seconds it is treated as started; FinishLauncher
                // keeps running in the background and still disposes the process.
                if (await Task.WhenAny(completion, Task.Delay(TimeSpan.FromSeconds(20))) != completion)
                {
                    return true;
                }

                return await completion;
            }
            catch (Exception)
            {
                RhinoApp.WriteLine("Seltalin: Optional Hermes chat could not start. MCP connections remain available.");
                return false;
            }
        }

        private static async Task<bool> FinishLauncher(Process process)
        {
            try
            {
                // Both streams are drained while waiting for exit, so a child writing a lot of
                // output is not blocked by a full pipe; the text itself is discarded.
                var stdoutTask = process.StandardOutput.ReadToEndAsync();
                var stderrTask = process.StandardError.ReadToEndAsync();
                await process.WaitForExitAsync();
                await stdoutTask;
                await stderrTask;

                if (process.ExitCode == 0)
                {
                    return true;
                }

                RhinoApp.WriteLine("Seltalin: Optional Hermes chat could not start. MCP connections remain available.");
                return false;
            }
            catch (Exception)
            {
                RhinoApp.WriteLine("Seltalin: Optional Hermes chat could not start. MCP connections remain available.");
                return false;
            }
            finally
            {
                // Disposed on every path, including timeouts, since this task is the process's
                // only remaining owner.
                process.Dispose();
            }
        }

        private void LoadPage(string panelUrl, int version)
        {
            Eto.Forms.Application.Instance.AsyncInvoke(() =>
            {
                // Checked again on the UI thread because a newer attempt or Dispose may have run
                // after ConnectOrStart's own check.
                if (_disposed || version != _connectionVersion)
                {
                    return;
                }

                _webView.Url = new Uri(panelUrl);
            });
        }

        private void OnWebViewMessageReceived(object sender, WebViewMessageEventArgs e)
        {
            ImageEditWindow.HandlePanelMessage(e.Message, _backendUiUri);
        }

        private static void OnOpenNewWindow(object? sender, WebViewNewWindowEventArgs e)
        {
            // Cancelling keeps the WebView from opening its own window; the link goes to the
            // system browser instead.
            e.Cancel = true;
            if (!ExternalBrowserLauncher.TryOpen(e.Uri, out _))
            {
                RhinoApp.WriteLine("Seltalin: Could not open the link. Check your default browser and try again.");
            }
        }
    }
}
