/*
 * Wraps an ICadCapabilityInvoker and forwards action, resource and prompt calls to it unchanged.
 * The one exception is action results, which CallAction and Execute reshape through
 * FormatActionResult into an object with a leading "content" array, an optional
 * "structured_content" object and an "is_error" flag. CatalogIdentity and the registry's own list
 * of declared action names are only reachable when the invoker is a CapabilityRegistry.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Seltalin.Cad.Models.Cad;

namespace Seltalin.Cad.Service.Rhino;

public sealed class CadService
{
    private readonly ICadCapabilityInvoker _registry;

    public CadService(ICadCapabilityInvoker registry)
    {
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
    }

    public IReadOnlyList<CadCapabilityDescriptor> ListActions()
    {
        return _registry.ListActions();
    }

    /// <summary>
    /// Null whenever the invoker is some other ICadCapabilityInvoker, not just when the catalog has
    /// no identity.
    /// </summary>
    public JObject? CatalogIdentity => (_registry as CapabilityRegistry)?.CatalogIdentity;

    internal IEnumerable<string> DeclaredActionNames
    {
        get
        {
            // Other invokers can only report the names of the actions they list.
            return _registry is CapabilityRegistry registry
                ? registry.DeclaredActionNames
                : _registry.ListActions().Select(action => action.Name);
        }
    }

    public bool ContainsAction(string name)
    {
        return _registry.ContainsAction(name);
    }

    public bool RequiresRhinoUiThread(string name)
    {
        return _registry.RequiresRhinoUiThread(name);
    }

    public JObject CallAction(
        string name,
        JObject? arguments,
        bool includeDelta = false,
        bool includeHealth = false)
    {
        // Invoking and formatting are separate steps, so callers that need the backend's unshaped
        // value use InvokeRaw instead.
        return FormatActionResult(InvokeRaw(name, arguments, includeDelta, includeHealth));
    }

    public CadActionResult Execute(CadActionRequest request)
    {
        if (request is null) throw new ArgumentNullException(nameof(request));
        return new CadActionResult(
            CallAction(request.Name, request.Arguments, request.IncludeDelta, request.IncludeHealth));
    }

    public JToken InvokeRaw(
        string name,
        JObject? arguments,
        bool includeDelta = false,
        bool includeHealth = false)
    {
        return _registry.Invoke(name, arguments, includeDelta, includeHealth);
    }

    public IReadOnlyList<JObject> ListResources()
    {
        return _registry.ListResources();
    }

    public JObject? ReadResource(string? uri)
    {
        return _registry.ReadResource(uri);
    }

    public IReadOnlyList<JObject> ListPrompts()
    {
        return _registry.ListPrompts();
    }

    public JObject? GetPrompt(
        string? name,
        IReadOnlyDictionary<string, string> arguments)
    {
        return _registry.GetPrompt(name, arguments);
    }

    /// <summary>
    /// Example: the raw string "{\"success\":false}" is first parsed into an object. The result has
    /// text content "{"success":false}", a cloned structured_content and is_error set to true.
    /// </summary>
    internal static JObject FormatActionResult(JToken? raw)
    {
        raw = NormalizeJsonString(raw);
        // A result that already carries a content array is returned as a copy with nothing added,
        // including no is_error flag.
        if (raw is JObject alreadyFormatted && alreadyFormatted["content"] is JArray)
            return (JObject)alreadyFormatted.DeepClone();

        // An MCP tool result is never "success with no payload".  Give the
        // model one textual projection first, then retain the backend's real
        // JSON value unescaped as structured content for machine consumers.
        var output = new JObject();
        var content = new JArray();
        // An object with a non-empty image_data yields only an image block, with mime_type
        // defaulting to image/png. Its structured content drops image_data so the base64 payload
        // is not duplicated.
        if (raw is JObject rawObject &&
            rawObject.Value<string>("image_data") is { Length: > 0 } imageData)
        {
            content.Add(new JObject
            {
                ["type"] = "image",
                ["data_base64"] = imageData,
                ["mime_type"] = rawObject.Value<string>("mime_type") ?? "image/png",
            });
            var structured = (JObject)rawObject.DeepClone();
            structured.Remove("image_data");
            output["structured_content"] = structured;
        }
        else
        {
            // Strings are used as they are, other tokens become compact JSON, and a null result
            // becomes empty text.
            var text = raw switch
            {
                JValue { Type: JTokenType.String } value => value.Value<string>() ?? string.Empty,
                JToken token => token.ToString(Formatting.None),
                null => string.Empty,
            };
            content.Add(new JObject
            {
                ["type"] = "text",
                ["text"] = text,
            });
            // Structured content must be an object, so arrays are wrapped under "result"; other
            // scalars get no structured_content.
            if (raw is JObject structured) output["structured_content"] = structured.DeepClone();
            else if (raw is JArray array)
                output["structured_content"] = new JObject { ["result"] = array.DeepClone() };
        }

        // AddFirst keeps "content" ahead of "structured_content", which may already be in the
        // object.
        output.AddFirst(new JProperty("content", content));
        if (IsError(raw)) output["is_error"] = true;
        return output;
    }

    /// <summary>
    /// Only non-blank string tokens are parsed. For example "[1,2]" becomes an array and "42" a
    /// number, while text that is not valid JSON stays a string.
    /// </summary>
    private static JToken? NormalizeJsonString(JToken? raw)
    {
        if (raw is not JValue { Type: JTokenType.String } scalar)
            return raw;
        var text = scalar.Value<string>();
        if (string.IsNullOrWhiteSpace(text))
            return raw;
        try { return JToken.Parse(text); }
        catch (JsonReaderException) { return raw; } // Keep ordinary command text verbatim.
    }

    /// <summary>
    /// A flag only counts when it is a real boolean, so "success":"false" as text is ignored. An
    /// "error" property holding JSON null does not mark a failure.
    /// </summary>
    private static bool IsError(JToken? raw)
    {
        if (raw is not JObject value) return false;
        if (value["success"] is JValue { Type: JTokenType.Boolean } &&
            !value.Value<bool>("success")) return true;
        if (value["ok"] is JValue { Type: JTokenType.Boolean } && !value.Value<bool>("ok")) return true;
        return value["error"] is not null and not JValue { Type: JTokenType.Null };
    }
}
