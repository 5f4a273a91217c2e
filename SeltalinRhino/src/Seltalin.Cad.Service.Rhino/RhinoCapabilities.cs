/*
 * Publishes the plugin's dispatch table as CAD capabilities. Each non-private command gets an
 * input schema read from embedded JSON contracts (with $ref expanded), annotations, and a delegate
 * into Invoke. Invoke checks environment flags for the scripting commands and checks dry_run
 * support. It then sends undo/redo to RhinoDocumentHistory and wraps applied writes in one Rhino
 * undo record, optionally adding object-id delta and health data. Documentation capabilities,
 * resources and prompts are passed on to RhinoScriptDocumentation. RhinoDocumentHistory runs _Undo
 * or _Redo one step at a time and counts the steps that finish through the UndoRedo event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Seltalin.Cad.Models.Cad;
using RhinoMCPPlugin.Functions;

namespace Seltalin.Cad.Service.Rhino;

/// <summary>
/// Exposes the Rhino plugin's existing command dispatch table as CAD service actions.
/// </summary>
public sealed class RhinoMcpCapabilities : ICadCapabilitySource, ICadKnowledgeSource, ICadCapabilityAvailability
{
    /// <summary>
    /// Recursion limit for ResolveReferences. Depth rises by one for each nested property, array
    /// item and followed reference, so it bounds deep nesting as well as long reference chains.
    /// </summary>
    private const int MaxSchemaReferenceDepth = 64;

    /// <summary>
    /// Names left out of discovery; the comparison is ordinal, so matching is case-sensitive.
    /// </summary>
    private static readonly HashSet<string> PrivateCommands = new(StringComparer.Ordinal)
    {
        "image_edit",
        "cad_list_actions",
        "cad_call_action",
        "cad_list_resources",
        "cad_read_resource",
        "cad_list_prompts",
        "cad_get_prompt"
    };

    private readonly RhinoMCPFunctions _functions;
    private readonly Assembly _assembly;
    private readonly RhinoScriptDocumentation _documentation;

    public RhinoMcpCapabilities()
        : this(new RhinoMCPFunctions(), typeof(RhinoMcpCapabilities).Assembly)
    {
    }

    /// <summary>
    /// The assembly passed here is the one whose manifest resources supply the command contracts,
    /// and the documentation source reads from that same assembly.
    /// </summary>
    internal RhinoMcpCapabilities(RhinoMCPFunctions functions, Assembly assembly)
    {
        _functions = functions ?? throw new ArgumentNullException(nameof(functions));
        _assembly = assembly ?? throw new ArgumentNullException(nameof(assembly));
        _documentation = new RhinoScriptDocumentation(_assembly);
    }

    /// <summary>
    /// Lazy iterator: the dispatch table and the schemas are read only while the sequence is
    /// enumerated, and every enumeration rebuilds them. Dispatch entries come first in ordinal name
    /// order, followed by the documentation capabilities.
    /// </summary>
    public IEnumerable<CadCapability> DiscoverCapabilities()
    {
        foreach (var pair in _functions.GetDispatchTable()
            .Where(pair => !PrivateCommands.Contains(pair.Key))
            .OrderBy(pair => pair.Key, StringComparer.Ordinal))
        {
            var name = pair.Key;
            var entry = pair.Value;
            var schema = LoadInputSchema(name, out var description);
            var descriptor = new CadCapabilityDescriptor(
                name,
                description,
                schema,
                Annotations(name, entry),
                null,
                null,
                null);

            // The delegate defers to Invoke, so the enabled-flag and dry_run checks run at call
            // time, not at discovery.
            yield return new CadCapability(
                descriptor,
                true,
                (arguments, includeDelta, includeHealth) =>
                    Invoke(name, entry, arguments, includeDelta, includeHealth));
        }

        foreach (var capability in _documentation.DiscoverCapabilities())
        {
            yield return capability;
        }
    }

    /// <summary>
    /// Reads the environment on every call, so changing a flag takes effect without rediscovering
    /// capabilities.
    /// </summary>
    public bool IsCapabilityAvailable(string name) => IsEnabled(name);

    public IEnumerable<JObject> ListResources() => _documentation.ListResources();
    public bool CanReadResource(string uri) => _documentation.CanReadResource(uri);
    public JObject ReadResource(string uri) => _documentation.ReadResource(uri);
    public IEnumerable<JObject> ListPrompts() => _documentation.ListPrompts();
    public bool CanGetPrompt(string name) => _documentation.CanGetPrompt(name);
    public JObject GetPrompt(string name, IReadOnlyDictionary<string, string>? arguments) =>
        _documentation.GetPrompt(name, arguments);

    private JToken Invoke(
        string name,
        RhinoMCPFunctions.DispatchEntry entry,
        JObject arguments,
        bool includeDelta = false,
        bool includeHealth = false)
    {
        // Checked again here because gated actions are still discovered, and their delegates can
        // be called whether or not the flag is set.
        if (!IsEnabled(name))
        {
            throw new InvalidOperationException(DisabledMessage(name));
        }

        // A null argument object counts as empty: dry_run defaults to false and the handler
        // receives an empty JObject.
        arguments ??= new JObject();

        var dryRun = arguments.Value<bool?>("dry_run") ?? false;
        if (dryRun && !entry.SupportsDryRun)
        {
            throw new ArgumentException($"CAD action {name} does not support dry_run.");
        }

        // Undo and redo skip the undo record and snapshot logic below, because they manipulate the
        // history themselves.
        if (name is "undo" or "redo")
        {
            return RhinoDocumentHistory.Execute(name, arguments);
        }

        var doc = global::Rhino.RhinoDoc.ActiveDoc;
        // Unsupported dry runs have already thrown, so this reduces to "not read-only and not a
        // dry run". Example: a write entry called with dry_run true needs no active document and
        // opens no undo record. Read-only entries never require a document here.
        var appliesWrite = !entry.ReadOnly && (!dryRun || !entry.SupportsDryRun);
        if (appliesWrite && doc == null)
        {
            throw new InvalidOperationException("No active Rhino document. Please open or create a document.");
        }

        // The before-set is only materialized on write calls that may apply
        // (a dry-run write is honored to a no-op, so there is nothing to diff).
        var providesDelta = includeDelta && appliesWrite && doc != null;
        var providesHealth = includeHealth && appliesWrite && doc != null;
        // One snapshot taken before the handler runs feeds both the delta and the health data.
        var before = (providesDelta || providesHealth)
            ? _functions.SnapshotObjectIds(doc!)
            : null;

        // Zero means "no record". The finally block skips EndUndoRecord both when no write applies
        // and when BeginUndoRecord returns 0.
        var undoRecord = appliesWrite ? doc!.BeginUndoRecord($"Seltalin: {name}") : 0;
        try
        {
            // A null handler result becomes an empty JObject, so _delta and _health can still be
            // attached to it.
            var result = entry.Handler(arguments) ?? new JObject();

            if (providesDelta || providesHealth)
            {
                var after = _functions.SnapshotObjectIds(doc!);
                // Only JObject results receive the extra keys; array or scalar results pass
                // through unchanged even when a delta was requested.
                if (providesDelta && result is JObject deltaResult)
                {
                    deltaResult["_delta"] = _functions.BuildDelta(before, after);
                }
                if (providesHealth && result is JObject healthResult)
                {
                    // If BuildHealth throws, the result is returned without a _health key.
                    try { healthResult["_health"] = _functions.BuildHealth(doc!, before, after); }
                    catch { /* health probe must never fail a successful action */ }
                }
            }

            return result;
        }
        finally
        {
            // Runs even when the handler throws, so the undo record opened above is always closed.
            if (appliesWrite && undoRecord != 0)
            {
                doc!.EndUndoRecord(undoRecord);
            }
        }
    }

    /// <summary>
    /// undo and redo are fixed as destructive and non-idempotent. The three scripting commands are
    /// open-world, with idempotence unknown. Every other entry follows ReadOnly: read-only means
    /// non-destructive and idempotent true; a write means destructive with idempotence null.
    /// </summary>
    private static CadCapabilityAnnotations Annotations(
        string name,
        RhinoMCPFunctions.DispatchEntry entry)
    {
        if (name is "undo" or "redo")
        {
            return new CadCapabilityAnnotations(
                readOnly: false,
                destructive: true,
                idempotent: false,
                openWorld: false);
        }

        if (name is "run_command" or "execute_rhinoscript_python_code" or "execute_rhinocommon_csharp_code")
        {
            return new CadCapabilityAnnotations(
                readOnly: false,
                destructive: true,
                idempotent: null,
                openWorld: true);
        }

        return new CadCapabilityAnnotations(
            readOnly: entry.ReadOnly,
            destructive: !entry.ReadOnly,
            idempotent: entry.ReadOnly ? true : null,
            openWorld: false);
    }

    /// <summary>
    /// Only the three scripting commands are gated; every other name is enabled.
    /// </summary>
    private static bool IsEnabled(string name) => name switch
    {
        "run_command" => EnvironmentFlag("RHINO_MCP_ENABLE_RUN_COMMAND"),
        "execute_rhinoscript_python_code" => EnvironmentFlag("RHINO_MCP_ENABLE_RHINOSCRIPT"),
        "execute_rhinocommon_csharp_code" => EnvironmentFlag("RHINO_MCP_ENABLE_CSHARP"),
        _ => true
    };

    /// <summary>
    /// Examples: unset, empty or "   " gives false; " False " trims and lowercases to "false",
    /// giving false; "1", "yes" or "on" gives true. Any value other than 0, false or no enables the
    /// command.
    /// </summary>
    private static bool EnvironmentFlag(string name)
    {
        var value = Environment.GetEnvironmentVariable(name);
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var normalized = value.Trim().ToLowerInvariant();
        return normalized is not ("0" or "false" or "no");
    }

    private static string DisabledMessage(string name) => name switch
    {
        "run_command" => "run_command is disabled. Set RHINO_MCP_ENABLE_RUN_COMMAND=1 to enable.",
        "execute_rhinoscript_python_code" => "execute_rhinoscript_python_code is disabled. Set RHINO_MCP_ENABLE_RHINOSCRIPT=1 to enable.",
        "execute_rhinocommon_csharp_code" => "execute_rhinocommon_csharp_code is disabled. Set RHINO_MCP_ENABLE_CSHARP=1 to enable.",
        _ => $"CAD action {name} is disabled."
    };

    /// <summary>
    /// Without an embedded contract the action gets a generic description and a permissive schema
    /// that accepts any object properties.
    /// </summary>
    private JObject LoadInputSchema(string name, out string description)
    {
        // Suffix match, case-insensitive: the name "x" finds a resource ending in
        // ".contracts.commands.x.json".
        var schema = LoadEmbeddedJson($".contracts.commands.{name}.json");
        if (schema is null)
        {
            description = $"Execute the {name} CAD action.";
            return new JObject
            {
                ["type"] = "object",
                ["properties"] = new JObject(),
                ["additionalProperties"] = true,
            };
        }

        description = schema.Value<string>("description") ?? $"Execute the {name} CAD action.";
        var definitions = LoadEmbeddedJson(".contracts.common.definitions.json") ?? new JObject();

        // A fresh set per schema starts circular-reference tracking empty; the command's own
        // schema is the root for local references.
        var resolved = ResolveReferences(schema, schema, definitions, 0, new HashSet<string>());
        // Keep reusable definitions inline and avoid duplicating top-level
        // metadata that the CAD descriptor already carries separately.
        resolved.Remove("$schema");
        resolved.Remove("$id");
        resolved.Remove("title");
        resolved.Remove("description");
        resolved.Remove("$defs");
        return resolved;
    }

    private JObject? LoadEmbeddedJson(string suffix)
    {
        // If several resources share the suffix, the first one in GetManifestResourceNames order
        // wins.
        var resourceName = _assembly.GetManifestResourceNames()
            .FirstOrDefault(name => name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));
        if (resourceName is null)
        {
            return null;
        }

        using var stream = _assembly.GetManifestResourceStream(resourceName);
        if (stream is null)
        {
            return null;
        }

        using var reader = new StreamReader(stream);
        // Malformed JSON, or a top level that is not an object, makes JObject.Parse throw. The
        // exception surfaces while the capability list is being enumerated.
        return JObject.Parse(reader.ReadToEnd());
    }

    /// <summary>
    /// Builds a new tree and never mutates its input. For a $ref, the target is deep-cloned and
    /// expanded, then the sibling keys are laid over it, so siblings win. Example:
    /// {"$ref":"#/$defs/p","description":"d"} yields the contents of $defs/p with its description
    /// replaced by "d".
    /// </summary>
    private static JObject ResolveReferences(
        JObject value,
        JObject root,
        JObject common,
        int depth,
        HashSet<string> stack)
    {
        if (depth > MaxSchemaReferenceDepth)
        {
            throw new InvalidOperationException("CAD schema reference depth exceeded the safety limit.");
        }

        if (value.Value<string>("$ref") is { Length: > 0 } reference)
        {
            // The stack holds only the references on the current expansion path and each is
            // removed once expanded. The same reference may therefore appear in sibling branches;
            // only a reference that recurs inside its own expansion throws.
            if (!stack.Add(reference))
            {
                throw new InvalidOperationException($"Circular CAD schema reference: {reference}");
            }

            // References starting with the common-definitions path resolve against the shared
            // definitions; all others, including "#/..." pointers, resolve against the command
            // schema. Only the text after '#' is used as the pointer, so a reference without '#'
            // selects the whole target.
            var target = reference.StartsWith("../common/definitions.json", StringComparison.Ordinal)
                ? common
                : root;
            var hashIndex = reference.IndexOf('#');
            var pointer = hashIndex < 0 ? string.Empty : reference[(hashIndex + 1)..];
            var resolved = ResolvePointer(target, pointer) as JObject
                ?? throw new InvalidOperationException($"CAD schema reference not found: {reference}");
            var expanded = ResolveReferences((JObject)resolved.DeepClone(), root, common, depth + 1, stack);
            stack.Remove(reference);

            foreach (var property in value.Properties().Where(property => property.Name != "$ref"))
            {
                expanded[property.Name] = ResolveToken(property.Value, root, common, depth + 1, stack);
            }
            return expanded;
        }

        var result = new JObject();
        foreach (var property in value.Properties())
        {
            result[property.Name] = ResolveToken(property.Value, root, common, depth + 1, stack);
        }
        return result;
    }

    private static JToken ResolveToken(
        JToken token,
        JObject root,
        JObject common,
        int depth,
        HashSet<string> stack)
    {
        // Arrays are rebuilt item by item and scalars are cloned, so the output shares no tokens
        // with the input.
        return token switch
        {
            JObject obj => ResolveReferences(obj, root, common, depth, stack),
            JArray arr => new JArray(arr.Select(item => ResolveToken(item, root, common, depth + 1, stack))),
            _ => token.DeepClone(),
        };
    }

    /// <summary>
    /// JSON Pointer lookup (RFC 6901). An empty pointer selects the whole document, and a pointer
    /// without a leading '/' fails. Segments are unescaped ~1 before ~0, as the standard requires:
    /// "/$defs/a~1b" walks to $defs, then to the key "a/b". Array segments must be integers in
    /// range.
    /// </summary>
    private static JToken? ResolvePointer(JToken root, string pointer)
    {
        if (string.IsNullOrEmpty(pointer))
        {
            return root;
        }
        if (!pointer.StartsWith('/'))
        {
            return null;
        }

        JToken? current = root;
        foreach (var segment in pointer.Split('/').Skip(1))
        {
            var decoded = segment.Replace("~1", "/").Replace("~0", "~");
            current = current switch
            {
                JObject obj => obj[decoded],
                JArray arr when int.TryParse(decoded, out var index) && index >= 0 && index < arr.Count => arr[index],
                _ => null,
            };
            // A missing key or a bad array index ends the walk with null, which the caller reports
            // as a reference that was not found.
            if (current is null)
            {
                return null;
            }
        }

        return current;
    }
}

internal static class RhinoDocumentHistory
{
    /// <summary>
    /// Refuses to run while a command or undo recording is active. steps defaults to 1 and must be
    /// at least 1.
    /// </summary>
    public static JObject Execute(string action, JObject arguments)
    {
        var doc = global::Rhino.RhinoDoc.ActiveDoc
            ?? throw new InvalidOperationException("No active Rhino document.");
        if (doc.IsCommandRunning || doc.UndoRecordingIsActive)
        {
            throw new InvalidOperationException("Wait for the active Rhino operation to finish before undo or redo.");
        }

        var steps = arguments.Value<int?>("steps") ?? 1;
        if (steps < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(steps), "History steps must be positive.");
        }

        var redo = action == "redo";
        var completed = 0;
        // Counts only end-of-undo or end-of-redo events, so completed reflects the steps Rhino
        // actually finished, not the scripts it launched.
        EventHandler<global::Rhino.Commands.UndoRedoEventArgs> counter = (_, value) =>
        {
            if (redo ? value.IsEndRedo : value.IsEndUndo)
            {
                completed++;
            }
        };
        global::Rhino.Commands.Command.UndoRedo += counter;
        try
        {
            for (var index = 0; index < steps; index++)
            {
                var before = completed;
                var started = global::Rhino.RhinoApp.RunScript(redo ? "_Redo" : "_Undo", false);
                // Stops early without an error when the script fails to start or no step finishes.
                // Example: steps 5 with only two steps finishing gives completed 2, and the loop
                // breaks on the third attempt.
                if (!started || completed == before)
                {
                    break;
                }

                if (!ReferenceEquals(global::Rhino.RhinoDoc.ActiveDoc, doc))
                {
                    throw new InvalidOperationException("The active document changed during history execution.");
                }
            }
        }
        finally
        {
            // Unsubscribed in finally so the counter does not outlive this call, even when the
            // document-change check throws.
            global::Rhino.Commands.Command.UndoRedo -= counter;
        }

        doc.Views.Redraw();
        // Reports both the completed and the requested counts so a caller can detect a partial
        // run. When completed is 0 the message becomes "Nothing to undo" or "Nothing to redo".
        return new JObject
        {
            [redo ? "redone_steps" : "undone_steps"] = completed,
            ["requested_steps"] = steps,
            ["message"] = completed > 0
                ? $"{(redo ? "Redid" : "Undid")} {completed} operation(s)"
                : $"Nothing to {action}",
        };
    }
}
