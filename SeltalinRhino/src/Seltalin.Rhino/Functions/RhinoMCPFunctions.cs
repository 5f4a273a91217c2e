using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;
using Newtonsoft.Json.Linq;
using Rhino;
using Seltalin.Cad.Service.Rhino;

namespace RhinoMCPPlugin.Functions
{
    /// <summary>
    /// The Rhino command dispatch table and the document probes used around its writes.
    /// </summary>
    public class RhinoMCPFunctions
    {
        /// <summary>
        /// Namespaces a C# script can use without its own using directives.
        /// </summary>
        private static readonly string[] ScriptImports =
        {
            "System", "System.Collections.Generic", "System.Linq", "System.Text", "Rhino", "Rhino.Geometry"
        };

        /// <summary>
        /// Pairs a handler with its flags. ReadOnly and SupportsDryRun default to false, and every
        /// entry in the table below keeps those defaults.
        /// </summary>
        public sealed class DispatchEntry
        {
            public DispatchEntry(Func<JObject, JToken> handler, bool readOnly = false, bool supportsDryRun = false)
            {
                Handler = handler;
                ReadOnly = readOnly;
                SupportsDryRun = supportsDryRun;
            }

            public Func<JObject, JToken> Handler { get; }
            public bool ReadOnly { get; }
            public bool SupportsDryRun { get; }
        }

        /// <summary>
        /// Builds a new dictionary on each call. Ordinal keys make command names case-sensitive, so
        /// "Undo" does not match "undo".
        /// </summary>
        public IReadOnlyDictionary<string, DispatchEntry> GetDispatchTable() =>
            new Dictionary<string, DispatchEntry>(StringComparer.Ordinal)
            {
                ["run_command"] = new DispatchEntry(RunCommand),
                ["execute_rhinoscript_python_code"] = new DispatchEntry(ExecutePython),
                ["execute_rhinocommon_csharp_code"] = new DispatchEntry(ExecuteCSharp),
                ["undo"] = new DispatchEntry(arguments => RhinoDocumentHistory.Execute("undo", arguments)),
                ["redo"] = new DispatchEntry(arguments => RhinoDocumentHistory.Execute("redo", arguments)),
            };

        public HashSet<Guid> SnapshotObjectIds(RhinoDoc doc) =>
            new HashSet<Guid>(doc.Objects.Select(item => item.Id));

        /// <summary>
        /// A set difference in each direction. For example, before {A, B} and after {B, C} give
        /// added [C] and removed [A].
        /// </summary>
        public JObject BuildDelta(HashSet<Guid> before, HashSet<Guid> after) => new JObject
        {
            ["added"] = new JArray(after.Where(id => !before.Contains(id)).Select(id => id.ToString())),
            ["removed"] = new JArray(before.Where(id => !after.Contains(id)).Select(id => id.ToString())),
        };

        /// <summary>
        /// object_count comes from the after snapshot, not from a fresh count of the document.
        /// invalid_added lists only objects that are new since before, present in after and still
        /// in the document.
        /// </summary>
        public JObject BuildHealth(RhinoDoc doc, HashSet<Guid> before, HashSet<Guid> after) => new JObject
        {
            ["object_count"] = after.Count,
            ["invalid_added"] = new JArray(doc.Objects
                .Where(item => !before.Contains(item.Id) && after.Contains(item.Id) && !item.IsValid)
                .Select(item => item.Id.ToString())),
        };

        private static JToken RunCommand(JObject arguments)
        {
            var command = RequiredString(arguments, "command");
            var ran = RhinoApp.RunScript(command, false);
            // A false return from RunScript becomes a failure result rather than an exception.
            return ran
                ? new JObject { ["success"] = true, ["command"] = command }
                : new JObject { ["success"] = false, ["command"] = command, ["error"] = "Rhino could not run the command." };
        }

        private static JToken ExecutePython(JObject arguments)
        {
            var code = RequiredString(arguments, "code");
            var script = Rhino.Runtime.PythonScript.Create()
                ?? throw new InvalidOperationException("Rhino's Python scripting is unavailable.");
            var output = new StringBuilder();
            // Collects everything the script prints so it goes back to the caller even when the
            // script fails.
            script.Output = text => output.Append(text);
            var ran = script.ExecuteScript(code);
            var result = new JObject { ["success"] = ran, ["output"] = output.ToString() };
            if (!ran) result["error"] = "The Python script failed.";
            return result;
        }

        private static JToken ExecuteCSharp(JObject arguments)
        {
            var code = RequiredString(arguments, "code");
            var globals = new CSharpScriptGlobals { doc = RhinoDoc.ActiveDoc, output = new StringBuilder() };
            var options = ScriptOptions.Default
                .AddReferences(typeof(RhinoDoc).Assembly, typeof(CSharpScriptGlobals).Assembly)
                .AddImports(ScriptImports);
            object value;
            try
            {
                // Blocks until evaluation finishes. Only compilation errors become a failure
                // result here; an exception thrown by the script itself propagates to the caller.
                value = CSharpScript.EvaluateAsync<object>(code, options, globals, typeof(CSharpScriptGlobals))
                    .GetAwaiter().GetResult();
            }
            catch (CompilationErrorException exception)
            {
                return new JObject
                {
                    ["success"] = false,
                    ["error"] = string.Join(Environment.NewLine, exception.Diagnostics.Select(item => item.ToString())),
                    ["output"] = globals.output.ToString(),
                };
            }

            return new JObject
            {
                ["success"] = true,
                ["output"] = globals.output.ToString(),
                ["result"] = value switch
                {
                    null => JValue.CreateNull(),
                    string or bool or decimal => JToken.FromObject(value),
                    _ when value.GetType().IsPrimitive => JToken.FromObject(value),
                    _ => new JValue(value.ToString()),
                },
            };
        }

        private static string RequiredString(JObject arguments, string name)
        {
            // Null arguments, a missing key and a whitespace-only value all raise the same
            // ArgumentException.
            var value = arguments?.Value<string>(name);
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new ArgumentException($"Missing required parameter: {name}");
            }
            return value;
        }
    }
}
