/*
 * Immutable request, result and capability-description types for CAD actions. Each constructor
 * deep-clones the JSON objects it receives, so later edits to the caller's JObject never reach the
 * stored value. Descriptors and their annotations serialize with Newtonsoft.Json under snake_case
 * names, and optional members that are null are left out of the output.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Seltalin.Cad.Models.Cad;

/// <summary>Models one named CAD action request with its arguments.</summary>
public sealed class CadActionRequest {
    /// <summary>
    /// Throws ArgumentException for a null, empty or whitespace-only name before any property is
    /// set. A null arguments object becomes a fresh empty JObject, so Arguments is never null.
    /// </summary>
    public CadActionRequest(string name, JObject arguments, bool includeDelta = false, bool includeHealth = false) {
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("CAD action name is required.", nameof(name));
        Name = name;
        Arguments = arguments == null ? new JObject() : (JObject)arguments.DeepClone();
        IncludeDelta = includeDelta;
        IncludeHealth = includeHealth;
    }

    public string Name { get; }
    public JObject Arguments { get; }
    public bool IncludeDelta { get; }
    public bool IncludeHealth { get; }
}

public sealed class CadActionResult {
    public CadActionResult(JObject envelope) {
        // A null envelope makes the null-conditional yield null, so the ?? throws
        // ArgumentNullException. Otherwise the stored envelope is a deep copy.
        Envelope = (JObject?)envelope?.DeepClone() ?? throw new ArgumentNullException(nameof(envelope));
    }

    public JObject Envelope { get; }
}

public sealed class CadCapabilityDescriptor {
    public CadCapabilityDescriptor(
        string name,
        string description,
        JObject inputSchema,
        CadCapabilityAnnotations? annotations = null,
        IReadOnlyList<string>? categoryPath = null,
        string? effect = null,
        JObject? readOnlyWhen = null) {
        Name = name;
        Description = description ?? string.Empty;
        // With no schema given, this falls back to {"type":"object","properties":{}}, so
        // input_schema is never null when serialized.
        InputSchema = inputSchema == null ? new JObject { ["type"] = "object", ["properties"] = new JObject() } : (JObject)inputSchema.DeepClone();
        Annotations = annotations;
        // ToArray copies the list, so later changes to the caller's list are not seen here.
        CategoryPath = categoryPath?.ToArray();
        Effect = effect;
        ReadOnlyWhen = (JObject?)readOnlyWhen?.DeepClone();
    }

    [JsonProperty("name")] public string Name { get; }
    [JsonProperty("description")] public string Description { get; }
    [JsonProperty("input_schema")] public JObject InputSchema { get; }
    [JsonProperty("annotations", NullValueHandling = NullValueHandling.Ignore)] public CadCapabilityAnnotations? Annotations { get; }
    [JsonProperty("category_path", NullValueHandling = NullValueHandling.Ignore)] public IReadOnlyList<string>? CategoryPath { get; }
    [JsonProperty("effect", NullValueHandling = NullValueHandling.Ignore)] public string? Effect { get; }
    [JsonProperty("read_only_when", NullValueHandling = NullValueHandling.Ignore)] public JObject? ReadOnlyWhen { get; }
}

public sealed class CadCapabilityAnnotations {
    /// <summary>
    /// Each hint has three states: null means not stated and is dropped from JSON, while false is
    /// written out.
    /// </summary>
    public CadCapabilityAnnotations(bool? readOnly = null, bool? destructive = null, bool? idempotent = null, bool? openWorld = null) {
        ReadOnly = readOnly;
        Destructive = destructive;
        Idempotent = idempotent;
        OpenWorld = openWorld;
    }

    [JsonProperty("read_only", NullValueHandling = NullValueHandling.Ignore)] public bool? ReadOnly { get; }
    [JsonProperty("destructive", NullValueHandling = NullValueHandling.Ignore)] public bool? Destructive { get; }
    [JsonProperty("idempotent", NullValueHandling = NullValueHandling.Ignore)] public bool? Idempotent { get; }
    [JsonProperty("open_world", NullValueHandling = NullValueHandling.Ignore)] public bool? OpenWorld { get; }
}
