/*
 * Tests the native framed TCP transport against a CAD transport server that the fixture starts on
 * a free port. Native writes a 4-byte big-endian length followed by UTF-8 JSON, and reads replies
 * in the same framing. Requests carry auth built from the server's ownership token; Activate sends
 * cad_set_active with a higher generation each time and returns auth bound to that connection and
 * generation. The tests cover authentication and activation refusals, malformed and oversized
 * frames, flag-gated script actions, document edits with undo and redo, docs, resources and
 * prompts, the Grasshopper canvas, catalog load failures, and the frame codec.
 */
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Grasshopper;
using Newtonsoft.Json.Linq;
using Seltalin.Cad.Api;
using Seltalin.Cad.Host.Rhino;
using Seltalin.Cad.Service.ImageEdit;
using Seltalin.Cad.Service.Rhino;
using Seltalin.Cad.Tools.Banana;
using Seltalin.Cad.Tools.Seg;
using Seltalin.Cad.Tools.Upscale;
using Seltalin.Cad.Transport;

namespace Seltalin.Tests;

/// <summary>A native server joined as CadTransportServerController.StartCore joins it, on any free port.</summary>
public sealed class NativeServer : IDisposable
{
    /// <summary>
    /// Shared by the three image tools that Providers builds.
    /// </summary>
    private static readonly HttpClient Http = new();
    /// <summary>
    /// Incremented on every Activate, so each activation in this fixture uses a higher generation
    /// than the one before.
    /// </summary>
    private long _generation;
    public NativeOwnership Ownership { get; } = new();
    public CadTransportServer Server { get; }
    public string Printed { get; }

    public NativeServer()
    {
        RhinoHost.Start();
        // Port 0 lets the server choose a free port; tests read the chosen one from Server.Port.
        Server = new CadTransportServer(new CadCommandApi(new CadService(CapabilityRegistry.LoadEmbedded(Providers()))),
            "127.0.0.1", 0, Ownership);
        // Console output is captured only while Start runs, so the ready message ends up in
        // Printed; the original writer is restored in finally.
        var console = Console.Out;
        var printed = new StringWriter();
        Console.SetOut(printed);
        try { Assert.True(Server.Start()); }
        finally { Console.SetOut(console); }
        Printed = printed.ToString();
    }

    /// <summary>
    /// Capability sources keyed by provider name. The image-edit source wraps the async
    /// ExecuteAsync in a synchronous delegate by blocking on its result.
    /// </summary>
    public static Dictionary<string, ICadCapabilitySource> Providers()
    {
        var images = new ImageEditCommandApi(new ImageEditService(
            new BananaApiTool(Http), new SegApiTool(Http), new UpscaleApiTool(Http)));
        return new()
        {
            ["rhinomcp"] = new RhinoMcpCapabilities(),
            ["cordyceps"] = new CordycepsCapabilities(),
            ["image-edit"] = new ImageEditCapabilities(arguments => images.ExecuteAsync(arguments).GetAwaiter().GetResult()),
        };
    }

    /// <summary>
    /// Plain auth has no connection id. With purpose "maintenance", the tests show cad_health,
    /// cad_list_actions and the list requests succeeding without any activation.
    /// </summary>
    public JObject Auth(string purpose = null)
    {
        var auth = new JObject { ["token"] = Ownership.Token, ["host_instance_id"] = Ownership.HostInstanceId };
        if (purpose != null) auth["purpose"] = purpose;
        return auth;
    }

    /// <summary>Makes the connection active with the next generation; returns its auth.</summary>
    public JObject Activate(Native client, string connection = "agent")
    {
        // Interlocked.Increment returns the new value, so this call's generation is one more than
        // the last.
        var generation = Interlocked.Increment(ref _generation);
        var selected = client.Result(Native.Request("cad_set_active", Auth(),
            new JObject { ["connection_id"] = connection, ["generation"] = generation }));
        // The server must echo the generation that was requested.
        Assert.Equal(generation, selected.Value<long>("generation"));
        // The returned auth names the connection and generation. The tests expect the server to
        // refuse auth naming another connection or an older generation.
        var auth = Auth();
        auth["connection_id"] = connection;
        auth["generation"] = generation;
        return auth;
    }

    public void Dispose() => Server.Stop();
}

/// <summary>A client speaking the 4-byte big-endian length framing, as the adapter does.</summary>
public sealed class Native : IDisposable
{
    private readonly TcpClient _tcp;
    private readonly NetworkStream _stream;

    public Native(int port)
    {
        // A 60-second receive timeout makes a silent server fail the test instead of blocking it.
        _tcp = new TcpClient("127.0.0.1", port) { ReceiveTimeout = 60000 };
        _stream = _tcp.GetStream();
    }

    public static JObject Request(string type, JObject auth, JObject parameters = null) =>
        new() { ["type"] = type, ["auth"] = auth, ["params"] = parameters ?? new JObject() };

    /// <summary>
    /// Header and payload are written as given, so a test can send a length that does not match the
    /// payload, or a header with no payload at all.
    /// </summary>
    public void Write(byte[] header, string payload = "")
    {
        _stream.Write(header);
        _stream.Write(Encoding.UTF8.GetBytes(payload));
    }

    public JObject Send(JObject request)
    {
        var payload = request.ToString(Newtonsoft.Json.Formatting.None);
        // The length is the UTF-8 byte count, which differs from the character count for non-ASCII
        // text.
        Write(Header(Encoding.UTF8.GetByteCount(payload)), payload);
        return Read();
    }

    /// <summary>The next response frame, or null when the server closed the connection.</summary>
    public JObject Read()
    {
        var header = new byte[4];
        // With throwOnEndOfStream false, fewer than 4 bytes means the server closed the
        // connection, which is reported as null.
        if (_stream.ReadAtLeast(header, 4, false) < 4) return null;
        var payload = new byte[BinaryPrimitives.ReadInt32BigEndian(header)];
        _stream.ReadExactly(payload);
        return JObject.Parse(Encoding.UTF8.GetString(payload));
    }

    public JObject Result(JObject request)
    {
        var response = Send(request);
        // Fails with the whole response as the message unless status is "success".
        Assert.True(response.Value<string>("status") == "success", response.ToString());
        return (JObject)response["result"];
    }

    public string Error(JObject request)
    {
        var response = Send(request);
        // Expects status "error" and returns the server's message text.
        Assert.True(response.Value<string>("status") == "error", response.ToString());
        return response.Value<string>("message");
    }

    /// <summary>cad_call_action; returns the action's own JSON result.</summary>
    public JToken Act(JObject agent, string action, JObject arguments, bool delta = false, bool health = false)
    {
        // include_delta and include_health are top-level request fields, not action arguments.
        var request = Request("cad_call_action", agent, new JObject { ["action"] = action, ["arguments"] = arguments });
        request["include_delta"] = delta;
        request["include_health"] = health;
        return Result(request)["structured_content"];
    }

    public static byte[] Header(int length)
    {
        // For example, Header(9) gives the bytes 00 00 00 09.
        var header = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(header, length);
        return header;
    }

    public void Dispose() => _tcp.Dispose();
}

public class NativeProtocolTests : IClassFixture<NativeServer>
{
    /// <summary>
    /// ScriptFlags and ScriptActions pair up by index: each flag enables the action at the same
    /// position.
    /// </summary>
    private static readonly string[] ScriptFlags = { "RHINO_MCP_ENABLE_RUN_COMMAND", "RHINO_MCP_ENABLE_RHINOSCRIPT", "RHINO_MCP_ENABLE_CSHARP" };
    private static readonly string[] ScriptActions = { "run_command", "execute_rhinoscript_python_code", "execute_rhinocommon_csharp_code" };
    /// <summary>
    /// The message the tests expect for catalog errors that have no more specific diagnostic.
    /// </summary>
    private const string Generic = "The installed catalog is missing, invalid, or incompatible.";
    private readonly NativeServer _native;

    public NativeProtocolTests(NativeServer native) => _native = native;

    private Native Connect() => new(_native.Server.Port);

    private static void Flags(string value)
    {
        // Passing null removes the variables.
        foreach (var flag in ScriptFlags) Environment.SetEnvironmentVariable(flag, value);
    }

    private static string CatalogText()
    {
        // The embedded catalog text, used both for the hash check and as the base for the
        // broken-catalog cases.
        using var stream = typeof(CapabilityRegistry).Assembly.GetManifestResourceStream(CapabilityRegistry.CatalogResourceName);
        return new StreamReader(stream!).ReadToEnd();
    }

    [Fact]
    public void PluginLoadBindsTheCatalogAndTheServerReportsReady()
    {
        RhinoHost.Start();
        Assert.True(CadTransportServerController.StartStandaloneServer());
        Assert.Null(CadTransportServerController.LastStartupError);
        // Printed holds the console output that the fixture captured while its own server started.
        Assert.Contains("Seltalin CAD tools are ready.", _native.Printed);
    }

    [Fact]
    public void NativeTransportRefusesUnauthenticatedInactiveAndMalformedRequests()
    {
        using var client = Connect();
        const string refused = "Native adapter authentication failed.";
        // A request with no auth is refused, as is a token changed by a prefixed character.
        Assert.Equal(refused, client.Error(new JObject { ["type"] = "cad_health" }));
        var forged = _native.Auth("maintenance");
        forged["token"] = "0" + forged["token"];
        Assert.Equal(refused, client.Error(Native.Request("cad_health", forged)));
        // Valid auth with no connection id and no maintenance purpose is refused as not active.
        Assert.StartsWith("agent_not_active", client.Error(Native.Request("cad_health", _native.Auth())));
        Assert.Equal("ready", client.Result(Native.Request("cad_health", _native.Auth("maintenance")))["status"]);

        var agent = _native.Activate(client);
        var modules = Native.Request("cad_call_action", agent, new JObject { ["action"] = "list_rhinoscript_modules" });
        Assert.Equal(5, client.Result(modules)["structured_content"]!.Value<int>("total_modules"));
        // The same auth with another connection id, or with a generation one lower, must be
        // refused for action calls.
        var other = (JObject)agent.DeepClone();
        other["connection_id"] = "other";
        var stale = (JObject)agent.DeepClone();
        stale["generation"] = agent.Value<long>("generation") - 1;
        foreach (var auth in new[] { other, stale })
            Assert.StartsWith("agent_not_active", client.Error(Native.Request("cad_call_action", auth, (JObject)modules["params"])));
        // Activating with that older generation is also refused.
        Assert.Equal("Stale native activation generation.", client.Error(Native.Request("cad_set_active", _native.Auth(),
            new JObject { ["connection_id"] = "other", ["generation"] = stale["generation"] })));

        // A 2000-character type produces an error message of exactly 1000 characters.
        Assert.Equal(1000, client.Error(Native.Request(new string('x', 2000), agent)).Length);
        // The header announces 9 bytes and exactly 9 bytes of invalid JSON follow. The server
        // answers with an error frame and keeps the connection open, since the next send succeeds.
        client.Write(Native.Header(9), "{not json");
        Assert.StartsWith("Invalid JSON in framed message", client.Read().Value<string>("message"));
        Assert.Equal("success", client.Send(modules).Value<string>("status"));

        using var oversized = Connect();
        // A length one past the limit makes the server close the connection, so Read returns null.
        oversized.Write(Native.Header(CadFrameCodec.MaxFrameSize + 1));
        Assert.Null(oversized.Read());
    }

    [Fact]
    public void ListActionsNamesTheCatalogAndEachScriptActionOnlyUnderItsFlag()
    {
        using var client = Connect();
        var list = Native.Request("cad_list_actions", _native.Auth("maintenance"));
        try
        {
            Flags(null);
            var listed = client.Result(list);
            Assert.Equal(CapabilityRegistry.CatalogSourcePath, listed["catalog"]!.Value<string>("source"));
            Assert.Equal(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(CatalogText()))).ToLowerInvariant(),
                listed["catalog"]!.Value<string>("sha256"));
            Assert.Contains("gh_canvas", listed["actions"]!.Select(action => action.Value<string>("name")));
            // Index 0 to 2 enables only the flag at that index and expects exactly the matching
            // action to be listed. The final pass, with no flag set, expects none of the script
            // actions.
            for (var index = 0; index <= ScriptFlags.Length; index++)
            {
                Flags(null);
                if (index < ScriptFlags.Length) Environment.SetEnvironmentVariable(ScriptFlags[index], "1");
                var names = client.Result(list)["actions"]!.Select(action => action.Value<string>("name"));
                Assert.Equal(ScriptActions.Skip(index).Take(1), ScriptActions.Intersect(names));
            }
            // The flags are all clear again here, so run_command is refused as unavailable.
            var agent = _native.Activate(client);
            Assert.Equal("CAD action is unavailable: run_command", client.Error(Native.Request("cad_call_action", agent,
                new JObject { ["action"] = "run_command", ["arguments"] = new JObject { ["command"] = "_Point 0,0,0" } })));

            // The same call made through cad_call_action and through the legacy request, which
            // takes its arguments under "parameters", must give identical JSON.
            var called = client.Act(agent, "get_module_functions", new JObject { ["module_name"] = "curve" });
            var legacy = client.Result(Native.Request("get_module_functions", agent,
                new JObject { ["parameters"] = new JObject { ["module_name"] = "curve" } }));
            Assert.Equal("curve", called.Value<string>("module"));
            Assert.True(JToken.DeepEquals(called, legacy), legacy.ToString());
        }
        finally
        {
            Flags(null);
        }
    }

    [Fact]
    public void RhinoMcpActionsChangeTheDocumentAndUndoRedoByStep()
    {
        var doc = RhinoHost.Start();
        using var client = Connect();
        // "1" enables all three script actions until the finally block clears them.
        Flags("1");
        try
        {
            var agent = _native.Activate(client);
            var point = client.Act(agent, "run_command", new JObject { ["command"] = "_Point 1,2,3" }, delta: true, health: true);
            // With delta on, the first point's id is the only added entry. Health reports the
            // document's object count and no invalid added objects.
            var first = Assert.Single(point["_delta"]!["added"]!).Value<string>();
            Assert.Equal(doc.Objects.Count(), point["_health"]!.Value<int>("object_count"));
            Assert.Empty(point["_health"]!["invalid_added"]!);
            var second = Assert.Single(client.Act(agent, "run_command", new JObject { ["command"] = "_Point 4,5,6" }, delta: true)["_delta"]!["added"]!).Value<string>();

            Assert.Equal("42\n", client.Act(agent, "execute_rhinoscript_python_code", new JObject { ["code"] = "print(6 * 7)" }).Value<string>("output"));
            Assert.Equal(doc.Objects.Count(), client.Act(agent, "execute_rhinocommon_csharp_code", new JObject { ["code"] = "return doc.Objects.Count();" }).Value<int>("result"));

            // The document is read on the UI thread.
            bool Present(string id) => RhinoHost.Ui(() => doc.Objects.Any(item => item.Id.ToString() == id));
            Assert.Equal(2, client.Act(agent, "undo", new JObject { ["steps"] = 2 }).Value<int>("undone_steps"));
            Assert.False(Present(first) || Present(second));
            // Asking for 5 redo steps redoes only the 2 that are available, and reports both
            // numbers.
            var redone = client.Act(agent, "redo", new JObject { ["steps"] = 5 });
            Assert.Equal((2, 5), (redone.Value<int>("redone_steps"), redone.Value<int>("requested_steps")));
            Assert.True(Present(first) && Present(second));

            // Actions that change the document refuse dry_run. The check after both refusals shows
            // the points are still present.
            Assert.Equal("CAD action run_command does not support dry_run.", client.Error(Native.Request("cad_call_action", agent,
                new JObject { ["action"] = "run_command", ["arguments"] = new JObject { ["command"] = "_Point 7,7,7", ["dry_run"] = true } })));
            Assert.Equal("CAD action undo does not support dry_run.", client.Error(Native.Request("cad_call_action", agent,
                new JObject { ["action"] = "undo", ["arguments"] = new JObject { ["dry_run"] = true } })));
            Assert.True(Present(first) && Present(second));
        }
        finally
        {
            Flags(null);
        }
    }

    [Fact]
    public void RhinoScriptDocsAnswerToolsResourcesAndPrompts()
    {
        using var client = Connect();
        var agent = _native.Activate(client);
        Assert.Equal("AddPoint", client.Act(agent, "search_rhinoscript_functions", new JObject { ["query"] = "AddPoint", ["limit"] = 1 })["result"]![0]!.Value<string>("name"));
        Assert.Equal("curve", client.Act(agent, "get_rhinoscript_docs", new JObject { ["topic"] = "AddLine" })["documentation"]![0]!.Value<string>("module"));
        Assert.Equal(5, client.Act(agent, "list_rhinoscript_modules", new JObject()).Value<int>("total_modules"));
        Assert.Equal(3, client.Act(agent, "get_module_functions", new JObject { ["module_name"] = "layer" }).Value<int>("function_count"));

        var resources = client.Result(Native.Request("cad_list_resources", _native.Auth("maintenance")));
        Assert.Equal("rhinoscript://modules", Assert.Single(resources["resources"]!).Value<string>("uri"));
        Assert.Equal(2, resources["resource_templates"]!.Count());
        foreach (var (uri, text) in new[] { ("rhinoscript://modules", "| layer | 3 |"), ("rhinoscript://module/layer", "AddLayer"),
                     ("rhinoscript://function/AddPoint", "**Module:** geometry") })
            Assert.Contains(text, client.Result(Native.Request("cad_read_resource", agent, new JObject { ["uri"] = uri }))["contents"]![0]!.Value<string>("text"));

        var prompts = client.Result(Native.Request("cad_list_prompts", _native.Auth("maintenance")))["prompts"]!;
        Assert.Equal(new[] { "asset_general_strategy", "rhinoscript_workflow" }, prompts.Select(prompt => prompt.Value<string>("name")));
        foreach (var name in new[] { "asset_general_strategy", "rhinoscript_workflow" })
            Assert.NotEmpty(client.Result(Native.Request("cad_get_prompt", agent, new JObject { ["name"] = name }))["messages"]![0]!["content"]!.Value<string>("text"));
    }

    [Fact]
    public void GhCanvasViewNeedsAnOpenCanvasAndRefusesOtherActions()
    {
        using var client = Connect();
        var agent = _native.Activate(client);
        // With the editor closed, a view request reports no active canvas.
        RhinoHost.Ui(Instances.CloseEditor);
        Assert.Equal("No active Grasshopper canvas", client.Act(agent, "gh_canvas", new JObject { ["action"] = "view" }).Value<string>("error"));

        RhinoHost.Ui(() => Instances.ShowEditor());
        var view = client.Act(agent, "gh_canvas", new JObject { ["action"] = "view", ["zoom"] = 9, ["centerX"] = 10, ["centerY"] = 20 });
        // A requested zoom of 9 comes back as 5, while both centre values are kept.
        Assert.Equal((5.0, 10.0, 20.0), (view.Value<double>("zoom"), view.Value<double>("centerX"), view.Value<double>("centerY")));
        Assert.Equal(Instances.ActiveCanvas.Viewport.VisibleRegion.Width, view["visibleRegion"]!.Value<float>("width"));
        // Any action other than view returns an error listing the supported actions.
        Assert.Contains("Supported actions: view", client.Act(agent, "gh_canvas", new JObject { ["action"] = "pan" }).Value<string>("error"));
    }

    [Theory]
    [InlineData("run_command", "descriptor.inputSchema.properties.command.type", "\"number\"", "Catalog schema differs from installed binding: rhinomcp/run_command.")]
    [InlineData("undo", "descriptor.name", "\"cad_set_active\"", "Catalog action uses a reserved native control name: cad_set_active.")]
    [InlineData("gh_canvas", "binding.name", "\"gh canvas\"", Generic)]
    [InlineData(null, "format_version", "2", Generic)]
    public void BrokenCatalogFailsLoadWithThePublicDiagnostic(string action, string path, string value, string diagnostic)
    {
        // Each row replaces one token in a parsed copy of the catalog, loads it with the real
        // providers, and compares the public message. The rows cover a schema type that differs
        // from the binding, a reserved control name, an unusable binding name, and an unsupported
        // format version.
        var catalog = JObject.Parse(CatalogText());
        // A null action means the path is read from the catalog root.
        var entry = action == null ? catalog : catalog["actions"]!.First(item => item["descriptor"]!.Value<string>("name") == action);
        entry.SelectToken(path)!.Replace(JToken.Parse(value));
        var failure = Record.Exception(() => new CadCommandApi(new CadService(CapabilityRegistry.LoadCatalog(catalog, NativeServer.Providers()))));
        // CatalogStartupException wraps the load failure's diagnostic in the fixed sentence shown.
        Assert.Equal($"Function catalog could not load. {diagnostic} Rebuild or reinstall Seltalin.", new CatalogStartupException(failure).Message);
    }

    [Theory]
    [InlineData(new byte[] { 0, 0, 0 }, false)]
    [InlineData(new byte[] { 0, 0, 0, 2, (byte)'{' }, false)]
    [InlineData(new byte[] { 4, 0, 0, 0 }, false)]
    [InlineData(new byte[] { 0, 0, 0, 2, (byte)'{', (byte)'}', 0 }, true)]
    [InlineData(new byte[] { 0, 0, 0, 0 }, null)]
    [InlineData(new byte[] { 4, 0, 0, 1 }, null)]
    [InlineData(new byte[] { 0x80, 0, 0, 2 }, null)]
    public void FrameCodecTakesOnlyWholeFramesWithinTheLimit(byte[] buffered, bool? extracted)
    {
        // Rows: 3 bytes is an incomplete header. A length of 2 with only one payload byte waits
        // for more data. 04 00 00 00 waits, while 04 00 00 01 throws, which places the limit
        // between those two lengths. A zero length throws, and a header with the top bit set
        // throws. A whole frame carrying "{}" plus one extra byte is extracted.
        var pending = buffered.ToList();
        if (extracted == null)
        {
            Assert.Throws<InvalidOperationException>(() => CadFrameCodec.TryExtract(pending, out _));
            return;
        }
        Assert.Equal(extracted.Value, CadFrameCodec.TryExtract(pending, out var payload));
        Assert.Equal(extracted.Value ? "{}" : null, payload);
        // A successful extraction removes the frame and leaves the one trailing byte; a false
        // result leaves the buffer untouched.
        Assert.Equal(extracted.Value ? 1 : buffered.Length, pending.Count);
    }
}
