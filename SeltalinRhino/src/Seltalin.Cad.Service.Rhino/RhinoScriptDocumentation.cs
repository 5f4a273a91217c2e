using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Seltalin.Cad.Models.Cad;

namespace Seltalin.Cad.Service.Rhino;

internal sealed class RhinoScriptDocumentation : ICadCapabilitySource, ICadKnowledgeSource
{
    /// <summary>
    /// Matched against the end of each manifest resource name, ignoring case, so any namespace
    /// prefix on the resource name is accepted.
    /// </summary>
    private const string DataSuffix
        = ".server.src.rhinomcp.static.rhinoscriptsyntax.py";

    private const string PromptSuffix
        = ".server.src.rhinomcp.prompts.assert_general_strategy.py";

    /// <summary>
    /// Each module object is read for "ModuleName" and a "functions" array whose objects carry
    /// Name, Signature, Description, ArgumentDesc, Returns and Example; non-object elements are
    /// skipped everywhere through OfType.
    /// </summary>
    private readonly JArray _modules;
    /// <summary>
    /// Kept as raw Python text and searched again on each GetPrompt call.
    /// </summary>
    private readonly string _promptSource;

    public RhinoScriptDocumentation(Assembly assembly)
    {
        if (assembly is null) throw new ArgumentNullException(nameof(assembly));

        var data = ReadEmbeddedText(assembly, DataSuffix);
        // Any text before the first '[' is skipped and the rest is parsed as the module array; a
        // file with no '[' is rejected here.
        var start = data.IndexOf('[', StringComparison.Ordinal);
        if (start < 0) throw new InvalidDataException(
            "RhinoMCP RhinoScript documentation data is invalid.");
        _modules = JArray.Parse(data[start..]);
        _promptSource = ReadEmbeddedText(assembly, PromptSuffix);
    }

    /// <summary>
    /// Each schema lists defaults and required keys, but the handlers apply the same defaults
    /// themselves when a key is absent, so the two must be kept in step.
    /// </summary>
    public IEnumerable<CadCapability> DiscoverCapabilities()
    {
        yield return Capability(
            "search_rhinoscript_functions",
            "Search RhinoScript functions by keyword or description before writing RhinoScript code.",
            Schema(new JObject
            {
                ["query"] = Json("string"),
                ["limit"] = Json("integer", 10),
            }, "query"),
            SearchFunctions);
        yield return Capability(
            "get_rhinoscript_docs",
            "Get complete RhinoScript signatures, parameters, returns, and examples for a topic.",
            Schema(new JObject
            {
                ["topic"] = Json("string"),
                ["include_examples"] = Json("boolean", true),
                ["max_functions"] = Json("integer", 5),
            }, "topic"),
            GetDocumentation);
        // Takes no arguments, so the lambda discards the argument object.
        yield return Capability(
            "list_rhinoscript_modules",
            "List all available RhinoScript modules and their function counts.",
            Schema(new JObject()),
            _ => ListModules());
        yield return Capability(
            "get_module_functions",
            "Get every function in a RhinoScript module with its signature and description.",
            Schema(new JObject { ["module_name"] = Json("string") }, "module_name"),
            GetModuleFunctions);
    }

    /// <summary>
    /// The brace parts are templates; ReadResource strips the fixed prefix and unescapes the
    /// remainder to get the module or function name.
    /// </summary>
    public IEnumerable<JObject> ListResources()
    {
        yield return Resource(
            "rhinoscript://modules",
            "resource_list_modules",
            "List all RhinoScript modules with function counts.");
        yield return Resource(
            "rhinoscript://module/{module_name}",
            "resource_get_module",
            "Get all functions in a specific RhinoScript module with signatures.");
        yield return Resource(
            "rhinoscript://function/{function_name}",
            "resource_get_function",
            "Get complete documentation for a specific RhinoScript function.");
    }

    public bool CanReadResource(string uri) => uri
        == "rhinoscript://modules"
        || (uri?.StartsWith("rhinoscript://module/", StringComparison.OrdinalIgnoreCase)
            ?? false)
        || (uri?.StartsWith("rhinoscript://function/", StringComparison.OrdinalIgnoreCase)
            ?? false);

    public JObject ReadResource(string uri) => uri == "rhinoscript://modules"
        ? ResourceContent(uri, RenderModuleList())
        : uri?.StartsWith("rhinoscript://module/", StringComparison.OrdinalIgnoreCase)
            == true
            ? ResourceContent(
                uri,
                RenderModule(Uri.UnescapeDataString(uri["rhinoscript://module/".Length..])))
            : uri?.StartsWith(
                "rhinoscript://function/",
                StringComparison.OrdinalIgnoreCase) == true
                ? ResourceContent(
                    uri,
                    RenderFunction(
                        Uri.UnescapeDataString(uri["rhinoscript://function/".Length..])))
                : null;

    public IEnumerable<JObject> ListPrompts()
    {
        yield return Prompt(
            "asset_general_strategy",
            "Defines the preferred strategy for working with Rhino objects");
        // Both names must also exist as Python function names in the prompt source, since
        // GetPrompt looks them up there.
        yield return Prompt(
            "rhinoscript_workflow",
            "CRITICAL: Workflow for writing RhinoScript Python code. Follow this workflow to avoid syntax errors and hallucination.");
    }

    public bool CanGetPrompt(string name)
        => name is "asset_general_strategy" or "rhinoscript_workflow";

    public JObject GetPrompt(string name, IReadOnlyDictionary<string, string> arguments)
    {
        if (!CanGetPrompt(name)) return null;
        // Throws InvalidDataException when the prompt source has no matching definition, rather
        // than returning null.
        var text = ExtractTripleQuotedReturn(_promptSource, name);
        return new JObject
        {
            ["description"] = name == "asset_general_strategy"
                ? "Defines the preferred strategy for working with Rhino objects"
                : "Workflow for writing RhinoScript Python code.",
            ["messages"] = new JArray
            {
                new JObject
                {
                    ["role"] = "user",
                    ["content"] = new JObject { ["type"] = "text", ["text"] = text },
                },
            },
        };
    }

    /// <summary>
    /// Handlers receive an empty object in place of null arguments, so they can read keys without
    /// null checks; the other two delegate inputs are ignored.
    /// </summary>
    private CadCapability Capability(
        string name,
        string description,
        JObject schema,
        Func<JObject, JToken> handler) => new(
            new CadCapabilityDescriptor(
                name,
                description,
                schema,
                new CadCapabilityAnnotations(true, false, true, false)),
            false,
            (arguments, _, _) => handler(arguments ?? new JObject()));

    private JToken SearchFunctions(JObject arguments)
    {
        var query = RequiredString(arguments, "query");
        // A missing limit means 10; a negative one is clamped to 0, giving an empty array.
        var limit = arguments.Value<int?>("limit") ?? 10;
        // Search must score the whole catalog before Take, because results are ordered by score.
        return new JArray(Search(query).Take(Math.Max(0, limit)));
    }

    private JToken GetDocumentation(JObject arguments)
    {
        var topic = RequiredString(arguments, "topic");
        var includeExamples = arguments.Value<bool?>("include_examples") ?? true;
        var max = Math.Max(0, arguments.Value<int?>("max_functions") ?? 5);
        // Search returns summaries, so each full record is fetched again by name; the first
        // case-insensitive name match across all modules is used.
        var matches = Search(topic).Take(max).ToArray();
        // Also reached when max_functions is 0, since Take(0) leaves no matches.
        if (matches.Length == 0) return new JObject
        {
            ["success"] = false,
            ["message"] = $"No functions found for topic '{topic}'",
            ["suggestion"] = $"Try different keywords. Available modules: {string.Join(", ", ModuleNames())}",
        };

        var docs = new JArray();
        foreach (var match in matches)
        {
            var function = FindFunction(match.Value<string>("name"));
            if (function is null) continue;
            var doc = new JObject
            {
                ["name"] = function.Value<string>("Name") ?? string.Empty,
                ["module"] = function.Value<string>("ModuleName")
                    ?? FindModuleForFunction(function)?.Value<string>("ModuleName")
                    ?? string.Empty,
                ["signature"] = function.Value<string>("Signature") ?? string.Empty,
                ["description"] = function.Value<string>("Description") ?? string.Empty,
                ["parameters"] = function.Value<string>("ArgumentDesc") ?? string.Empty,
                ["returns"] = function.Value<string>("Returns") ?? string.Empty,
            };
            // A copy goes into the response, so edits to the response leave the cached data
            // untouched.
            if (includeExamples) doc["example"] = function["Example"]?.DeepClone()
                ?? new JArray();
            docs.Add(doc);
        }
        return new JObject
        {
            ["success"] = true,
            ["topic"] = topic,
            ["functions_found"] = docs.Count,
            ["documentation"] = docs,
            ["usage_reminder"] = "Use these EXACT function signatures when writing code. Import with: import rhinoscriptsyntax as rs",
        };
    }

    private JToken ListModules()
    {
        // Modules are ordered by name with ordinal comparison; example_functions holds the first
        // five names in source order.
        var modules = new JArray(_modules
            .OfType<JObject>()
            .OrderBy(module => module.Value<string>("ModuleName"), StringComparer.Ordinal)
            .Select(module =>
            {
                var functions = module["functions"] as JArray ?? new JArray();
                return new JObject
                {
                    ["module"] = module.Value<string>("ModuleName") ?? string.Empty,
                    ["function_count"] = functions.Count,
                    ["example_functions"] = new JArray(functions.OfType<JObject>()
                        .Take(5)
                        .Select(function => function.Value<string>("Name") ?? string.Empty)),
                };
            }));
        return new JObject
        {
            ["total_modules"] = modules.Count,
            ["total_functions"] = modules.Sum(module => module.Value<int>("function_count")),
            ["modules"] = modules,
        };
    }

    private JToken GetModuleFunctions(JObject arguments)
    {
        var requested = RequiredString(arguments, "module_name");
        // First module whose name matches ignoring case; a miss returns an error object listing
        // every module instead of throwing.
        var module = _modules.OfType<JObject>().FirstOrDefault(item =>
            string.Equals(
                item.Value<string>("ModuleName"),
                requested,
                StringComparison.OrdinalIgnoreCase));
        if (module is null) return new JObject
        {
            ["error"] = $"Module '{requested}' not found",
            ["available_modules"] = new JArray(ModuleNames()),
        };

        // A missing signature falls back to "Name()" and descriptions are cut to 150 characters.
        var functions = new JArray((module["functions"] as JArray ?? new JArray())
            .OfType<JObject>()
            .Select(function => new JObject
            {
                ["name"] = function.Value<string>("Name") ?? string.Empty,
                ["signature"] = function.Value<string>("Signature")
                    ?? $"{function.Value<string>("Name") ?? string.Empty}()",
                ["description"] = Truncate(function.Value<string>("Description")
                    ?? string.Empty, 150),
            }));
        return new JObject
        {
            ["module"] = module.Value<string>("ModuleName") ?? string.Empty,
            ["function_count"] = functions.Count,
            ["functions"] = functions,
        };
    }

    private IEnumerable<JObject> Search(string query)
    {
        // A null separator array splits on any whitespace; RequiredString has already ruled out
        // blank queries, so at least one term exists.
        var terms = query.ToLowerInvariant().Split(
            (char[])null,
            StringSplitOptions.RemoveEmptyEntries);
        var matches = new List<(int Score, string Name, JObject Value)>();
        foreach (var module in _modules.OfType<JObject>())
        {
            var functions = module["functions"] as JArray ?? new JArray();
            foreach (var function in functions.OfType<JObject>())
            {
                var name = function.Value<string>("Name") ?? string.Empty;
                var searchText = $"{name} {function.Value<string>("Description") ?? string.Empty}";
                // Name plus description and the signature are scored separately and summed. For
                // "add line" against a function named AddLine, described "Adds a line curve", with
                // signature "AddLine(start, end)": the first text scores 2+2 and the signature
                // 2+1, total 7.
                var score = Score(terms, searchText)
                    + Score(terms, function.Value<string>("Signature") ?? string.Empty);
                // Functions matching no term are dropped entirely.
                if (score <= 0) continue;
                matches.Add((score, name, new JObject
                {
                    ["name"] = name,
                    ["signature"] = function.Value<string>("Signature")
                        ?? $"{name}()",
                    ["description"] = Truncate(function.Value<string>("Description")
                        ?? string.Empty, 300),
                    ["module"] = module.Value<string>("ModuleName") ?? string.Empty,
                }));
            }
        }
        // Ties on score are broken by ordinal name order, so results are stable for equal scores.
        return matches
            .OrderByDescending(match => match.Score)
            .ThenBy(match => match.Name, StringComparer.Ordinal)
            .Select(match => match.Value);
    }

    /// <summary>
    /// Each term found as a substring scores 1, plus 1 more when it stands as a space-bounded word
    /// or begins or ends the text, so a term scores at most 2; punctuation such as "(" does not
    /// count as a word boundary.
    /// </summary>
    private static int Score(IEnumerable<string> terms, string value)
    {
        var lower = value.ToLowerInvariant();
        var padded = $" {lower} ";
        var score = 0;
        foreach (var term in terms)
        {
            if (!lower.Contains(term, StringComparison.Ordinal)) continue;
            score++;
            if (padded.Contains($" {term} ", StringComparison.Ordinal)
                || lower.StartsWith(term, StringComparison.Ordinal)
                || lower.EndsWith(term, StringComparison.Ordinal)) score++;
        }
        return score;
    }

    /// <summary>
    /// Renders a Markdown table; a module without a functions array shows a count of 0.
    /// </summary>
    private string RenderModuleList()
    {
        var lines = new List<string>
        {
            "# RhinoScript Modules\n",
            "| Module | Functions |",
            "|--------|-----------|",
        };
        foreach (var module in _modules.OfType<JObject>()
            .OrderBy(item => item.Value<string>("ModuleName"), StringComparer.Ordinal))
            lines.Add($"| {module.Value<string>("ModuleName")} | {(module["functions"] as JArray)?.Count ?? 0} |");
        // The leading newlines combine with the join separator to leave blank lines before the
        // hint.
        lines.Add("\n\nUse `rhinoscript://module/<name>` to browse a specific module.");
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Same case-insensitive first-match lookup as GetModuleFunctions, but a miss returns message
    /// text, because resource content is plain text.
    /// </summary>
    private string RenderModule(string requested)
    {
        var module = _modules.OfType<JObject>().FirstOrDefault(item =>
            string.Equals(
                item.Value<string>("ModuleName"),
                requested,
                StringComparison.OrdinalIgnoreCase));
        if (module is null)
            return $"Module '{requested}' not found.\n\nAvailable modules: {string.Join(", ", ModuleNames())}";
        var functions = module["functions"] as JArray ?? new JArray();
        var lines = new List<string>
        {
            $"# RhinoScript Module: {module.Value<string>("ModuleName")}\n",
            $"Total functions: {functions.Count}\n",
        };
        foreach (var function in functions.OfType<JObject>())
        {
            var name = function.Value<string>("Name") ?? string.Empty;
            var signature = function.Value<string>("Signature") ?? $"{name}()";
            lines.Add($"## {name}");
            lines.Add($"```python\nrs.{signature}\n```");
            // Descriptions are cut to 100 characters here, shorter than in the tool responses.
            lines.Add(Truncate(function.Value<string>("Description") ?? string.Empty, 100) + "\n");
        }
        return string.Join("\n", lines);
    }

    private string RenderFunction(string requested)
    {
        var function = FindFunction(requested);
        // Lookup ignores case, so "addline" finds "AddLine"; a miss returns guidance text rather
        // than null.
        if (function is null) return $"Function '{requested}' not found. Use search_rhinoscript_functions() to find functions.";
        var module = FindModuleForFunction(function)?.Value<string>("ModuleName") ?? string.Empty;
        var name = function.Value<string>("Name") ?? string.Empty;
        var signature = function.Value<string>("Signature") ?? $"{name}()";
        var lines = new List<string>
        {
            $"# {name}\n",
            $"**Module:** {module}\n",
            $"## Signature\n```python\nrs.{signature}\n```\n",
        };
        // Empty or missing fields produce no section at all.
        AddSection(lines, "Description", function.Value<string>("Description"));
        AddSection(lines, "Parameters", function.Value<string>("ArgumentDesc"));
        AddSection(lines, "Returns", function.Value<string>("Returns"));
        // Example may be stored as an array of code lines, joined with newlines, or as a single
        // string.
        if (function["Example"] is JArray example && example.Count > 0)
            lines.Add("## Example\n```python\n" + string.Join("\n", example.Values<string>()) + "\n```\n");
        else if (function.Value<string>("Example") is { Length: > 0 } textExample)
            lines.Add("## Example\n```python\n" + textExample + "\n```\n");
        return string.Join("\n", lines);
    }

    /// <summary>
    /// Scans modules in stored order and functions within each, returning the first name equal
    /// ignoring case, or null.
    /// </summary>
    private JObject FindFunction(string requested) => _modules
        .OfType<JObject>()
        .SelectMany(module => module["functions"] as JArray ?? new JArray())
        .OfType<JObject>()
        .FirstOrDefault(function =>
            string.Equals(
                function.Value<string>("Name"),
                requested,
                StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Contains compares JToken references, so this finds a module only for a record taken from
    /// _modules itself, such as FindFunction's result; a copy would yield null.
    /// </summary>
    private JObject FindModuleForFunction(JObject requested) => _modules
        .OfType<JObject>()
        .FirstOrDefault(module => (module["functions"] as JArray ?? new JArray())
            .Children()
            .Contains(requested));

    /// <summary>
    /// Used for the lists of available modules in not-found messages, sorted by ordinal comparison.
    /// </summary>
    private IEnumerable<string> ModuleNames() => _modules
        .OfType<JObject>()
        .Select(module => module.Value<string>("ModuleName") ?? string.Empty)
        .OrderBy(name => name, StringComparer.Ordinal);

    private static JObject Json(string type, JToken defaultValue = null)
    {
        var property = new JObject { ["type"] = type };
        // The default key is written only when a value is given, so required properties carry
        // none.
        if (defaultValue is not null) property["default"] = defaultValue;
        return property;
    }

    /// <summary>
    /// Extra properties are disallowed, and "required" is emitted only when at least one name is
    /// passed.
    /// </summary>
    private static JObject Schema(JObject properties, params string[] required)
    {
        var schema = new JObject
        {
            ["type"] = "object",
            ["properties"] = properties,
            ["additionalProperties"] = false,
        };
        if (required.Length > 0) schema["required"] = new JArray(required);
        return schema;
    }

    private static JObject Resource(string uri, string name, string description) => new()
    {
        ["uri"] = uri,
        ["name"] = name,
        ["description"] = description,
        ["mime_type"] = "text/plain",
    };

    private static JObject ResourceContent(string uri, string text) => new()
    {
        ["uri"] = uri,
        ["mime_type"] = "text/plain",
        ["text"] = text,
    };

    private static JObject Prompt(string name, string description) => new()
    {
        ["name"] = name,
        ["description"] = description,
        ["arguments"] = new JArray(),
    };

    private static string ReadEmbeddedText(Assembly assembly, string suffix)
    {
        // Uses the first resource whose name ends with the suffix; no match throws instead of
        // returning null.
        var resource = assembly.GetManifestResourceNames()
            .FirstOrDefault(candidate => candidate.EndsWith(
                suffix,
                StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidDataException(
                $"Embedded RhinoMCP asset is missing: {suffix}");
        using var stream = assembly.GetManifestResourceStream(resource)
            ?? throw new InvalidDataException(
                $"Embedded RhinoMCP asset is unreadable: {suffix}");
        // The reader detects a byte-order mark and otherwise decodes as UTF-8.
        using var reader = new StreamReader(stream, Encoding.UTF8, true);
        return reader.ReadToEnd();
    }

    private static string ExtractTripleQuotedReturn(string source, string functionName)
    {
        // Matches "def name(...)", an optional "->" annotation and the colon, then runs lazily to
        // the first return of a triple-quoted string and captures up to the next closing triple
        // quote; Singleline lets "." span lines.
        var pattern = "def\\s+" + Regex.Escape(functionName) + "\\s*\\(.*?\\)\\s*(?:->[^:]+)?\\s*:\\s*.*?return\\s+\\\"\\\"\\\"(?<body>.*?)\\\"\\\"\\\"";
        var match = Regex.Match(source, pattern, RegexOptions.Singleline);
        if (!match.Success) throw new InvalidDataException(
            $"RhinoMCP prompt body is missing: {functionName}");
        // Collapses doubled backslashes from the Python source into single ones, so a written \\n
        // becomes the two characters \n.
        return match.Groups["body"].Value.Replace("\\\\", "\\");
    }

    private static string RequiredString(JObject arguments, string name)
    {
        var value = arguments.Value<string>(name);
        // Missing, null, empty and whitespace-only values all throw; a valid value is returned
        // untrimmed.
        if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException(
            $"{name} is required.");
        return value;
    }

    private static string Truncate(string value, int length)
        => value.Length <= length ? value : value[..length];

    private static void AddSection(
        List<string> lines,
        string title,
        string content)
    {
        // Null or empty content adds nothing, leaving no empty heading.
        if (!string.IsNullOrEmpty(content)) lines.Add($"## {title}\n{content}\n");
    }
}
