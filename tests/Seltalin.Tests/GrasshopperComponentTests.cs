/*
 * Runs the Seltalin Grasshopper component end to end on a live Rhino host. Each test places
 * components on the canvas, sets the single HttpPort input and solves. It then checks the status
 * output, warnings, the shared server controller and the panel window until they reach the
 * expected state. The static helpers run Grasshopper calls on the UI thread through RhinoHost.Ui
 * and poll later outcomes with RhinoHost.Eventually, because the adapter process and the window's
 * page keep changing after a solve returns. Removing a component releases the shared server, so
 * each test removes what it placed in a finally block.
 */
extern alias gh;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Eto.Forms;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Newtonsoft.Json.Linq;
using Rhino;
using Seltalin.Cad.Host.Rhino;
using Component = gh::SeltalinGH.SeltalinGHComponent;
using GhWindow = gh::SeltalinGH.SeltalinGHWindow;

namespace Seltalin.Tests;

/// <summary>The Seltalin Grasshopper component on the stand-in canvas, its panel window and their rules.</summary>
public class GrasshopperComponentTests
{
    /// <summary>
    /// First line is the connection state and agent, second the MCP address; tests derive other
    /// expected statuses with Replace, e.g. swapping 26930 for 26934 or the agent text for a client
    /// name.
    /// </summary>
    private const string Ready = "MCP ready · No active agent\nhttp://127.0.0.1:26930/mcp";

    /// <summary>Places a new component on the Grasshopper canvas, as the host does when it is dropped there.</summary>
    internal static Component Place()
    {
        RhinoHost.Start();
        return RhinoHost.Ui(() =>
        {
            var component = new Component();
            Instances.ShowEditor().Document.AddObject(component, true);
            return component;
        });
    }

    /// <summary>Sets the HttpPort input and solves, as `GhSolve Seltalin &lt;values&gt;`.</summary>
    internal static void Solve(Component component, params object[] values) => RhinoHost.Ui(() =>
    {
        ((IGH_PersistentParam)component.Params.Input[0]).SetPersistentData(values);
        // ComputeData solves only this component and returns before the adapter is ready, so
        // callers wait on StatusBecomes instead of reading the status at once.
        component.ComputeData();
    });

    /// <summary>
    /// Flattens all branches of the first output; SingleOrDefault gives null before any solve and
    /// throws if a solve ever left more than one item.
    /// </summary>
    internal static string Status(Component component) =>
        RhinoHost.Ui(() => component.Params.Output[0].VolatileData.AllData(true).SingleOrDefault()?.ToString());

    /// <summary>
    /// A null status never passes, so conditions can assume a string.
    /// </summary>
    internal static Task<string> StatusBecomes(Component component, Func<string, bool> condition) =>
        RhinoHost.Eventually(() => Status(component), status => status != null && condition(status));

    internal static void DoubleClick(Component component) =>
        RhinoHost.Ui(() => component.Attributes.RespondToMouseDoubleClick(Instances.ActiveCanvas, new GH_CanvasMouseEvent()));

    internal static void Remove(Component component) =>
        RhinoHost.Ui(() => Instances.ActiveCanvas.Document.RemoveObject(component, true));

    internal static GhWindow[] Windows() => Application.Instance.Windows.OfType<GhWindow>().ToArray();

    /// <summary>
    /// The window holds a Panel whose Content is the WebView; Single throws unless exactly one
    /// window is open.
    /// </summary>
    internal static WebView WindowView() => (WebView)((Eto.Forms.Panel)Windows().Single().Content).Content;

    /// <summary>
    /// Yields null unless exactly one window is open, so polling continues until that window's URL
    /// starts with the prefix; "== true" turns a null URL into false.
    /// </summary>
    internal static Task<Uri> WindowShows(string prefix) =>
        RhinoHost.Eventually(() => RhinoHost.Ui(() => Windows().Length == 1 ? WindowView().Url : null),
            url => url?.OriginalString.StartsWith(prefix) == true);

    /// <summary>The id of the process listening on 127.0.0.1:port, found through /proc.</summary>
    internal static int? ListenerPid(int port)
    {
        // Skips the header row and splits each row on runs of spaces; the local-address column
        // must end in the port as four uppercase hex digits (26930 gives 6932), and column 9 is
        // the socket inode.
        var inode = File.ReadLines("/proc/net/tcp").Skip(1).Select(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .FirstOrDefault(fields => fields[1] == $"0100007F:{port:X4}" && fields[3] == "0A")?[9];
        if (inode == null) return null;
        // Only numeric folders are processes; the first one with an fd link naming socket:[inode]
        // owns the listener.
        foreach (var folder in Directory.EnumerateDirectories("/proc"))
        {
            if (!int.TryParse(Path.GetFileName(folder), out var pid)) continue;
            // Processes that exit during the scan or whose fd folder cannot be read are skipped
            // rather than ending the search.
            try
            {
                if (Directory.EnumerateFiles(Path.Combine(folder, "fd")).Any(fd => new FileInfo(fd).LinkTarget == $"socket:[{inode}]"))
                    return pid;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
        // Null when no row matched or no readable process holds the socket.
        return null;
    }

    [Fact]
    public async Task HttpPortRebindsTheServerAndStatusFollowsItsLiveState()
    {
        var component = Place();
        try
        {
            Solve(component, 26930);
            await StatusBecomes(component, status => status == Ready);
            Assert.Equal("MCP ready", component.Message);
            // The adapter itself publishes the same address the status shows.
            Assert.Equal("http://127.0.0.1:26930/mcp", await CadTransportServerController.Adapter.PublicMcpUrl());

            // The clientInfo name in this initialize request replaces "No active agent" in the
            // status once the server has handled it.
            var initialize = """{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"clientInfo":{"name":"Codex"}}}""";
            using var http = new HttpClient();
            (await http.PostAsync("http://127.0.0.1:26930/mcp", new StringContent(initialize, Encoding.UTF8, "application/json"))).EnsureSuccessStatusCode();
            await StatusBecomes(component, status => status == Ready.Replace("No active agent", "Codex"));
            // Keeps the running adapter process's stderr reader, read from the private _process
            // field, so that after the rebind it can show that the old process was disposed.
            var output = ((System.Diagnostics.Process)typeof(AdapterProcessHost).GetField("_process", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(CadTransportServerController.Adapter)).StandardError;

            // XDG_DATA_HOME points at an emptied folder before the rebind, so the EndpointFile
            // check proves the restarted adapter picked up the environment at start.
            var freshDataFolder = Path.Combine(AppContext.BaseDirectory, "fresh-local-data");
            if (Directory.Exists(freshDataFolder)) Directory.Delete(freshDataFolder, true);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", freshDataFolder);
            Solve(component, 26934);
            await StatusBecomes(component, status => status == Ready.Replace("26930", "26934"));
            Assert.StartsWith(freshDataFolder, CadTransportServerController.Adapter.EndpointFile);
            // The stopped adapter's output pipes were released with it.
            Assert.Throws<ObjectDisposedException>(() => output.Peek());
        }
        finally
        {
            // Cleared even on failure so later tests use the default data location.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
            Remove(component);
        }
    }

    [Theory]
    [InlineData("0", "HTTP port must be an integer from 1 to 65535.")]
    [InlineData("26931 26932", "Provide exactly one HTTP port value across the entire P input. Lists and multiple branches are not supported.")]
    [InlineData("26933", "MCP HTTP port 26933 is unavailable. Choose another port.")]
    public async Task BadPortValueWarnsAndReleasesTheServer(string values, string warning)
    {
        // Holds 26933 for the whole test, which makes the third case's port busy; the other cases
        // just ignore it.
        using var busy = new TcpListener(IPAddress.Loopback, 26933);
        busy.Start();
        var component = Place();
        try
        {
            Solve(component, 26930);
            await StatusBecomes(component, status => status == Ready);
            // "26931 26932" becomes a two-item list on the one input, which the component rejects
            // like an out-of-range value.
            Solve(component, values.Split(' '));
            // The server is already stopped when Solve returns, with no waiting.
            Assert.False(CadTransportServerController.IsServerRunning());
            // On a bad value the warning becomes the first status line, above the unavailable
            // state.
            Assert.Equal(warning + "\nMCP unavailable · No active agent", Status(component));
            Assert.Equal([warning], component.RuntimeMessages(GH_RuntimeMessageLevel.Warning));
            Assert.Equal("MCP unavailable", component.Message);
        }
        finally
        {
            Remove(component);
        }
    }

    [Fact]
    public async Task DoubleClickOpensTheWindowOnTheAdapterPanelPage()
    {
        var component = Place();
        try
        {
            Solve(component, 26930);
            await StatusBecomes(component, status => status == Ready);
            DoubleClick(component);
            await WindowShows("http://127.0.0.1:26930/panel/grasshopper/?launch=");
            Assert.IsType<gh::SeltalinGH.SeltalinGHPanel>(Windows().Single().Content);

            // After the window closes and the adapter has stopped after its retries, a
            // double-click must start it again on the same port.
            RhinoHost.Ui(() => Windows().Single().Close());
            await AdapterTests.StopAfterItsRetries(CadTransportServerController.Adapter, 26930);
            DoubleClick(component);
            await WindowShows("http://127.0.0.1:26930/panel/grasshopper/?launch=");
        }
        finally
        {
            Remove(component);
        }
    }

    [Fact]
    public async Task PanelStartupFailureShowsItsPageWritesTheLastErrorAndReachesTheStatus()
    {
        const string failure = "The MCP adapter did not publish its panel address.";
        // The component writes its last panel error as JSON to this file under local application
        // data.
        var record = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Seltalin", "grasshopper", "last-panel-error.json");
        var component = Place();
        // Created before the try so the using releases the port even on failure, but only started
        // once the adapter is dead.
        using var holder = new TcpListener(IPAddress.Loopback, 26930);
        try
        {
            Solve(component, 26930);
            await StatusBecomes(component, status => status == Ready);
            // Lower bound for the recorded_at timestamp checked below.
            var started = DateTimeOffset.UtcNow;
            // The adapter dies and another program takes its port, so its restarts fail.
            using (var adapter = System.Diagnostics.Process.GetProcessById(ListenerPid(26930).Value))
            {
                adapter.Kill();
                adapter.WaitForExit();
            }
            // Reuse lets the bind succeed right after the killed adapter's socket closes.
            holder.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            holder.Start();
            DoubleClick(component);

            // Waits with a longer limit than the default for the failure page, since the adapter's
            // restarts must all fail first.
            await RhinoHost.Eventually(() => RhinoHost.Ui(() => WindowView().Html), html => html?.Contains(failure) == true, 40);
            var error = JObject.Parse(File.ReadAllText(record));
            Assert.Equal("panel-endpoint", (string)error["stage"]);
            Assert.StartsWith(failure, (string)error["message"]);
            Assert.True((DateTimeOffset)error["recorded_at"] >= started);
            await StatusBecomes(component, status => status.StartsWith(failure));
            Assert.Equal("MCP unavailable", component.Message);
        }
        finally
        {
            Remove(component);
        }
    }

    [Fact]
    public async Task RemovalReleasesTheServerAndClosesTheWindowThenTheSeltalinCommandStartsIt()
    {
        var component = Place();
        try
        {
            Solve(component, 26930);
            await StatusBecomes(component, status => status == Ready);
            DoubleClick(component);
            Assert.Single(Windows());
        }
        finally
        {
            Remove(component);
        }
        // Checked after finally, so removal alone stopped the server and closed the window.
        Assert.False(CadTransportServerController.IsServerRunning());
        Assert.Empty(Windows());

        // The Seltalin command starts the shared server with no component on the canvas.
        RhinoHost.Ui(() => RhinoApp.RunScript("Seltalin", true));
        Assert.True(CadTransportServerController.IsServerRunning());
        Assert.NotNull(await CadTransportServerController.Adapter.PanelUrl("rhino", "http://127.0.0.1:18792"));
    }

    [Fact]
    public async Task DocumentUnloadedThenLoadedAgainTakesTheServerBack()
    {
        var component = Place();
        var refused = Place();
        try
        {
            Solve(component, 26930);
            // This second component is refused, since the first already owns the server.
            Solve(refused, 26936);
            await StatusBecomes(component, status => status == Ready);
            RhinoHost.Ui(() =>
            {
                // Unloading both stops the server.
                foreach (var each in new[] { component, refused })
                    each.DocumentContextChanged(Instances.ActiveCanvas.Document, GH_DocumentContext.Unloaded);
            });
            Assert.False(CadTransportServerController.IsServerRunning());
            RhinoHost.Ui(() =>
            {
                // The refused component is loaded first, yet the server comes back on the owner's
                // port 26930, as the window address shows.
                foreach (var each in new[] { refused, component })
                    each.DocumentContextChanged(Instances.ActiveCanvas.Document, GH_DocumentContext.Loaded);
            });
            Assert.True(CadTransportServerController.IsServerRunning());
            DoubleClick(component);
            await WindowShows("http://127.0.0.1:26930/panel/grasshopper/?launch=");
        }
        finally
        {
            Remove(component);
            Remove(refused);
        }
    }

    [Fact]
    public void ReadingADefinitionWithTheOldOpenInputKeepsOneOptionalHttpPort()
    {
        // Both an old definition with only the Boolean Open input and one that also has HttpPort
        // must read into a single optional integer HttpPort input.
        foreach (var withPort in new[] { false, true })
        {
            var chunk = new GH_IO.Serialization.GH_LooseChunk("Seltalin");
            chunk.InputParams.Add(new Param_Boolean { Name = "Open", NickName = "O" });
            if (withPort) chunk.InputParams.Add(new Param_Integer { Name = "HttpPort", NickName = "P" });
            var component = new Component();
            Assert.True(component.Read(chunk));
            var input = Assert.IsType<Param_Integer>(Assert.Single(component.Params.Input));
            Assert.Equal(("HttpPort", true), (input.Name, input.Optional));
        }
    }

    [Fact]
    public async Task SecondComponentIsRefusedTheServerUntilTheOwnerIsRemoved()
    {
        var owner = Place();
        var second = Place();
        try
        {
            Solve(owner, 26930);
            Solve(second, 26936);
            const string refused = "The shared MCP server is already owned by another Seltalin component.";
            // The refusal warning is set by the solve itself, before any waiting.
            Assert.Equal([refused], second.RuntimeMessages(GH_RuntimeMessageLevel.Warning));
            Assert.StartsWith(refused + "\n", Status(second));
            await StatusBecomes(owner, status => status == Ready);
            // A refused component opens no window.
            DoubleClick(second);
            Assert.Empty(Windows());

            // Once the owner is gone, solving again lets the second take the server on its own
            // port.
            Remove(owner);
            Solve(second, 26936);
            await StatusBecomes(second, status => status == Ready.Replace("26930", "26936"));
        }
        finally
        {
            Remove(owner);
            Remove(second);
        }
    }

    [Fact]
    public void PanelWindowControllerActsOnlyForTheOwnerOfTheOneWindow()
    {
        RhinoHost.Start();
        var controller = new gh::SeltalinGH.PanelWindowController(() => new GhWindow());
        var changes = 0;
        controller.Changed += (_, _) => changes++;
        RhinoHost.Ui(() =>
        {
            // The window belongs to the key that opened it; "b" can neither restore nor close it,
            // while "a" restores it from minimized.
            controller.ShowOrRestore("a");
            var window = Windows().Single();
            window.WindowState = WindowState.Minimized;
            controller.ShowOrRestore("b");
            controller.Close("b");
            Assert.Equal([window], Windows());
            Assert.Equal(WindowState.Minimized, window.WindowState);
            controller.ShowOrRestore("a");
            Assert.Equal(WindowState.Normal, window.WindowState);

            // Closing the window directly ends the ownership, so "b" gets a new window that "a"
            // cannot close.
            window.Close();
            Assert.Empty(Windows());
            controller.ShowOrRestore("b");
            var second = Windows().Single();
            controller.Close("a");
            Assert.Single(Windows());
            controller.Close("b");
            Assert.Empty(Windows());
            Assert.Null(controller.Error);
            Assert.NotSame(window, second);
            Assert.Equal(4, changes);
        });
    }
}
