/*
 * Tests for the Seltalin Rhino adapter, run against the stubbed host. They start the adapter
 * through McpAgent.Adapter, which gives its panel URL and a context holding control_url and
 * control_token. They then connect MCP agents, call the token-guarded /control endpoints, toggle
 * the panel by running commands and kill adapter processes to check that it restarts. Two further
 * groups call code directly: AdapterConnectionStatus.Render and ReadEndpoint on crafted input, and
 * ComponentServerLifecycle with fake start and stop callbacks whose calls the tests count.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Eto.Forms;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.UI;
using Seltalin.Cad.Host.Rhino;

namespace Seltalin.Tests;

/// <summary>The MCP adapter process, its panel page, the Seltalin command and the Rhino panel.</summary>
public class AdapterTests
{
    /// <summary>
    /// The status text expected whenever the endpoint record fails validation, as checked in the
    /// endpoint test.
    /// </summary>
    private const string Unavailable = "MCP unavailable · No active agent";
    private static readonly HttpClient Http = new();

    /// <summary>
    /// Sends a GET to /control/status with the control token from the context as a header and
    /// parses the body as JSON, without checking the HTTP status. The tests use it to find
    /// connection ids and to feed Render.
    /// </summary>
    private static async Task<JObject> Status(JObject context)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, context["control_url"] + "/control/status");
        request.Headers.Add("X-Seltalin-Control-Token", context.Value<string>("control_token"));
        using var response = await Http.SendAsync(request);
        return JObject.Parse(await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// Each access builds a new JObject, so no tool call shares an argument instance with another.
    /// </summary>
    private static JObject Search => new() { ["query"] = "AddPoint" };

    /// <summary>
    /// The cast throws InvalidCastException if the panel's content is not a WebView.
    /// </summary>
    private static WebView PanelView() => RhinoHost.Ui(() => (WebView)Panels.GetPanel<SeltalinPanel>(RhinoDoc.ActiveDoc).Content);

    private static Task<bool> PanelVisible(bool visible) =>
        RhinoHost.Eventually(() => RhinoHost.Ui(() => Panels.IsPanelVisible(SeltalinPanel.PanelId)), value => value == visible);

    /// <summary>
    /// GetLeftPart(UriPartial.Query) drops any fragment from the panel URL, and the expected URL is
    /// cut at '#'. So "…/panel/rhino/?launch=x#t" matches a panel at "…/panel/rhino/?launch=x".
    /// </summary>
    private static Task<string> PanelShows(string pageUrl) =>
        RhinoHost.Eventually(() => RhinoHost.Ui(() => PanelView().Url?.GetLeftPart(UriPartial.Query)), url => url == pageUrl.Split('#')[0]);

    [Fact]
    public async Task PluginLoadStartsTheAdapterWhoseStatusNamesTheActiveAgent()
    {
        var (adapter, url, context) = await McpAgent.Adapter();
        // The panel page is served by the adapter under its control URL, with a launch query.
        Assert.StartsWith(context["control_url"] + "/panel/rhino/?launch=", url);
        Assert.Equal(context["control_url"] + "/mcp", await adapter.PublicMcpUrl());
        await RhinoHost.Eventually(adapter.ConnectionStatus, status => status == "MCP ready · No active agent");
        // Disposing the connection ends it, after which the status falls back to "No active
        // agent".
        await using (await McpAgent.Connect(context, "Codex"))
            await RhinoHost.Eventually(adapter.ConnectionStatus, status => status == "MCP ready · Codex");
        await RhinoHost.Eventually(adapter.ConnectionStatus, status => status == "MCP ready · No active agent");
        // The name is 511 'x' characters plus an emoji, which is two UTF-16 chars. The expected
        // status keeps only the 511 x's, so the emoji must be cut from the shown name.
        await using (await McpAgent.Connect(context, new string('x', 511) + "🤖"))
            await RhinoHost.Eventually(adapter.ConnectionStatus, status => status == "MCP ready · " + new string('x', 511));
    }

    [Fact]
    public async Task SeltalinCommandOpensThePanelOnTheAdapterPageAndTypedAgainClosesIt()
    {
        var (_, url, _) = await McpAgent.Adapter();
        // The panel starts closed, so the first Seltalin run has to open it.
        RhinoHost.Ui(() => Panels.ClosePanel(SeltalinPanel.PanelId));
        RhinoHost.Ui(() => RhinoApp.RunScript("Seltalin", true));
        await PanelVisible(true);
        await PanelShows(url);
        var page = await Http.GetStringAsync(PanelView().Url.GetLeftPart(UriPartial.Query));
        Assert.Contains("MCP URL to give an agent", page);
        // Running Oxpecker on the visible panel hides it, and running it again shows it.
        RhinoHost.Ui(() => RhinoApp.RunScript("Oxpecker", true));
        await PanelVisible(false);
        RhinoHost.Ui(() => RhinoApp.RunScript("Oxpecker", true));
        await PanelVisible(true);
    }

    [Fact]
    public async Task PanelShowsMcpStoppedWhileTheServerIsDownAndReconnectsAfterAdapterChanged()
    {
        await McpAgent.Adapter();
        // The command runs only when the panel is hidden, since on a visible panel it would close
        // it.
        if (!RhinoHost.Ui(() => Panels.IsPanelVisible(SeltalinPanel.PanelId)))
            RhinoHost.Ui(() => RhinoApp.RunScript("Seltalin", true));
        await PanelVisible(true);
        // A random Guid string is used because the lifecycle refuses owners that are not Guids,
        // and Guid.Empty, as the lifecycle test shows.
        var owner = Guid.NewGuid().ToString();
        try
        {
            // A null result means the component now owns the server on port 26950. The panel then
            // moves to the new adapter page on that port.
            Assert.Null(CadTransportServerController.AcquireComponentServer(owner, 26950));
            await PanelShows((await McpAgent.Adapter()).PanelUrl);
            Assert.StartsWith("http://127.0.0.1:26950/panel/rhino/", PanelView().Url.AbsoluteUri);
        }
        finally
        {
            // Releasing in finally keeps a failed assertion from leaving the shared server owned
            // for later tests.
            CadTransportServerController.ReleaseComponentServer(owner);
        }
        // Releasing the only owner stops the server, and the panel, still open, must then show the
        // stopped message.
        Assert.False(CadTransportServerController.IsServerRunning());
        await RhinoHost.Eventually(() => RhinoHost.Ui(() => PanelView().Html), html => html?.Contains("MCP server stopped.") == true);

        // Running the command restarts the stopped server, and the panel goes to the page of the
        // new adapter.
        RhinoHost.Ui(() => RhinoApp.RunScript("Seltalin", true));
        Assert.True(CadTransportServerController.IsServerRunning());
        await PanelShows((await McpAgent.Adapter()).PanelUrl);
    }

    /// <summary>Kills the adapter process on each of its three launches, until it stops and asks for the panel to be reopened.</summary>
    internal static async Task StopAfterItsRetries(AdapterProcessHost adapter, int port)
    {
        // Each pass looks up the process listening on the control port, kills it and waits until
        // the listener's pid differs. After the third kill that includes no listener at all.
        for (var launch = 0; launch < 3; launch++)
        {
            var pid = await RhinoHost.Eventually(() => GrasshopperComponentTests.ListenerPid(port), found => found != null);
            using var process = System.Diagnostics.Process.GetProcessById(pid.Value);
            process.Kill();
            process.WaitForExit();
            await RhinoHost.Eventually(() => GrasshopperComponentTests.ListenerPid(port), found => found != pid);
        }
        // Once the retries are used up, the adapter reports an error asking for the panel to be
        // reopened.
        await RhinoHost.Eventually(() => adapter.Error, error => error?.EndsWith("Reopen the panel to retry.") == true);
        // After a pause of 1.5 s nothing may listen on the port, which shows no late relaunch
        // happened.
        await Task.Delay(1500);
        Assert.Null(GrasshopperComponentTests.ListenerPid(port));
    }

    [Fact]
    public async Task ReopeningThePanelRestartsAnAdapterThatStoppedAfterItsRetries()
    {
        var (adapter, _, context) = await McpAgent.Adapter();
        // This reads the private _process field by reflection, so renaming that field breaks the
        // test.
        var launched = typeof(AdapterProcessHost).GetField("_process", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        var first = (System.Diagnostics.Process)launched.GetValue(adapter);
        // The first process's error stream is kept so the test can show it was disposed when the
        // process was replaced.
        var output = first.StandardError;
        RhinoHost.Ui(() => Panels.ClosePanel(SeltalinPanel.PanelId));
        await StopAfterItsRetries(adapter, new Uri(context.Value<string>("control_url")).Port);
        // The replaced process was released with its output pipes.
        Assert.Throws<InvalidOperationException>(() => first.Id);
        Assert.Throws<ObjectDisposedException>(() => output.Peek());

        // Reopening the panel through the command must start a fresh adapter, whose page the panel
        // then shows.
        RhinoHost.Ui(() => RhinoApp.RunScript("Seltalin", true));
        await PanelShows((await McpAgent.Adapter()).PanelUrl);
    }

    [Fact]
    public async Task McpClientListsAndCallsToolsAndReadsResourcesAndPrompts()
    {
        var (_, _, context) = await McpAgent.Adapter();
        // This environment variable makes run_command available. It is cleared in finally so other
        // tests see the default tool set.
        Environment.SetEnvironmentVariable("RHINO_MCP_ENABLE_RUN_COMMAND", "1");
        try
        {
            await using var agent = await McpAgent.Connect(context, "Codex");
            var tools = (await agent.Call("tools/list"))["result"]["tools"].Select(tool => (string)tool["name"]).ToList();
            Assert.Contains("search_rhinoscript_functions", tools);
            Assert.Contains("run_command", tools);

            var search = await agent.Tool("search_rhinoscript_functions", Search);
            Assert.False((bool)search["isError"]);
            Assert.Contains("AddPoint", (string)search["content"][0]["text"]);
            // With delta, the result's structuredContent._delta.added lists the ids the command
            // created. _Point 1,2,3 must add exactly one, and it must be in the active document.
            var point = await agent.Tool("run_command", new JObject { ["command"] = "_Point 1,2,3" }, delta: true);
            var added = (string)point["structuredContent"]["_delta"]["added"].Single();
            Assert.Contains(RhinoDoc.ActiveDoc.Objects, item => item.Id.ToString() == added);

            Assert.Equal("rhinoscript://modules", (await agent.Call("resources/list"))["result"]["resources"].Single()["uri"]);
            var templates = (await agent.Call("resources/templates/list"))["result"]["resourceTemplates"].Select(item => (string)item["uriTemplate"]);
            // Order() makes the assertion independent of the order in which the server lists
            // items.
            Assert.Equal(["rhinoscript://function/{function_name}", "rhinoscript://module/{module_name}"], templates.Order());
            var read = await agent.Call("resources/read", new JObject { ["uri"] = "rhinoscript://function/AddPoint" });
            Assert.Contains("AddPoint", (string)read["result"]["contents"].Single()["text"]);

            var prompts = (await agent.Call("prompts/list"))["result"]["prompts"].Select(item => (string)item["name"]);
            Assert.Equal(["asset_general_strategy", "rhinoscript_workflow"], prompts.Order());
            var prompt = await agent.Call("prompts/get", new JObject { ["name"] = "rhinoscript_workflow" });
            Assert.Contains("search_rhinoscript_functions", (string)prompt["result"]["messages"][0]["content"]["text"]);
        }
        finally
        {
            Environment.SetEnvironmentVariable("RHINO_MCP_ENABLE_RUN_COMMAND", null);
        }
    }

    [Fact]
    public async Task SecondAgentIsRefusedUntilMadeActiveThroughControlActivate()
    {
        var (_, _, context) = await McpAgent.Adapter();
        // The first agent to connect is the active one. A second agent's tool calls fail with
        // agent_not_active until it is activated.
        await using var first = await McpAgent.Connect(context, "first");
        await using var second = await McpAgent.Connect(context, "second");
        var refused = await second.Tool("search_rhinoscript_functions", Search);
        Assert.True((bool)refused["isError"]);
        Assert.StartsWith("agent_not_active", (string)refused["content"][0]["text"]);

        // Last() takes the newest connection, which assumes the status lists connections in the
        // order they connected.
        var activate = new JObject { ["connection_id"] = (await Status(context))["connections"].Last()["connection_id"] };
        // Activation without the control token is Forbidden. With it, the second agent becomes
        // active and the first is refused, so only one agent is active at a time.
        Assert.Equal(HttpStatusCode.Forbidden, await McpAgent.Control(context, "/control/activate", null, activate));
        Assert.Equal(HttpStatusCode.OK, await McpAgent.Control(context, "/control/activate", context.Value<string>("control_token"), activate));
        Assert.False((bool)(await second.Tool("search_rhinoscript_functions", Search))["isError"]);
        Assert.True((bool)(await first.Tool("search_rhinoscript_functions", Search))["isError"]);
    }

    [Fact]
    public async Task ActivationDoesNotWaitForTheActiveAgentsRunningCall()
    {
        var (_, _, context) = await McpAgent.Adapter();
        // This variable enables the C# execution tool for this test only and is cleared in
        // finally.
        Environment.SetEnvironmentVariable("RHINO_MCP_ENABLE_CSHARP", "1");
        try
        {
            await using var first = await McpAgent.Connect(context, "first");
            await using var second = await McpAgent.Connect(context, "second");
            // The call is started without awaiting it, and it sleeps 6 s inside the host. The 500
            // ms delay lets it begin before the activation request.
            var running = first.Tool("execute_rhinocommon_csharp_code", new JObject { ["code"] = "System.Threading.Thread.Sleep(6000);" });
            await Task.Delay(500);
            var activate = new JObject { ["connection_id"] = (await Status(context))["connections"].Last()["connection_id"] };
            var clock = System.Diagnostics.Stopwatch.StartNew();
            Assert.Equal(HttpStatusCode.OK, await McpAgent.Control(context, "/control/activate", context.Value<string>("control_token"), activate));
            // Activation must return within 3 s while the 6 s call is still running. The running
            // call must then still finish without an error.
            Assert.InRange(clock.Elapsed.TotalSeconds, 0, 3);
            Assert.False((bool)(await running)["isError"]);
        }
        finally
        {
            Environment.SetEnvironmentVariable("RHINO_MCP_ENABLE_CSHARP", null);
        }
    }

    [Fact]
    public async Task ControlStatusAnswersOnlyWithTheControlToken()
    {
        var (adapter, _, context) = await McpAgent.Adapter();
        // The status endpoint refuses both a missing token and a wrong one, and the activate
        // endpoint refuses a POST that has no token header.
        Assert.Equal(HttpStatusCode.Forbidden, await McpAgent.Control(context, "/control/status", null));
        Assert.Equal(HttpStatusCode.Forbidden, await McpAgent.Control(context, "/control/status", "wrong"));
        using var forbidden = new HttpRequestMessage(HttpMethod.Post, context["control_url"] + "/control/activate") { Content = new StringContent("{\"connection_id\":\"x\"}") };
        using (var refused = await Http.SendAsync(forbidden)) Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        // The endpoint file's host_instance_id is passed to Render, which compares it with the id
        // in the status.
        var hostInstanceId = AdapterProcessHost.ReadEndpoint(adapter.EndpointFile).Value<string>("host_instance_id");
        Assert.Equal("MCP ready · No active agent", AdapterConnectionStatus.Render(await Status(context), hostInstanceId));
    }

    /// <summary>
    /// Baseline status for Render: protocol 1, platform rhino, host id "h", and one connection "c"
    /// named Codex that is the active one.
    /// </summary>
    private const string GoodStatus = """{"protocol_version":1,"platform":"rhino","host_instance_id":"h","backend_ready":true,"state":"ready","connections":[{"connection_id":"c","display_name":"Codex"}],"active_connection_id":"c"}""";

    /// <summary>
    /// Each case edits GoodStatus. An empty change keeps it, "-name" removes that property, and any
    /// other change is a JSON fragment whose properties overwrite the baseline. A null expected
    /// value means Render must throw InvalidDataException. For example, an active id of "gone" that
    /// is absent from connections renders "No active agent" and does not throw.
    /// </summary>
    [Theory]
    [InlineData("", "MCP ready · Codex")]
    [InlineData("\"state\":\"switching\"", "Switching agent… · Codex")]
    [InlineData("\"backend_ready\":false,\"active_connection_id\":null", "CAD backend unavailable · No active agent")]
    [InlineData("\"active_connection_id\":\"gone\"", "MCP ready · No active agent")]
    [InlineData("\"host_instance_id\":\"other\"", null)]
    [InlineData("\"platform\":\"grasshopper\"", null)]
    [InlineData("\"protocol_version\":\"1\"", null)]
    [InlineData("\"protocol_version\":2", null)]
    [InlineData("\"backend_ready\":\"yes\"", null)]
    [InlineData("\"state\":\"busy\"", null)]
    [InlineData("\"connections\":{}", null)]
    [InlineData("\"active_connection_id\":1", null)]
    [InlineData("-active_connection_id", null)]
    [InlineData("\"connections\":[{\"connection_id\":\"c\",\"display_name\":1}]", null)]
    [InlineData("\"connections\":[{\"connection_id\":\"\",\"display_name\":\"a\"}]", null)]
    [InlineData("\"connections\":[{\"connection_id\":\"c\",\"display_name\":\"a\"},{\"connection_id\":\"c\",\"display_name\":\"b\"}]", null)]
    [InlineData("\"connections\":[{\"connection_id\":\"c\",\"display_name\":\"a\\u0007\"}]", null)]
    public void RenderNamesTheActiveAgentAndRefusesAWrongIdentityOrShape(string change, string expected)
    {
        var status = JObject.Parse(GoodStatus);
        if (change.StartsWith('-')) status.Remove(change[1..]);
        else if (change != "")
            foreach (var property in JObject.Parse("{" + change + "}").Properties()) status[property.Name] = property.Value;
        if (expected != null) Assert.Equal(expected, AdapterConnectionStatus.Render(status, "h"));
        else Assert.Throws<InvalidDataException>(() => AdapterConnectionStatus.Render(status, "h"));
    }

    [Fact]
    public async Task EndpointRecordOfAnotherHostOrLaunchIsNotTrusted()
    {
        var (adapter, _, context) = await McpAgent.Adapter();
        var mcpUrl = context["control_url"] + "/mcp";
        var original = File.ReadAllText(adapter.EndpointFile);
        try
        {
            // Each of the four fields is changed in turn, and any single mismatch makes
            // PublicMcpUrl null. For the first three fields the status also shows Unavailable. The
            // mcp_url case does not check the status.
            foreach (var (key, value) in new[] { ("host_instance_id", "other"), ("adapter_launch_id", "other"), ("control_url", "http://localhost:1/"), ("mcp_url", "http://127.0.0.1:1/mcp") })
            {
                var record = JObject.Parse(original);
                record[key] = value;
                File.WriteAllText(adapter.EndpointFile, record.ToString());
                Assert.Null(await adapter.PublicMcpUrl());
                if (key != "mcp_url") Assert.Equal(Unavailable, await adapter.ConnectionStatus());
            }
        }
        finally
        {
            // The original record is restored in finally, and the assertion after it checks the
            // adapter trusts it again.
            File.WriteAllText(adapter.EndpointFile, original);
        }
        Assert.Equal(mcpUrl, await adapter.PublicMcpUrl());

        var path = Path.GetTempFileName();
        try
        {
            // A UTF-8 byte order mark must be accepted.
            File.WriteAllText(path, original, new UTF8Encoding(true));
            Assert.Equal(mcpUrl, AdapterProcessHost.ReadEndpoint(path).Value<string>("mcp_url"));
            // 0xFF is never valid in UTF-8, so this file fails decoding with
            // DecoderFallbackException.
            File.WriteAllBytes(path, [(byte)'"', 0xFF, (byte)'"']);
            Assert.Throws<DecoderFallbackException>(() => AdapterProcessHost.ReadEndpoint(path));
            // 16 × 1024 + 1 = 16385 spaces, one byte over a 16 KiB limit, which must be refused as
            // InvalidDataException.
            File.WriteAllText(path, new string(' ', 16 * 1024 + 1));
            Assert.Throws<InvalidDataException>(() => AdapterProcessHost.ReadEndpoint(path));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void ComponentLifecycleGivesTheServerToOneOwnerAndKeepsPassiveStartsOffAfterRelease()
    {
        var starts = new List<int>();
        var (stops, changes, running) = (0, 0, false);
        // Fake callbacks: start records its port and reports success, stop counts calls and clears
        // running, the running check reads the flag, and the last callback counts change
        // notifications.
        var lifecycle = new ComponentServerLifecycle(port => { starts.Add(port); return running = true; },
            () => { stops++; running = false; }, () => running, () => changes++);
        string a = Guid.NewGuid().ToString(), b = Guid.NewGuid().ToString();
        // Owners must be non-empty Guid strings, and ports must lie between 1 and 65535.
        Assert.Equal("The component lifecycle owner is invalid.", lifecycle.Acquire("x", 26952));
        Assert.Equal("The component lifecycle owner is invalid.", lifecycle.Acquire(Guid.Empty.ToString(), 26952));
        Assert.Equal("MCP HTTP port must be between 1 and 65535.", lifecycle.Acquire(a, 0));
        Assert.Equal("MCP HTTP port must be between 1 and 65535.", lifecycle.Acquire(a, 65536));

        // A passive start with no owner starts on port 0. Acquiring then starts on the owner's
        // port, a repeat acquire by the same owner changes nothing, and a second owner is refused.
        // Releasing by a non-owner leaves the server running.
        Assert.True(lifecycle.Start(false));
        Assert.Null(lifecycle.Acquire(a, 26952));
        Assert.Null(lifecycle.Acquire(a, 26952));
        Assert.Equal("The shared MCP server is already owned by another Seltalin component.", lifecycle.Acquire(b, 26953));
        lifecycle.Release(b);
        Assert.True(lifecycle.Start(false));
        Assert.Equal([0, 26952], starts);

        // After the owner releases, the server is stopped and passive starts stay off; only a
        // forced start runs it again. After Shutdown, both acquiring and starting are refused.
        lifecycle.Release(a);
        Assert.False(lifecycle.IsRunning());
        Assert.False(lifecycle.Start(false));
        Assert.True(lifecycle.Start(true));
        Assert.Null(lifecycle.Acquire(b, 26953));
        lifecycle.Shutdown();
        Assert.Equal("The Rhino host is shutting down.", lifecycle.Acquire(a, 26952));
        Assert.False(lifecycle.Start(true));
        Assert.Equal([0, 26952, 0, 26953], starts);
        Assert.Equal((4, 6), (stops, changes));
    }

    [Fact]
    public void ComponentLifecycleNamesWhyTheServerCouldNotStart()
    {
        // The listener holds port 26951, so CheckPortAvailable fails and Acquire names that port.
        using var busy = new TcpListener(IPAddress.Loopback, 26951);
        busy.Start();
        Exception failure = null;
        var started = true;
        var lifecycle = new ComponentServerLifecycle(port =>
        {
            if (failure != null) throw failure;
            ComponentServerLifecycle.CheckPortAvailable(port);
            return started;
        }, () => { }, () => false, () => { });
        var owner = Guid.NewGuid().ToString();
        Assert.Equal("MCP HTTP port 26951 is unavailable. Choose another port.", lifecycle.Acquire(owner, 26951));
        Assert.Null(lifecycle.Acquire(owner, 26952));
        // A start callback that returns false gives the "could not start" message.
        started = false;
        Assert.Equal("The component's MCP service could not start.", lifecycle.Acquire(owner, 26952));
        // A thrown InvalidOperationException maps to the rebinding message. A
        // CatalogStartupException gives the inner message followed by a period and a reinstall
        // hint.
        failure = new InvalidOperationException("bound");
        Assert.Equal("The component's MCP service could not be rebound safely.", lifecycle.Acquire(owner, 26952));
        failure = new CatalogStartupException(new Exception("Duplicate catalog action: undo"));
        const string catalog = "Function catalog could not load. Duplicate catalog action: undo. Rebuild or reinstall Seltalin.";
        Assert.Equal(catalog, lifecycle.Acquire(owner, 26952));
        // After the release, the forced start still meets the thrown failure, so it fails, and
        // LastStartupError keeps the catalog message.
        lifecycle.Release(owner);
        Assert.False(lifecycle.Start(true));
        Assert.Equal(catalog, lifecycle.LastStartupError);
    }
}
