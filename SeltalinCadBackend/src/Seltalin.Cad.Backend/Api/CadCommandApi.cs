/*
 * Routes native CAD commands to a CadService. A fixed set of control commands for actions,
 * resources, prompts and health is handled here, and any other name that the service reports as a
 * catalog action is invoked directly with flattened arguments. RequiresRhinoUiThread is a separate
 * query that a transport can make before Execute to choose the thread for a command, and both
 * methods switch on the same names. Null parameters are treated as an empty object. The
 * constructor rejects a catalog that declares a reserved control name, so no catalog action can
 * take one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Seltalin.Cad.Api.Commands;
using Seltalin.Cad.Service.Rhino;

namespace Seltalin.Cad.Api;

/// Native CAD command surface shared by both transports.
///
/// Public catalog names are intentionally preserved. Only control-plane commands
/// use the reserved names that cannot be declared by a CAD catalog action.
public sealed class CadCommandApi {
    /// <summary>
    /// Ordinal comparison makes the reserved names case-sensitive, so "CAD_HEALTH" is not reserved
    /// and would be looked up as a catalog action instead.
    /// </summary>
    private static readonly HashSet<string> ControlCommands = new(StringComparer.Ordinal) {
        "cad_list_actions", "cad_call_action", "cad_list_resources", "cad_read_resource",
        "cad_list_prompts", "cad_get_prompt", "cad_health", "cad_set_active"
    };

    private readonly CadService _cad;

    public CadCommandApi(CadService cad) {
        _cad = cad ?? throw new ArgumentNullException(nameof(cad));
        // Every declared action name is checked at construction, and the first reserved one aborts
        // creation. A bad catalog therefore fails immediately instead of having an action hidden
        // behind a control-command arm.
        var reserved = _cad.DeclaredActionNames.FirstOrDefault(IsControlCommand);
        if (reserved is not null) {
            throw new InvalidOperationException($"Catalog action uses a reserved native control name: {reserved}");
        }
    }


    /// Returns true when executing this command can create or mutate a
    /// Grasshopper/Rhino Geometry object. Pure CAD knowledge and transport
    /// control commands must stay on the caller thread.
    public bool RequiresRhinoUiThread(string command, JObject parameters) {
        parameters ??= new JObject();
        // Listing, prompt and health commands return false, while cad_read_resource returns true.
        // For cad_call_action the decision is delegated to the named action, so a missing or blank
        // "action" already throws ArgumentException here. Unknown names default to true.
        return command switch {
            "cad_list_actions" => false,
            "cad_list_resources" => false,
            "cad_list_prompts" => false,
            "cad_get_prompt" => false,
            "cad_health" => false,
            "cad_read_resource" => true,
            "cad_call_action" => _cad.RequiresRhinoUiThread(RequiredString(parameters, "action")),
            _ when _cad.ContainsAction(command) => _cad.RequiresRhinoUiThread(command),
            _ => true
        };
    }

    public JObject Execute(string command, JObject parameters, bool includeDelta = false, bool includeHealth = false) {
        parameters ??= new JObject();
        // cad_call_action goes through CadAction.Execute with the parameters unchanged, while a
        // bare catalog name goes through LegacyCallAction. A name that is neither throws
        // ArgumentException. The health reply is constant and does not query the service.
        return command switch {
            "cad_list_actions" => new JObject {
                ["actions"] = JArray.FromObject(_cad.ListActions()),
                ["catalog"] = _cad.CatalogIdentity
            },
            "cad_call_action" => CadAction.Execute(_cad, parameters, includeDelta, includeHealth),
            "cad_list_resources" => ListResources(),
            "cad_read_resource" => ReadResource(parameters),
            "cad_list_prompts" => new JObject {
                ["prompts"] = new JArray(_cad.ListPrompts())
            },
            "cad_get_prompt" => GetPrompt(parameters),
            "cad_health" => new JObject {
                ["service"] = "seltalin-cad",
                ["protocol_version"] = 1,
                ["status"] = "ready"
            },
            _ when _cad.ContainsAction(command) => LegacyCallAction(command, parameters, includeDelta, includeHealth),
            _ => throw new ArgumentException($"Unknown native CAD command: {command}")
        };
    }

    /// Existing Rhino UI calls catalog actions directly with every parameter at
    /// the top level. Flatten a caller-supplied `parameters` object as a
    /// compatibility bridge, while retaining CadService's original invocation
    /// and delta behavior. No transport-specific branch is added.
    private JObject LegacyCallAction(string action, JObject parameters, bool includeDelta, bool includeHealth) {
        // Object results are deep-cloned, so the returned tree is detached from what the service
        // handed back. Any other result is wrapped as {"content": ...}, and a null result becomes
        // JSON null.
        var result = _cad.InvokeRaw(action, FlattenLegacyArguments(parameters), includeDelta, includeHealth);
        return result is JObject objectResult
            ? (JObject)objectResult.DeepClone()
            : new JObject { ["content"] = result?.DeepClone() ?? JValue.CreateNull() };
    }

    /// <summary>
    /// Null, empty or whitespace names are never control commands.
    /// </summary>
    public static bool IsControlCommand(string command) =>
        !string.IsNullOrWhiteSpace(command) && ControlCommands.Contains(command);

    private JObject ListResources() {
        var resources = new JArray();
        var resourceTemplates = new JArray();
        foreach (var resource in _cad.ListResources()) {
            var uri = resource.Value<string>("uri") ?? string.Empty;
            if (uri.Contains('{') && uri.Contains('}')) {
                // The clone keeps the service's object unchanged when the key is renamed. Plain
                // resources are added without copying.
                var template = (JObject)resource.DeepClone();
                template["uri_template"] = uri;
                template.Remove("uri");
                resourceTemplates.Add(template);
            } else resources.Add(resource);
        }
        var result = new JObject { ["resources"] = resources };
        // Omit the key when empty to match MCP's optional templates response.
        if (resourceTemplates.Count > 0) result["resource_templates"] = resourceTemplates;
        return result;
    }

    private JObject ReadResource(JObject parameters) {
        var uri = RequiredString(parameters, "uri");
        var resource = _cad.ReadResource(uri);
        return new JObject {
            ["contents"] = new JArray(resource)
        };
    }

    private JObject GetPrompt(JObject parameters) {
        var name = RequiredString(parameters, "name");
        var promptArguments = new Dictionary<string, string>(StringComparer.Ordinal);
        // Only a missing "arguments" key skips validation. Any present value that is not an
        // object, including an explicit JSON null, throws.
        if (parameters["arguments"] is JObject arguments) {
            foreach (var argument in arguments.Properties()) {
                // Each value must be a string or JSON null, and null is passed on as an empty
                // string, so {"topic": null} yields topic = "".
                if (argument.Value.Type is not JTokenType.String and not JTokenType.Null) {
                    throw new ArgumentException("Prompt argument values must be strings.");
                }
                promptArguments[argument.Name] = argument.Value.Value<string>() ?? string.Empty;
            }
        } else if (parameters["arguments"] is not null) {
            throw new ArgumentException("Prompt arguments must be an object.");
        }

        return _cad.GetPrompt(name, promptArguments);
    }

    /// <summary>
    /// Nested arguments are cloned, and every other top-level property is copied over them, so
    /// top-level keys win. For example, {"parameters":{"x":1,"y":2},"x":5} becomes {"x":5,"y":2}.
    /// If "parameters" is absent or not an object, the input is returned as is, and null becomes an
    /// empty object.
    /// </summary>
    private static JObject FlattenLegacyArguments(JObject parameters) {
        if (parameters?["parameters"] is not JObject nestedArguments) return parameters ?? new JObject();
        var result = (JObject)nestedArguments.DeepClone();
        foreach (var property in parameters.Properties().Where(property => property.Name != "parameters")) {
            result[property.Name] = property.Value.DeepClone();
        }
        return result;
    }

    /// <summary>
    /// The returned value is trimmed, and a missing, empty or whitespace-only value throws
    /// "&lt;name&gt; is required."
    /// </summary>
    private static string RequiredString(JObject value, string name) {
        var text = value.Value<string>(name)?.Trim();
        if (string.IsNullOrWhiteSpace(text)) throw new ArgumentException($"{name} is required.");
        return text;
    }
}
