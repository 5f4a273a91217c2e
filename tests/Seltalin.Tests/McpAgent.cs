/*
 * A test-side MCP client that speaks JSON-RPC over HTTP, plus helpers that start the standalone
 * adapter and call its control endpoints. Adapter reads the JSON context that the panel URL
 * carries after #seltalin=. Connect sends initialize; the first reply's Mcp-Session-Id header is
 * stored and sent with every later call, and DisposeAsync sends a DELETE with it.
 */
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using Seltalin.Cad.Host.Rhino;

namespace Seltalin.Tests;

/// <summary>An MCP client over HTTP; disposing it ends its session (DELETE), so no agent outlives its test.</summary>
internal sealed class McpAgent(string url) : IAsyncDisposable
{
    /// <summary>
    /// A single HttpClient is shared by every agent and control call.
    /// </summary>
    private static readonly HttpClient Http = new();
    private string _session;

    public string Session => _session;

    /// <summary>The running adapter, its panel URL and the page's #seltalin= context (control_url, control_token).</summary>
    public static async Task<(AdapterProcessHost Adapter, string PanelUrl, JObject Context)> Adapter()
    {
        RhinoHost.Start();
        Assert.True(CadTransportServerController.StartStandaloneServer());
        var adapter = CadTransportServerController.Adapter;
        var url = await adapter.PanelUrl("rhino", "http://127.0.0.1:18792");
        Assert.NotNull(url);
        // The context is URL-encoded JSON placed after the "#seltalin=" marker.
        return (adapter, url, JObject.Parse(Uri.UnescapeDataString(url.Split("#seltalin=")[1])));
    }

    public static async Task<HttpStatusCode> Control(JObject context, string path, string token, JObject body = null)
    {
        // Uses GET when there is no body and POST otherwise, with the path appended to
        // control_url.
        using var request = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, context["control_url"] + path);
        if (token != null) request.Headers.Add("X-Seltalin-Control-Token", token);
        if (body != null) request.Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json");
        using var response = await Http.SendAsync(request);
        return response.StatusCode;
    }

    public static async Task<McpAgent> Connect(JObject context, string name)
    {
        var agent = new McpAgent(context["control_url"] + "/mcp");
        await agent.Call("initialize", new JObject { ["clientInfo"] = new JObject { ["name"] = name } });
        return agent;
    }

    /// <summary>The JSON-RPC reply: result, or error.</summary>
    public async Task<JObject> Call(string method, JObject parameters = null)
    {
        // The id is fixed at 1. Each call is its own HTTP request and reads its reply from that
        // request's response.
        var message = new JObject { ["jsonrpc"] = "2.0", ["id"] = 1, ["method"] = method, ["params"] = parameters ?? new JObject() };
        using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(message.ToString(), Encoding.UTF8, "application/json") };
        request.Headers.TransferEncodingChunked = true; // as the .NET MCP SDK sends its messages
        if (_session != null) request.Headers.Add("Mcp-Session-Id", _session);
        using var response = await Http.SendAsync(request);
        // The `??=` keeps the first session id received. Single throws when the header is missing
        // or repeated.
        _session ??= response.Headers.GetValues("Mcp-Session-Id").Single();
        return JObject.Parse(await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// Returns only the JSON-RPC result, so an error reply yields null.
    /// </summary>
    public async Task<JObject> Tool(string name, JObject arguments, bool delta = false) =>
        (JObject)(await Call("tools/call", new JObject { ["name"] = name, ["arguments"] = arguments, ["include_delta"] = delta }))["result"];

    public async ValueTask DisposeAsync()
    {
        using var request = new HttpRequestMessage(HttpMethod.Delete, url);
        request.Headers.Add("Mcp-Session-Id", _session);
        (await Http.SendAsync(request)).Dispose();
    }
}
