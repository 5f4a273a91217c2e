/*
 * Exposes the tool methods of one assembly as CAD capabilities and forwards resource and prompt
 * queries to the Cordyceps registries. At construction, Discover scans the assembly once for
 * attributed tool types and methods. It names each capability by snake-casing the method name and
 * builds a JSON input schema from its parameters, and this table is fixed for the object's
 * lifetime. Each invocation creates a fresh provider instance with the shared GrasshopperContext
 * and binds JSON arguments to parameters by name. Resource and prompt calls read process-wide
 * registry singletons and reshape their output into snake_case JObjects, while canvas view
 * requests are answered directly from the active Grasshopper canvas.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Cordyceps;
using Cordyceps.Core;
using Cordyceps.Prompts;
using Cordyceps.Resources;
using Grasshopper;
using Newtonsoft.Json.Linq;
using Seltalin.Cad.Models.Cad;

namespace Seltalin.Cad.Service.Rhino;

/// Runtime discovery and direct invocation adapter for Cordyceps MCP tools.
///
/// Security boundary:
/// - only assembly-local types decorated with [McpServerToolType]
/// - only public instance methods decorated with [McpServerTool]
/// - no reflective type-name resolution, privileged constructors, or shelling
public sealed class CordycepsCapabilities : ICadCapabilitySource, ICadKnowledgeSource {
    /// <summary>
    /// The same context object is handed to every provider instance that Invoke creates, so all
    /// calls share it.
    /// </summary>
    private readonly GrasshopperContext _context;
    private readonly IReadOnlyDictionary<string, Entry> _entries;

    /// <summary>
    /// Scans the assembly that contains this class, using a new context. The internal overload lets
    /// a different context and assembly be supplied.
    /// </summary>
    public CordycepsCapabilities() : this(new GrasshopperContext(), typeof(CordycepsCapabilities).Assembly) {}

    internal CordycepsCapabilities(GrasshopperContext context, Assembly assembly) {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _entries = Discover(assembly ?? throw new ArgumentNullException(nameof(assembly)));
    }

    /// <summary>
    /// Each entry becomes one capability. Its handler ignores its second and third arguments and
    /// passes only the JSON arguments to Invoke.
    /// </summary>
    public IEnumerable<CadCapability> DiscoverCapabilities() => _entries.Values.Select(entry => new CadCapability(
        entry.Descriptor,
        true,
        (arguments, _, _) => Invoke(entry, arguments)
    ));

    /// <summary>
    /// Each registry entry is serialized and reshaped. The MIME type comes from "mimeType", then
    /// "mime_type", and otherwise defaults to "text/plain". A missing uri, name or description
    /// becomes an empty string.
    /// </summary>
    public IEnumerable<JObject> ListResources() => ResourceRegistry.Instance.ListResources()
        .Select(JObject.FromObject)
        .Select(resource => new JObject {
            ["uri"] = resource.Value<string>("uri") ?? string.Empty,
            ["name"] = resource.Value<string>("name") ?? string.Empty,
            ["description"] = resource.Value<string>("description") ?? string.Empty,
            ["mime_type"] = resource.Value<string>("mimeType") ?? resource.Value<string>("mime_type") ?? "text/plain"
        });

    /// <summary>
    /// Existence is tested by performing a full read and checking it for null, so this check costs
    /// as much as a read.
    /// </summary>
    public bool CanReadResource(string uri) => !string.IsNullOrWhiteSpace(uri)
                                               && ResourceRegistry.Instance.ReadResource(uri) is not null;

    public JObject ReadResource(string uri) {
        // An unknown URI yields null rather than an exception.
        var resource = ResourceRegistry.Instance.ReadResource(uri);
        return resource is null ? null : new JObject {
            ["uri"] = resource.Uri,
            ["mime_type"] = resource.MimeType,
            ["text"] = resource.Text
        };
    }

    public IEnumerable<JObject> ListPrompts() => PromptRegistry.Instance.ListPrompts().Select(JObject.FromObject);

    /// <summary>
    /// A prompt counts as available if it renders with no arguments.
    /// </summary>
    public bool CanGetPrompt(string name) => !string.IsNullOrWhiteSpace(name)
                                             && PromptRegistry.Instance.GetPrompt(name, new Dictionary<string, string>()) is not null;

    public JObject GetPrompt(string name, IReadOnlyDictionary<string, string> arguments) {
        // The arguments are copied into a fresh dictionary for the registry, and null arguments
        // become an empty one.
        var prompt = PromptRegistry.Instance.GetPrompt(name, arguments?.ToDictionary(
            pair => pair.Key,
            pair => pair.Value
        ) ?? new Dictionary<string, string>());
        // The prompt's content becomes a single user message of type text. A null description or
        // content becomes an empty string, and an unknown prompt returns null.
        return prompt is null ? null : new JObject {
            ["description"] = prompt.Description ?? string.Empty,
            ["messages"] = new JArray {
                new JObject {
                    ["role"] = "user",
                    ["content"] = new JObject {
                        ["type"] = "text",
                        ["text"] = prompt.Content ?? string.Empty
                    }
                }
            }
        };
    }

    /// <summary>
    /// Only gh_canvas with action "view", in any letter case, bypasses the provider. Null arguments
    /// cannot match, because the action lookup then yields null.
    /// </summary>
    private JToken Invoke(Entry entry, JObject arguments) {
        // Canvas view requests are answered directly from the active canvas
        // instead of going through the provider tool.
        if (entry.Descriptor.Name == "gh_canvas" && string.Equals(
            arguments?.Value<string>("action"),
            "view",
            StringComparison.OrdinalIgnoreCase
        )) return CanvasView(arguments);

        // A new provider instance is created per call through a constructor that takes the
        // GrasshopperContext, so no instance state carries over between calls.
        var instance = Activator.CreateInstance(entry.Type, _context)
            ?? throw new InvalidOperationException($"Could not create {entry.Type.Name}.");

        var parameters = entry.Method.GetParameters();
        var invokeArguments = new object[parameters.Length];
        arguments ??= new JObject();

        // Binding matches parameter names ignoring case, so {"Zoom": 2} fills a parameter named
        // zoom. Tokens are converted to the parameter type, and an absent optional parameter takes
        // its declared default. An absent required parameter throws before the method runs, and
        // keys matching no parameter are not used.
        for (var index = 0; index < parameters.Length; index += 1) {
            var parameter = parameters[index];
            if (arguments.TryGetValue(parameter.Name, StringComparison.OrdinalIgnoreCase, out var token)) {
                invokeArguments[index] = token.ToObject(parameter.ParameterType);
            } else if (parameter.HasDefaultValue) {
                invokeArguments[index] = parameter.DefaultValue;
            } else {
                throw new ArgumentException($"Missing required parameter: {parameter.Name}");
            }
        }

        try {
            var result = entry.Method.Invoke(instance, invokeArguments);
            // A null return maps to JSON null, and any other value is serialized with
            // JToken.FromObject.
            return result is null ? JValue.CreateNull() : JToken.FromObject(result);
        } catch (TargetInvocationException exception) when (exception.InnerException is not null) {
            throw exception.InnerException;
        }
    }

    /// <summary>
    /// Reads and optionally adjusts the active canvas viewport. With no active canvas it returns
    /// success false and an error message instead of throwing.
    /// </summary>
    private static JToken CanvasView(JObject arguments) {
        var canvas = Instances.ActiveCanvas;
        if (canvas is null) {
            return new JObject { ["success"] = false, ["error"] = "No active Grasshopper canvas" };
        }

        var zoom = arguments.Value<double?>("zoom");
        var centerX = arguments.Value<double?>("centerX");
        var centerY = arguments.Value<double?>("centerY");
        var midpoint = canvas.Viewport.MidPoint;
        bool changed = false;

        // Zoom is clamped to [0.1, 5.0], so a request of 12 sets 5.0 and a request of 0.01 sets
        // 0.1.
        if (zoom.HasValue) {
            canvas.Viewport.Zoom = (float)Math.Clamp(zoom.Value, 0.1, 5.0);
            changed = true;
        }
        if (centerX.HasValue) {
            midpoint.X = (float)centerX.Value;
            changed = true;
        }
        if (centerY.HasValue) {
            midpoint.Y = (float)centerY.Value;
            changed = true;
        }
        // Center edits go to the local midpoint and are written back together, followed by one
        // refresh. This happens only when at least one of zoom, centerX or centerY was supplied.
        if (changed) {
            canvas.Viewport.MidPoint = midpoint;
            canvas.Refresh();
        }

        // Return the viewport actually established by Grasshopper after clamping,
        // rather than a blind response describing the requested value.
        var appliedMidpoint = canvas.Viewport.MidPoint;
        var visible = canvas.Viewport.VisibleRegion;
        return new JObject {
            ["success"] = true,
            ["centerX"] = appliedMidpoint.X,
            ["centerY"] = appliedMidpoint.Y,
            ["zoom"] = canvas.Viewport.Zoom,
            ["visibleRegion"] = new JObject {
                ["x"] = visible.X,
                ["y"] = visible.Y,
                ["width"] = visible.Width,
                ["height"] = visible.Height
            }
        };
    }

    /// <summary>
    /// Builds the table from capability name to provider type, method and descriptor. The keys are
    /// compared ordinally.
    /// </summary>
    private static IReadOnlyDictionary<string, Entry> Discover(Assembly assembly) {
        var result = new Dictionary<string, Entry>(StringComparer.Ordinal);
        Type[] types;
        try {
            // If some types fail to load, the types that did load are still scanned, and the null
            // slots in the exception's array are dropped.
            types = assembly.GetTypes();
        } catch (ReflectionTypeLoadException exception) {
            types = exception.Types.OfType<Type>().ToArray();
        }

        var providerTypes = types.Where(
            type => type.GetCustomAttribute<McpServerToolTypeAttribute>() is not null
        );

        foreach (var type in providerTypes) {
            // Public instance methods, including inherited ones, qualify only when marked
            // [McpServerTool]. Any second method that maps to the same snake_case name aborts
            // discovery, and overloads of one method name do this too.
            foreach (var method in type.GetMethods(BindingFlags.Instance | BindingFlags.Public)) {
                if (method.GetCustomAttribute<McpServerToolAttribute>() is null) continue;
                var name = ToSnakeCase(method.Name);
                if (result.ContainsKey(name)) throw new InvalidOperationException($"Duplicate Cordyceps capability: {name}");

                var properties = new JObject();
                var required = new JArray();
                foreach (var parameter in method.GetParameters()) {
                    var schema = new JObject { ["type"] = JsonTypeConverter.GetJsonType(parameter.ParameterType) };
                    var description = parameter.GetCustomAttribute<System.ComponentModel.DescriptionAttribute>()?.Description;
                    if (!string.IsNullOrWhiteSpace(description)) schema["description"] = description;
                    // A parameter without a default is required. A defaulted parameter is optional
                    // and advertises its default only if the value has a JSON form: double x = 1.5
                    // gives "default": 1.5, while a NaN default gives none.
                    if (!parameter.HasDefaultValue) required.Add(parameter.Name);
                    else if (TryJsonDefault(parameter.DefaultValue, out var defaultValue)) {
                        schema["default"] = defaultValue;
                    }
                    properties[parameter.Name] = schema;
                }

                var inputSchema = new JObject {
                    ["type"] = "object",
                    ["properties"] = properties,
                    ["additionalProperties"] = false
                };
                // additionalProperties is false, and "required" is left out entirely when every
                // parameter has a default.
                if (required.Count > 0) inputSchema["required"] = required;

                var descriptor = new CadCapabilityDescriptor(
                    name,
                    method.GetCustomAttribute<System.ComponentModel.DescriptionAttribute>()?.Description ?? string.Empty,
                    inputSchema,
                    new CadCapabilityAnnotations(null, null, null, false)
                );
                result.Add(name, new Entry(type, method, descriptor));
            }
        }
        return result;
    }


    /// <summary>
    /// Null and non-finite floating-point defaults have no JSON number form and are rejected. Any
    /// other value is accepted only if it serializes to something other than null or undefined.
    /// </summary>
    private static bool TryJsonDefault(object value, out JToken token) {
        token = null;
        if (value is null) return false;
        if (value is double doubleValue && (double.IsNaN(doubleValue) || double.IsInfinity(doubleValue))) return false;
        if (value is float floatValue && (float.IsNaN(floatValue) || float.IsInfinity(floatValue))) return false;
        token = JToken.FromObject(value);
        return token.Type != JTokenType.Null && token.Type != JTokenType.Undefined;
    }

    /// <summary>
    /// Every uppercase letter after the first character gets a leading underscore, and all letters
    /// are lowercased. So "GhCanvas" becomes "gh_canvas", the name Invoke checks for, and "GetXML"
    /// becomes "get_x_m_l".
    /// </summary>
    private static string ToSnakeCase(string value) => string.Concat(value.Select(
        (character, index) => index > 0 && char.IsUpper(character)
            ? $"_{char.ToLowerInvariant(character)}"
            : char.ToLowerInvariant(character).ToString()
    ));

    /// <summary>
    /// Pairs the provider type to instantiate and the method to invoke with the descriptor
    /// advertised for them.
    /// </summary>
    private sealed record Entry(Type Type, MethodInfo Method, CadCapabilityDescriptor Descriptor);
}
