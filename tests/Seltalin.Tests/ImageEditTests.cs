/*
 * Runs the image_edit tool end to end and checks the native image-edit window and its protocol
 * helpers. A class fixture starts two Python stub image services as child processes, and the
 * second one requires a bearer token. Each service test opens its own MCP session through the
 * plug-in's adapter, makes it the active session, and calls image_edit with JSON arguments built
 * by Args. The remaining tests check the panel's open, save and close messages, save and export
 * payload parsing, file-name cleaning, and window sizing and placement. Every session opened by
 * Agent is listed in ImageServices.Agents and ended when the fixture is disposed, before the
 * services are killed.
 */
using System.Diagnostics;
using System.Net;
using System.Text;
using Eto.Forms;
using Newtonsoft.Json.Linq;
using Seltalin.Desktop;

namespace Seltalin.Tests;

/// <summary>The stand-in image service on 26960 and, with a bearer token, on 26961.</summary>
public sealed class ImageServices : IDisposable
{
    /// <summary>
    /// Both values are base URLs passed as the endpoint argument; Guarded names the instance that
    /// was started with a token.
    /// </summary>
    public const string Plain = "http://127.0.0.1:26960/", Guarded = "http://127.0.0.1:26961/";
    /// <summary>
    /// xunit builds the fixture once per test class, so both services start before the first test;
    /// Start blocks until each prints its ready line, so no test races the stub's startup.
    /// </summary>
    private readonly Process[] _services = { Start(26960), Start(26961, "--token", "s3cret") };

    /// <summary>The agents the tests opened; their sessions end with the class.</summary>
    internal static readonly List<McpAgent> Agents = new();

    /// <summary>
    /// Runs python3 on the stub script with the port and any extra arguments, then asserts that the
    /// first stdout line begins with "listening on".
    /// </summary>
    private static Process Start(int port, params string[] more)
    {
        // The loop climbs from the test binary's directory until it finds one that holds the stub
        // script. If none exists, GetDirectoryName eventually yields null and Path.Combine throws,
        // which fails the fixture.
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "stubs", "image-service", "server.py"))) root = Path.GetDirectoryName(root);
        // Standard output is redirected so the ready line can be read below. Each argument goes
        // through ArgumentList, so a path containing spaces stays a single argument without any
        // quoting.
        var info = new ProcessStartInfo("python3") { RedirectStandardOutput = true };
        foreach (var argument in new[] { Path.Combine(root, "stubs", "image-service", "server.py"), "--port", port.ToString() }.Concat(more))
            info.ArgumentList.Add(argument);
        var process = Process.Start(info);
        // ReadLine blocks until the stub writes a line. If the process exits first, ReadLine
        // returns null and the assertion fails.
        Assert.StartsWith("listening on", process.StandardOutput.ReadLine());
        return process;
    }

    public void Dispose()
    {
        // Sessions end while the services are still up. The wait is synchronous because
        // IDisposable.Dispose cannot await.
        foreach (var agent in Agents) agent.DisposeAsync().AsTask().GetAwaiter().GetResult();
        foreach (var service in _services)
        {
            // WaitForExit after Kill returns only once each process has actually exited.
            service.Kill();
            service.WaitForExit();
        }
    }
}

public class ImageEditTests : IClassFixture<ImageServices>
{
    /// <summary>
    /// These are small sample images in base64. The service tests compare returned data with them
    /// character for character, and the export tests decode them to check sizes and format
    /// signatures.
    /// </summary>
    private static readonly string Png = "iVBORw0KGgoAAAANSUhEUgAAAAQAAAADCAIAAAA7ljmRAAAAEElEQVR4nGP4z8AARww4OQD1MQv1NXv7ggAAAABJRU5ErkJggg==";
    private static readonly string Jpeg = "/9j/4AAQSkZJRgABAQAAAQABAAD/wAARCAAFAAcDASIAAhEBAxEB/9k=";

    /// <summary>An agent: a new MCP session through the plug-in's adapter, made the active one; ended with the class.</summary>
    private static async Task<Func<JObject, Task<JObject>>> Agent()
    {
        // Adapter starts the Rhino host and the standalone server, then returns the page context
        // holding control_url and control_token.
        var (_, _, context) = await McpAgent.Adapter();
        var agent = await McpAgent.Connect(context, "image-edit-test");
        ImageServices.Agents.Add(agent);
        // Posts the new session id to the control endpoint with the page's control token. Each
        // test activates its own session in the same way.
        await McpAgent.Control(context, "/control/activate", context.Value<string>("control_token"),
            new JObject { ["connection_id"] = agent.Session });
        // The returned delegate calls image_edit and unwraps structuredContent, so tests see the
        // tool's own JSON object with ok, error, image and similar fields.
        return async arguments => (JObject)(await agent.Tool("image_edit", arguments))["structuredContent"];
    }

    private static JObject Args(string operation, string endpoint, string image = null, string more = "{}")
    {
        // Json.NET accepts the single-quoted JSON the tests pass here. The extra JSON is parsed
        // first, so operation, endpoint and image overwrite keys of the same name. A null endpoint
        // or image leaves any key from `more` untouched. For example, Args("seg", Plain, Png,
        // "{'prompt':'x'}") yields operation, endpoint, image.data_base64 and prompt.
        var arguments = JObject.Parse(more);
        arguments["operation"] = operation;
        if (endpoint != null) arguments["endpoint"] = endpoint;
        if (image != null) arguments["image"] = new JObject { ["data_base64"] = image };
        return arguments;
    }

    [Fact]
    public async Task BananaAndUpscaleGiveBackTheServicesImageForPngAndJpeg()
    {
        var call = await Agent();
        // Each row holds an operation, the input image, the expected mime type and extra JSON. The
        // assertions expect the returned data to equal the input and the mime type to follow the
        // input's format.
        foreach (var (operation, image, mime, more) in new[]
        {
            ("banana", Png, "image/png", "{'prompt':'make it blue','options':{'aspectRatio':'square'}}"),
            ("banana", Jpeg, "image/jpeg", "{}"),
            ("upscale", Png, "image/png", "{}"),
            ("upscale", Jpeg, "image/jpeg", "{}"),
        })
        {
            var result = await call(Args(operation, ImageServices.Plain, image, more));
            // Passing the whole result as the assertion message shows the error payload whenever
            // ok is false.
            Assert.True(result.Value<bool>("ok"), result.ToString());
            Assert.Equal(operation, result.Value<string>("operation"));
            Assert.Equal(mime, result["image"].Value<string>("mime_type"));
            Assert.Equal(image, result["image"].Value<string>("data_base64"));
        }
    }

    [Fact]
    public async Task SegWithAPromptGivesMasksAndTheUnionMask()
    {
        // A seg call with a prompt must return exactly one mask at index 0, carrying the stub's
        // score, box and area. Both that mask's image and the top-level union image must equal the
        // input.
        var result = await (await Agent())(Args("seg", ImageServices.Plain, Png, "{'prompt':'the red square'}"));

        Assert.True(result.Value<bool>("ok"), result.ToString());
        var mask = Assert.Single(result["masks"]!);
        Assert.Equal(0, mask.Value<int>("index"));
        Assert.Equal(1.0, mask.Value<double>("score"));
        // Mixing 0.0 with integers makes the expected array a double[], so it compares against
        // Values<double>().
        Assert.Equal(new[] { 0.0, 0, 4, 3 }, mask["box_xyxy"].Values<double>());
        Assert.Equal(12, mask.Value<int>("area_pixels"));
        Assert.Equal(Png, mask["image"].Value<string>("data_base64"));
        Assert.Equal(Png, result["image"].Value<string>("data_base64"));
    }

    [Fact]
    public async Task WithoutAnEndpointEachOperationIsNotConfigured()
    {
        var call = await Agent();
        // With no endpoint key sent, each operation reports not_configured using its own display
        // name. For example, "seg" gives "Segmentation API is not configured."
        foreach (var (operation, message) in new[] { ("banana", "Banana"), ("seg", "Segmentation"), ("upscale", "Upscale") })
        {
            var result = await call(Args(operation, null, Png));
            Assert.Equal("not_configured", result["error"].Value<string>("code"));
            Assert.Equal(message + " API is not configured.", result["error"].Value<string>("message"));
        }
    }

    /// <summary>
    /// Each row changes one thing from a valid request: an unknown operation, an endpoint the tool
    /// refuses, a token containing a space, image data the tool rejects, an unknown option value or
    /// key, any upscale option, or seg without a prompt. The rejected-image row sets the image flag
    /// to false and supplies its own image through `more` instead.
    /// </summary>
    [Theory]
    [InlineData("blur", Plain, true, "{}", "Image Edit operation is invalid.")]
    [InlineData("banana", "http://example.com/", true, "{}", "The Image Edit service endpoint is invalid.")]
    [InlineData("banana", Plain, true, "{'bearer_token':'a b'}", "The Image Edit service credential is invalid.")]
    [InlineData("banana", Plain, false, "{'image':{'data_base64':'aGVsbG8='}}", "Image data is invalid or too large.")]
    [InlineData("banana", Plain, true, "{'options':{'aspectRatio':'wide'}}", "Banana options do not match the v1 API contract.")]
    [InlineData("banana", Plain, true, "{'options':{'seed':1}}", "Banana options do not match the v1 API contract.")]
    [InlineData("upscale", Plain, true, "{'options':{'scale':2}}", "Upscale options are not supported by the v1 API contract.")]
    [InlineData("seg", Plain, true, "{}", "Segmentation needs a text prompt of 256 characters or fewer.")]
    public async Task RequestsOutsideTheContractAreRefused(string operation, string endpoint, bool image, string more, string message)
    {
        // When the flag is true the sample PNG is attached; when false, any image must come from
        // `more`.
        var result = await (await Agent())(Args(operation, endpoint, image ? Png : null, more));

        Assert.False(result.Value<bool>("ok"));
        Assert.Equal("invalid_request", result["error"].Value<string>("code"));
        Assert.Equal(message, result["error"].Value<string>("message"));
    }

    /// <summary>
    /// Attribute arguments must be compile-time constants. This alias lets the InlineData rows
    /// above write Plain for the plain service's URL.
    /// </summary>
    private const string Plain = ImageServices.Plain;

    [Fact]
    public async Task ServiceAnswering401OrAMalformedBodyIsAFailure()
    {
        var call = await Agent();
        // A null token sends no bearer_token at all; "wrong" sends one that the guarded service
        // refuses. Both cases must report HTTP 401.
        foreach (var token in new[] { null, "wrong" })
        {
            var refused = await call(Args("banana", ImageServices.Guarded, Png, token == null ? "{}" : "{'bearer_token':'wrong'}"));
            Assert.Equal("The Image Edit service returned HTTP 401.", refused["error"].Value<string>("message"));
        }
        // With the correct token, the guarded service accepts the request.
        Assert.True((await call(Args("upscale", ImageServices.Guarded, Png, "{'bearer_token':'s3cret'}"))).Value<bool>("ok"));

        // A listener on a third port answers with hand-written bodies; `using` stops it when the
        // test ends.
        using var malformed = new HttpListener { Prefixes = { "http://127.0.0.1:26962/" } };
        malformed.Start();
        // A cut-off body, and masks whose index is a string rather than a number.
        foreach (var (operation, body) in new[] { ("banana", "{\"image\":"), ("seg", "{\"instances\":[{\"index\":\"0\"}]}") })
        {
            // Each loop pass serves exactly one request. The handler drains the request body
            // before replying, then closes the response. It starts before the call so that the
            // listener is already waiting.
            var answer = Task.Run(async () =>
            {
                var context = await malformed.GetContextAsync();
                await context.Request.InputStream.CopyToAsync(Stream.Null);
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
                context.Response.Close();
            });
            var result = await call(Args(operation, "http://127.0.0.1:26962/", Png, "{'prompt':'the red square'}"));
            // Awaiting after the call makes any exception thrown in the handler fail the test.
            await answer;
            // A truncated body and a seg instance whose index is a string are both reported as
            // invalid_response.
            Assert.Equal("invalid_response", result["error"].Value<string>("code"));
        }
    }

    /// <summary>
    /// Both the line write and the Text read lock on the writer. Lines written while the test polls
    /// Text therefore do not interleave with the read.
    /// </summary>
    private sealed class Log : StringWriter
    {
        public override void WriteLine(string value) { lock (this) base.WriteLine(value); }
        public string Text { get { lock (this) return ToString(); } }
    }

    [Fact]
    public async Task PanelMessageOpensTheImageEditWindowWhoseSaveIsRefusedAndCloseClosesIt()
    {
        // A new page, loaded under this test's settings rather than those of the test that last opened the panel.
        await HermesChatTests.OpenRhinoPanel();
        // The panel's WebView is fetched on the UI thread through RhinoHost.Ui.
        var page = RhinoHost.Ui(HermesChatTests.RhinoPanelView);
        // Window searches by title on every call, so it returns null once the form has closed.
        Form Window() => Application.Instance.Windows.OfType<Form>().FirstOrDefault(window => window.Title == "Seltalin Image Edit - Rhino");
        // The expected UI base URL is resolved with the same default and environment variable that
        // the desktop code uses.
        var chat = new Uri(DesktopEndpointResolver.ResolveRuntime("rhino", "http://127.0.0.1:18792", "SELTALIN_RHINO_UI_URL").Url);

        page.DeliverPageMessage("{\"type\":\"image_edit_open\"}");
        // Eventually polls until the window exists; its content is the editor WebView.
        var editor = (WebView)(await RhinoHost.Eventually(Window, window => window != null)).Content;
        Assert.Equal(new Uri(chat, "/image-edit.html").AbsoluteUri, editor.Url.GetLeftPart(UriPartial.Path));
        // The query must be exactly native=1 plus a request id of 32 lowercase hex digits.
        Assert.Matches("^\\?native=1&request=[0-9a-f]{32}$", editor.Url.Query);

        // Console output is process-wide, so the original writer is restored in the finally block
        // even if the wait fails.
        var original = Console.Out;
        var log = new Log();
        Console.SetOut(log);
        try
        {
            // A well-formed save-as message. The test then waits for the log line reporting that
            // the selected image could not be exported.
            editor.DeliverPageMessage("{\"type\":\"image_edit_save_as\",\"version\":1,\"exportId\":\"export-1\"}");
            await RhinoHost.Eventually(() => log.Text, text => text.Contains("Seltalin: Seltalin Image Edit - Rhino: the selected image could not be exported."));
        }
        finally
        {
            Console.SetOut(original);
        }

        editor.DeliverPageMessage("{\"type\":\"image_edit_close\"}");
        // The window must be gone immediately after the close message, with no polling.
        Assert.Null(Window());
    }

    [Theory]
    [InlineData("{\"type\":\"image_edit_save_as\",\"version\":1,\"exportId\":\"a_Z-9\"}", true)]
    [InlineData("{\"type\":\"image_edit_save_as\",\"version\":2,\"exportId\":\"a\"}", false)]
    [InlineData("{\"type\":\"image_edit_save_as\",\"version\":\"1\",\"exportId\":\"a\"}", false)]
    [InlineData("{\"type\":\"image_edit_save_as\",\"version\":1,\"exportId\":\"a.b\"}", false)]
    [InlineData("{\"type\":\"image_edit_save_as\",\"version\":1,\"exportId\":\"\"}", false)]
    [InlineData("{\"type\":\"image_edit_close\",\"version\":1,\"exportId\":\"a\"}", false)]
    public void SaveRequestNeedsVersionOneAndAPlainExportId(string message, bool accepted)
    {
        // Accepted only when the type is save-as, the version is the number 1 (not 2, not the
        // string "1"), and exportId is non-empty and made of letters, digits, underscores and
        // hyphens; a dot is refused.
        Assert.Equal(accepted, NativeImageEditProtocol.TryParseSaveRequest(message, out var request));
        // On accepted rows the parsed id must be a_Z-9. On refused rows request must be null or
        // carry a different id.
        Assert.Equal(accepted, request?.ExportId == "a_Z-9");
        // Only the accepted row contains a_Z-9. Replacing it with 129 characters must turn that
        // row into a refusal, while the other rows stay refused.
        Assert.False(NativeImageEditProtocol.TryParseSaveRequest(message.Replace("a_Z-9", new string('a', 129)), out _));
    }

    /// <summary>
    /// Builds one export item. `length` overrides byteLength and `encoded` overrides the base64 in
    /// the data URL, letting a test make either one disagree with the real bytes.
    /// </summary>
    private static JObject Item(string name, string mime, string extension, byte[] data, int? length = null, string encoded = null) => new()
    {
        ["mime"] = mime, ["extension"] = extension, ["suggestedName"] = name, ["byteLength"] = length ?? data.Length,
        ["dataUrl"] = $"data:{mime};base64,{encoded ?? Convert.ToBase64String(data)}"
    };

    /// <summary>
    /// Wraps the items in a version 1, ok payload with exportId e1, then parses it expecting e1.
    /// </summary>
    private static bool Parse(out NativeImageEditExportPayload payload, params JObject[] items) =>
        NativeImageEditProtocol.TryParseExportPayload(
            new JObject { ["version"] = 1, ["ok"] = true, ["exportId"] = "e1", ["items"] = new JArray(items) }.ToString(), "e1", out payload);

    [Fact]
    public void ExportPayloadNeedsVersionOkItsIdAndWellFormedItems()
    {
        var png = Convert.FromBase64String(Png);
        var jpeg = Convert.FromBase64String(Jpeg);
        // The JPEG item named "b" with extension ".jpeg" comes back as "b.jpg", and its data is
        // the decoded bytes.
        Assert.True(Parse(out var payload, Item("a.png", "image/png", ".png", png), Item("b", "image/jpeg", ".jpeg", jpeg)));
        Assert.Equal(new[] { "a.png", "b.jpg" }, payload.Items.Select(item => item.SuggestedName));
        Assert.Equal(jpeg, payload.Items[1].Data);

        var good = new JObject { ["version"] = 1, ["ok"] = true, ["exportId"] = "e1", ["items"] = new JArray(Item("a.png", "image/png", ".png", png)) };
        // A payload sent as a JSON string literal that itself contains the JSON is also accepted.
        Assert.True(NativeImageEditProtocol.TryParseExportPayload(new JValue(good.ToString()).ToString(Newtonsoft.Json.Formatting.None), "e1", out _));
        Assert.False(NativeImageEditProtocol.TryParseExportPayload(good.ToString(), "e2", out _));
        Assert.False(NativeImageEditProtocol.TryParseExportPayload(null, "e1", out _));
        // Each change alone makes the payload fail: version 2 or "1", ok false, or an empty items
        // array.
        foreach (var (name, value) in new (string, JToken)[] { ("version", 2), ("version", "1"), ("ok", false), ("items", new JArray()) })
        {
            var changed = (JObject)good.DeepClone();
            changed[name] = value;
            Assert.False(NativeImageEditProtocol.TryParseExportPayload(changed.ToString(), "e1", out _), name + " " + value);
        }
        // A single item is accepted above, while 33 items are refused.
        Assert.False(Parse(out _, Enumerable.Repeat(Item("a.png", "image/png", ".png", png), 33).ToArray()));

        Assert.False(Parse(out _, Item("a.png", "image/png", ".png", jpeg)));  // magic bytes
        Assert.False(Parse(out _, Item("a.png", "image/png", ".jpg", png)));  // extension of another format
        // A GIF is refused even with a consistent name, mime and extension.
        Assert.False(Parse(out _, Item("a.gif", "image/gif", ".gif", png)));
        Assert.False(Parse(out _, Item("a.png", "image/png", ".png", png, png.Length + 1)));  // base64 length
        // Base64 with its padding removed is refused.
        Assert.False(Parse(out _, Item("a.png", "image/png", ".png", png, encoded: Png.TrimEnd('='))));
        Assert.False(Parse(out _, Item("a.png", "image/png", ".png", png, encoded: Png[..^3] + "h==")));  // not canonical
        // A declared byteLength of zero is refused.
        Assert.False(Parse(out _, Item("a.png", "image/png", ".png", png, 0)));
    }

    [Fact]
    public void ExportBytesStayWithinTheAggregateLimit()
    {
        const int max = NativeImageEditProtocol.MaxExportBytes;
        // Rows: exactly the limit from zero fits; limit minus one plus one fits; one plus the
        // limit exceeds it; appending zero bytes is refused; a negative current total is refused.
        Assert.True(NativeImageEditProtocol.CanAppendExportBytes(0, max));
        Assert.True(NativeImageEditProtocol.CanAppendExportBytes(max - 1, 1));
        Assert.False(NativeImageEditProtocol.CanAppendExportBytes(1, max));
        Assert.False(NativeImageEditProtocol.CanAppendExportBytes(0, 0));
        Assert.False(NativeImageEditProtocol.CanAppendExportBytes(-1, 1));
    }

    [Theory]
    [InlineData("../../etc/shot.png", "shot.png")]
    [InlineData("C:\\Users\\me\\shot.png", "shot.png")]
    [InlineData("shot", "shot.png")]
    [InlineData("shot.txt", "shot.png")]
    [InlineData(" ... ", "image-edit.png")]
    [InlineData("CON.png", "image-edit-CON.png")]
    [InlineData("nul .png", "image-edit-nul .png")]
    [InlineData("com7.tar.png", "image-edit-com7.tar.png")]
    [InlineData("LPT1", "image-edit-LPT1.png")]
    [InlineData("COM0.png", "COM0.png")]
    [InlineData("CONSOLE.png", "CONSOLE.png")]
    public void SuggestedNamesBecomeSafeFileNames(string suggested, string expected)
    {
        // Rows: path parts are stripped; the extension is forced to .png to match the format; a
        // name of only dots and spaces falls back to image-edit.png. Windows device names, even in
        // other cases, with a trailing space or with extra dots, gain an "image-edit-" prefix.
        // COM0 and CONSOLE are kept as they are.
        Assert.True(Parse(out var payload, Item(suggested, "image/png", ".png", Convert.FromBase64String(Png))));
        Assert.Equal(expected, payload.Items[0].SuggestedName);
    }

    [Fact]
    public void LongSuggestedNamesAreCut()
    {
        // 195 x's plus ".png" comes back cut to 160 x's plus ".png".
        Assert.True(Parse(out var payload, Item(new string('x', 195) + ".png", "image/png", ".png", Convert.FromBase64String(Png))));
        Assert.Equal(new string('x', 160) + ".png", payload.Items[0].SuggestedName);
    }

    [Fact]
    public void WindowFitsAndCentresInTheWorkingArea()
    {
        var fit = NativeImageEditWindowPlacement.FitClientSize(1920, 1040);
        // 1920 by 1040 gives 1100 by 760. The smaller 800 by 500 area gives 736 by 436, which is
        // 64 less on each side. A zero height still yields at least 1 by 1.
        Assert.Equal((1100, 760), (fit.Width, fit.Height));
        fit = NativeImageEditWindowPlacement.FitClientSize(800, 500);
        Assert.Equal((736, 436), (fit.Width, fit.Height));
        fit = NativeImageEditWindowPlacement.FitClientSize(40, 0);
        Assert.Equal((1, 1), (fit.Width, fit.Height));

        var at = NativeImageEditWindowPlacement.CenterAndClamp(100, 50, 1920, 1040, 1100, 760);
        // Worked numbers: x = 100 + (1920 - 1100) / 2 = 510 and y = 50 + (1040 - 760) / 2 = 190.
        Assert.Equal((510, 190), (at.X, at.Y));
        at = NativeImageEditWindowPlacement.CenterAndClamp(-1920, 0, 800, 500, 900, 500);
        // A 900-wide window in an 800-wide area stays at the area's left edge of -1920, and y is 0
        // + (500 - 500) / 2 = 0.
        Assert.Equal((-1920, 0), (at.X, at.Y));
    }
}
