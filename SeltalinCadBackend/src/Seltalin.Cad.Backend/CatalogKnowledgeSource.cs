/*
 * Merges the catalog's "resources", "resource_templates" and "prompts" entries into one knowledge
 * source, checking at bind time that each included entry names a provider that really exposes it.
 * After binding, resource reads are routed by matching the URI against a regex built from each URI
 * or template. Prompt lookups use exact, case-sensitive names and are forwarded under the bound
 * provider's own name.
 */
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Seltalin.Cad.Service.Rhino;

internal sealed class CatalogKnowledgeSource : ICadKnowledgeSource
{
    private readonly IReadOnlyDictionary<string, Entry> _resources;
    private readonly IReadOnlyDictionary<string, Entry> _prompts;

    private CatalogKnowledgeSource(
        Dictionary<string, Entry> resources,
        Dictionary<string, Entry> prompts)
    {
        _resources = resources;
        _prompts = prompts;
    }

    /// <summary>
    /// Every failure throws InvalidOperationException: a duplicate name, a provider that is absent
    /// or is not a knowledge source, a binding the provider does not list, or a resource whose
    /// binding differs from its declared URI.
    /// </summary>
    public static IReadOnlyList<ICadKnowledgeSource> BindAll(
        JObject catalog,
        IReadOnlyDictionary<string, ICadCapabilitySource> sources)
    {
        var resources = new Dictionary<string, Entry>(StringComparer.Ordinal);
        var prompts = new Dictionary<string, Entry>(StringComparer.Ordinal);
        var declaredResources = new HashSet<string>(StringComparer.Ordinal);
        var declaredPrompts = new HashSet<string>(StringComparer.Ordinal);
        // Resources and templates share one declared-name set, so the same string in both
        // collections counts as a duplicate.
        foreach (var collection in new[] { "resources", "resource_templates", "prompts" })
        foreach (var descriptor in CapabilityRegistry.Entries(catalog, collection))
        {
            var isPrompt = collection == "prompts";
            var nameField = isPrompt ? "name" : collection == "resource_templates" ? "uriTemplate" : "uri";
            var catalogName = CapabilityRegistry.RequiredString(descriptor, nameField);
            // The duplicate check comes before the inclusion filter, so excluded entries can still
            // collide.
            if (!(isPrompt ? declaredPrompts : declaredResources).Add(catalogName))
                throw new InvalidOperationException(
                    $"Duplicate catalog {collection} entry: {catalogName}");
            if (!CapabilityRegistry.Included(descriptor)) continue;
            var (sourceId, bindingName) = CapabilityRegistry.Binding(descriptor);
            if (!sources.TryGetValue(sourceId, out var capabilitySource) || capabilitySource is not ICadKnowledgeSource source)
                throw new InvalidOperationException("Missing catalog knowledge provider: " + sourceId);
            var exposed = isPrompt ? source.ListPrompts() : source.ListResources();
            var key = isPrompt ? "name" : "uri";
            // A provider that returns null is treated as exposing nothing, so the binding check
            // fails.
            if (!(exposed ?? Array.Empty<JObject>()).Any(candidate => candidate.Value<string>(key) == bindingName))
                throw new InvalidOperationException(
                    $"Missing catalog knowledge binding: {sourceId}/{bindingName}");
            if (!isPrompt && catalogName != bindingName)
                throw new InvalidOperationException(
                    "Resource bindings must retain their declared URI or template.");
            // The stored descriptor is the catalog entry without binding details. Resources always
            // get "uri" set to their URI or template, and mimeType is renamed to mime_type.
            var catalogDescriptor = (JObject)descriptor.DeepClone();
            catalogDescriptor.Remove("binding");
            catalogDescriptor.Remove("included");
            if (!isPrompt)
            {
                catalogDescriptor["uri"] = catalogName;
                catalogDescriptor.Remove("uriTemplate");
                var mimeType = catalogDescriptor["mimeType"];
                if (mimeType is not null)
                {
                    catalogDescriptor["mime_type"] = mimeType.DeepClone();
                    catalogDescriptor.Remove("mimeType");
                }
            }
            var pattern = "^" + string.Concat(Regex.Split(catalogName, "(\\{[^{}]+\\})")
                .Select(part => part.StartsWith('{') && part.EndsWith('}') ? "[^/]+" : Regex.Escape(part))) + "$";
            (isPrompt ? prompts : resources).Add(catalogName, new Entry(
                catalogDescriptor,
                source,
                bindingName,
                pattern
            ));
        }

        return new ICadKnowledgeSource[] { new CatalogKnowledgeSource(resources, prompts) };
    }

    public IEnumerable<JObject> ListResources()
    {
        return _resources.Values.Select(entry => (JObject)entry.Descriptor.DeepClone());
    }

    public IEnumerable<JObject> ListPrompts()
    {
        return _prompts.Values.Select(entry => (JObject)entry.Descriptor.DeepClone());
    }

    /// <summary>
    /// Returns the first matching entry in enumeration order. Each match is limited to one second
    /// and throws RegexMatchTimeoutException when the limit is exceeded.
    /// </summary>
    private Entry? Resource(string? uri)
    {
        return uri is null
            ? null
            : _resources.Values.FirstOrDefault(entry => Regex.IsMatch(
                uri,
                entry.Pattern,
                RegexOptions.CultureInvariant,
                TimeSpan.FromSeconds(1)));
    }

    public bool CanReadResource(string? uri)
    {
        return Resource(uri) is not null;
    }

    public JObject? ReadResource(string? uri)
    {
        // Passes the caller's concrete URI to the provider, not the template it matched.
        return Resource(uri)?.Source.ReadResource(uri);
    }

    public bool CanGetPrompt(string? name)
    {
        return name is not null && _prompts.ContainsKey(name);
    }

    public JObject? GetPrompt(
        string? name,
        IReadOnlyDictionary<string, string> arguments)
    {
        // Unlike ReadResource, this forwards the provider's binding name, because a prompt's
        // catalog name may differ from it.
        return _prompts.TryGetValue(name!, out var entry)
            ? entry.Source.GetPrompt(entry.Binding, arguments)
            : null;
    }

    private sealed record Entry(
        JObject Descriptor,
        ICadKnowledgeSource Source,
        string Binding,
        string Pattern);
}
