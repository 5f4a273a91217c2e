/*
 * Tests the optional Hermes chat that the panels start from a runtime folder named by environment
 * variables. Also tests the desktop helpers that resolve the chat address, find the runtime and
 * its python, and open browser links. Runtime sets the variables for one test after letting
 * earlier background chat starts finish. OpenRhinoPanel reopens the Rhino panel and reads the chat
 * address from the page's fragment, Chat polls an address until it answers, and EndChat kills the
 * detached chat server found through its listener. Env and CommandLine change process-wide state
 * and undo it on Dispose, so they are held with using.
 */
using Eto.Forms;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.UI;
using Seltalin.Desktop;
using static Seltalin.Tests.GrasshopperComponentTests;

namespace Seltalin.Tests;

/// <summary>The optional Hermes chat the panels start through the stand-in runtime (stubs/hermes), and its desktop helpers.</summary>
public class HermesChatTests
{
    /// <summary>
    /// Address the resolver falls back to when the configured one is unset or refused.
    /// </summary>
    private const string DefaultChat = "http://127.0.0.1:18792";
    private static readonly HttpClient Http = new();

    private static string HermesRoot
    {
        get
        {
            // Walks up from the test binaries' folder to the first ancestor holding
            // stubs/hermes/start_hermes.py, and throws if none does.
            for (var folder = new DirectoryInfo(AppContext.BaseDirectory); folder != null; folder = folder.Parent)
                if (File.Exists(Path.Combine(folder.FullName, "stubs", "hermes", "start_hermes.py")))
                    return Path.Combine(folder.FullName, "stubs", "hermes");
            throw new DirectoryNotFoundException("stubs/hermes");
        }
    }

    /// <summary>
    /// First python3 file along PATH; throws if PATH is unset or no folder has one.
    /// </summary>
    private static string Python3 =>
        Environment.GetEnvironmentVariable("PATH")!.Split(':').Select(folder => Path.Combine(folder, "python3")).First(File.Exists);

    /// <summary>Sets product environment variables for one test and puts the old values back.</summary>
    private sealed class Env : IDisposable
    {
        private readonly (string Name, string Value)[] _saved;

        public Env(params (string Name, string Value)[] values)
        {
            // Saves the current values, nulls included, so Dispose restores each variable or
            // removes it again.
            _saved = values.Select(item => (item.Name, Environment.GetEnvironmentVariable(item.Name))).ToArray();
            // A null value removes the variable.
            foreach (var (name, value) in values) Environment.SetEnvironmentVariable(name, value);
        }

        public void Dispose()
        {
            foreach (var (name, value) in _saved) Environment.SetEnvironmentVariable(name, value);
        }
    }

    /// <summary>What Rhino's command line (stdout) receives while the test runs.</summary>
    private sealed class CommandLine : IDisposable
    {
        private readonly TextWriter _original = Console.Out;
        private readonly StringWriter _text = new();
        private readonly TextWriter _writer;

        public CommandLine()
        {
            // Output from other threads goes through the synchronized wrapper, and Shows reads the
            // buffer under a lock on that wrapper.
            _writer = TextWriter.Synchronized(_text);
            Console.SetOut(_writer);
        }

        /// <summary>
        /// The captured text only grows, so a line written before the call also matches.
        /// </summary>
        public Task<string> Shows(string line) => RhinoHost.Eventually(() => { lock (_writer) return _text.ToString(); }, text => text.Contains(line));

        public void Dispose() => Console.SetOut(_original);
    }

    /// <summary>
    /// The chat settings of one test. Each page loaded into the panel starts its chat in the background, and that start
    /// reads SELTALIN_ROOT only when it runs. So before pointing it at the runtime, this loads a page under the settings
    /// as they are (which puts off any load still pending), waits until a start says the chat is not installed, and gives
    /// the starts still running, now quick, a moment to end too.
    /// </summary>
    private static async Task<Env> Runtime(bool installed, string rhinoChat, string config = null)
    {
        // Only needed before installing the runtime; with installed false the variables are simply
        // cleared, so any pending start still finds no chat.
        if (installed)
        {
            using var commandLine = new CommandLine();
            await OpenRhinoPanel();
            await commandLine.Shows("Seltalin: Optional Hermes chat is not installed.");
            // A fixed grace for the remaining starts, which now fail fast.
            await Task.Delay(500);
        }
        // Root and python are set only when installed and removed otherwise; the Grasshopper chat
        // address is fixed at 26943, and a null config removes that variable.
        return new(("SELTALIN_ROOT", installed ? HermesRoot : null), ("SELTALIN_PYTHON", installed ? Python3 : null),
            ("SELTALIN_RHINO_UI_URL", rhinoChat), ("SELTALIN_GRASSHOPPER_UI_URL", "http://127.0.0.1:26943"), ("SELTALIN_HERMES_CONFIG", config));
    }

    /// <summary>
    /// Null when the panel is not open or its content is not a WebView.
    /// </summary>
    internal static WebView RhinoPanelView() => Panels.GetPanel<SeltalinPanel>(RhinoDoc.ActiveDoc)?.Content as WebView;

    /// <summary>
    /// The part after "#seltalin=" is escaped JSON; indexing [1] throws if the marker is absent.
    /// </summary>
    private static JObject Context(Uri page) => JObject.Parse(Uri.UnescapeDataString(page.OriginalString.Split("#seltalin=")[1]));

    /// <summary>Types `Seltalin` with the panel closed, so it opens, and returns the chat address its new page links.</summary>
    internal static async Task<string> OpenRhinoPanel()
    {
        RhinoHost.Start();
        // The panel is closed first and its old Url kept, so the wait below accepts only a newly
        // loaded Rhino panel page.
        var before = RhinoHost.Ui(() => { Panels.ClosePanel(SeltalinPanel.PanelId); return RhinoPanelView()?.Url; });
        RhinoHost.Ui(() => RhinoApp.RunScript("Seltalin", true));
        var page = await RhinoHost.Eventually(() => RhinoHost.Ui(() => RhinoPanelView()?.Url),
            url => url != null && !ReferenceEquals(url, before) && url.OriginalString.Contains("/panel/rhino/"));
        return (string)Context(page)["hermes_url"];
    }

    /// <summary>
    /// Connection failures give null so the poll retries until the server answers.
    /// </summary>
    private static Task<string> Chat(string url) => RhinoHost.Eventually<string>(async () =>
    {
        try { return await Http.GetStringAsync(url); }
        catch (HttpRequestException) { return null; }
    }, page => page != null);

    /// <summary>Once the panel that started it is done with its launcher, ends the detached stand-in chat server on the port.</summary>
    private static async Task EndChat(int port)
    {
        // Taking and at once releasing the coordinator waits for any chat start in progress to
        // finish before the server is looked up.
        using (await GatewayStartupCoordinator.AcquireAsync()) { }
        // Nothing to end when no process listens on the port.
        if (ListenerPid(port) is not int pid) return;
        using var server = System.Diagnostics.Process.GetProcessById(pid);
        server.Kill();
        server.WaitForExit();
    }

    [Fact]
    public async Task SeltalinStartsTheStandInChatOnceAndTheGrasshopperWindowUsesIt()
    {
        using var env = await Runtime(true, "http://127.0.0.1:26942");
        var component = Place();
        try
        {
            Assert.Equal("http://127.0.0.1:26942", await OpenRhinoPanel());
            Assert.Contains("Hermes chat (stand-in)", await Chat("http://127.0.0.1:26942/"));
            // One process listens on both the Rhino and Grasshopper chat ports, so a single start
            // serves both.
            var server = ListenerPid(26942);
            Assert.Equal(server, ListenerPid(26943));

            Solve(component, 26930);
            DoubleClick(component);
            var page = await WindowShows("http://127.0.0.1:26930/panel/grasshopper/");
            Assert.Equal("http://127.0.0.1:26943", (string)Context(page)["hermes_url"]);
            Assert.Contains("Hermes chat (stand-in)", await Chat("http://127.0.0.1:26943/"));
            // Opening the Grasshopper window starts no second server.
            Assert.Equal(server, ListenerPid(26943));
        }
        finally
        {
            Remove(component);
            await EndChat(26942);
        }
    }

    [Fact]
    public async Task WithoutTheRuntimeTheChatIsNotInstalledAndMcpKeepsWorking()
    {
        using var env = await Runtime(false, "http://127.0.0.1:26944");
        using var commandLine = new CommandLine();
        Assert.Equal("http://127.0.0.1:26944", await OpenRhinoPanel());
        await commandLine.Shows("Seltalin: Optional Hermes chat is not installed. MCP connections remain available.");
        // No chat runs, yet the MCP status below still reports ready.
        Assert.Null(ListenerPid(26944));
        Assert.StartsWith("MCP ready · ", await Seltalin.Cad.Host.Rhino.CadTransportServerController.Adapter.ConnectionStatus());
    }

    [Theory]
    [InlineData("missing/config.yaml", "Seltalin: Hermes chat settings could not be opened. Check the Hermes configuration.")]
    [InlineData("settings.yaml", "Seltalin: Hermes chat settings are invalid. Check the Hermes configuration.")]
    [InlineData("config.yaml", null)]
    public async Task HermesConfigMustBeAConfigYamlWhoseFolderBecomesHermesHome(string file, string refusal)
    {
        // Both files exist and are empty, so only the chosen name matters: a missing path cannot
        // be opened, settings.yaml is refused as invalid, and config.yaml runs the chat with its
        // folder as HERMES_HOME.
        var home = Directory.CreateTempSubdirectory("seltalin-hermes-").FullName;
        File.WriteAllText(Path.Combine(home, "settings.yaml"), "");
        File.WriteAllText(Path.Combine(home, "config.yaml"), "");
        using var env = await Runtime(true, "http://127.0.0.1:26945", Path.Combine(home, file));
        using var commandLine = new CommandLine();
        try
        {
            await OpenRhinoPanel();
            if (refusal == null) Assert.Contains("HERMES_HOME: " + home, await Chat("http://127.0.0.1:26945/"));
            else
            {
                await commandLine.Shows(refusal);
                Assert.Null(ListenerPid(26945));
            }
        }
        finally
        {
            // Also runs in the refused cases, where EndChat finds no listener and returns.
            await EndChat(26945);
            Directory.Delete(home, true);
        }
    }

    [Theory]
    [InlineData("http://10.0.0.1:26947")]
    [InlineData("http://127.0.0.1:notaport")]
    public async Task NonLoopbackOrMalformedChatAddressIsIgnoredForTheDefault(string value)
    {
        using var env = await Runtime(false, value);
        // Both a non-loopback host and a non-numeric port fall back to the default address.
        Assert.Equal(DefaultChat, await OpenRhinoPanel());
    }

    [Theory]
    [InlineData(null, DefaultChat, false)]
    [InlineData("  ", DefaultChat, false)]
    [InlineData(" http://localhost:26948/chat ", "http://localhost:26948/chat", false)]
    [InlineData("http://[::1]:26948", "http://[::1]:26948", false)]
    [InlineData("https://127.0.0.1:26948", DefaultChat, true)]
    [InlineData("http://192.168.1.5:26948", DefaultChat, true)]
    [InlineData("127.0.0.1:26948", DefaultChat, true)]
    public void EndpointResolverTakesOnlyALoopbackHttpAddress(string value, string url, bool warned)
    {
        using var env = new Env(("SELTALIN_RHINO_UI_URL", value), ("SELTALIN_HERMES_CONFIG", " /tmp/h/config.yaml "));
        // Values are trimmed; blank or unset gives the default without a warning, while https, a
        // remote host or a missing scheme gives the default with a warning; the config path is
        // trimmed as well.
        var endpoint = DesktopEndpointResolver.ResolveRuntime("rhino", DefaultChat, "SELTALIN_RHINO_UI_URL");
        Assert.Equal(url, endpoint.Url);
        Assert.Equal(warned, endpoint.Warning?.StartsWith("SELTALIN_RHINO_UI_URL must be an http URL on this computer") == true);
        Assert.Equal("/tmp/h/config.yaml", endpoint.ExplicitConfigPath);
    }

    [Fact]
    public void RuntimeLocatorFindsTheNearestLauncherRootAndItsPython()
    {
        var top = Directory.CreateTempSubdirectory("seltalin-runtime-").FullName;
        try
        {
            string Make(params string[] parts)
            {
                var path = Path.Combine([top, .. parts]);
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllText(path, "");
                return path;
            }
            // outer has a launcher but no python, plugin has a launcher and a .venv python, other
            // has only a launcher, and top/bin/python3 is a separate python.
            var outer = Path.GetDirectoryName(Make("start_hermes.py"))!;
            var root = Path.GetDirectoryName(Make("plugin", "start_hermes.py"))!;
            var other = Path.GetDirectoryName(Make("other", "start_hermes.py"))!;
            var venv = Make("plugin", ".venv", "bin", "python3");
            var python = Make("bin", "python3");
            var assembly = Path.Combine(root, "bin", "SeltalinGH.gha");
            var empty = Directory.CreateTempSubdirectory("seltalin-none-").FullName;

            // From plugin/bin the search stops at the nearest launcher folder, plugin, not outer.
            Assert.Equal(root, HermesRuntimeLocator.FindRepositoryRoot(assembly, null));
            // An explicit root with a launcher wins, and one without a launcher is ignored for the
            // assembly's folder.
            Assert.Equal(other, HermesRuntimeLocator.FindRepositoryRoot(assembly, other));
            Assert.Equal(root, HermesRuntimeLocator.FindRepositoryRoot(assembly, empty));
            // With no launcher above the assembly, or no assembly and no usable root, there is no
            // root.
            Assert.Null(HermesRuntimeLocator.FindRepositoryRoot(Path.Combine(empty, "x.gha"), null));
            Assert.Null(HermesRuntimeLocator.FindRepositoryRoot(null, empty));
            Directory.Delete(empty);

            // An existing explicit python is used; a missing one falls back to the root's .venv,
            // and a root with no .venv gives none.
            Assert.Equal(python, HermesRuntimeLocator.FindPython(root, python));
            Assert.Equal(venv, HermesRuntimeLocator.FindPython(root, Path.Combine(top, "missing")));
            Assert.Null(HermesRuntimeLocator.FindPython(outer, null));
            Assert.Null(HermesRuntimeLocator.FindPython(null, Path.Combine(top, "missing")));

            // With nothing explicit, the runtime comes from the assembly's folder: the .venv
            // python, working in plugin.
            Assert.True(HermesRuntimeLocator.TryResolve(null, null, assembly, out var runtime, out _));
            Assert.Equal((venv, root), (runtime.PythonExecutable, runtime.WorkingDirectory));
            // A root with no python fails with its own error and a null runtime.
            Assert.False(HermesRuntimeLocator.TryResolve(outer, null, Path.Combine(top, "x.gha"), out runtime, out var error));
            Assert.Equal(("The optional Hermes chat runtime has no python.", null), (error, runtime));
            // With no launcher found, even a valid python reports the chat as not installed.
            Assert.False(HermesRuntimeLocator.TryResolve(null, python, "/x.gha", out _, out error));
            Assert.Equal("The optional Hermes chat is not installed.", error);
        }
        finally
        {
            Directory.Delete(top, true);
        }
    }

    [Theory]
    [InlineData("file:///etc/passwd")]
    [InlineData("javascript:alert(1)")]
    [InlineData("ftp://127.0.0.1/chat")]
    [InlineData("/image-edit.html")]
    [InlineData(null)]
    public void BrowserLauncherOpensOnlyWebLinks(string link)
    {
        var uri = link == null ? null : new Uri(link, UriKind.RelativeOrAbsolute);
        // File, script, ftp, relative and null links all fail with the same error.
        Assert.False(ExternalBrowserLauncher.TryOpen(uri, out var error));
        Assert.Equal("Only http and https links can be opened.", error);
    }
}
