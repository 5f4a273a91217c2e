/*
 * Builds a name-keyed table of CAD actions and serves listing, availability checks and invocation
 * from it. The table comes either straight from what provider sources discover, or from a packaged
 * JSON catalog whose entries are matched against provider bindings. Every action name has its own
 * availability callback that asks its provider at call time, so the listing and invocation can
 * change as providers report themselves available or not. Knowledge sources supply resources and
 * prompts, and each request goes to the first source that claims the URI or name. Catalog loading
 * checks the format version, duplicates, bindings, schema equality and a closed read-only
 * predicate grammar, and records a SHA-256 of the catalog as its identity.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Seltalin.Cad.Models.Cad;

namespace Seltalin.Cad.Service.Rhino
{
    /// <summary>
    /// Non-UI CAD capability registry.
    /// Owns discovery, uniqueness and structural schema validation only.
    /// Provider bindings must supply executable invokers; the registry never falls back to pass-through stubs.
    /// </summary>
    public sealed class CapabilityRegistry : ICadCapabilityInvoker
    {
        /// <summary>
        /// Ordinal-keyed; both constructors add the same names here and to _availability, and
        /// IsAvailable indexes _availability directly, so a key present here but missing there
        /// would throw KeyNotFoundException.
        /// </summary>
        private readonly IReadOnlyDictionary<string, CadCapability> _capabilities;
        private readonly IReadOnlyList<ICadKnowledgeSource> _knowledgeSources;
        private readonly IReadOnlyDictionary<string, Func<bool>> _availability;
        /// <summary>
        /// Stays null when built through the public constructors, which makes CatalogIdentity
        /// return null.
        /// </summary>
        private readonly JObject _catalogIdentity;
        /// <summary>Packaged function catalog resource.</summary>
        public const string CatalogResourceName = "Seltalin.Cad.tool_catalog.json";
        /// <summary>Source checkout path bound in provenance for the generated copy.</summary>
        public const string CatalogSourcePath = "backend/src/service/rhino/catalog/tool_catalog.json";

        /// <summary>
        /// The cast selects the enumerable overload; passing the array uncast would bind back to
        /// this same constructor.
        /// </summary>
        public CapabilityRegistry(params ICadCapabilitySource[] sources)
            : this((IEnumerable<ICadCapabilitySource>)sources)
        {}

        public CapabilityRegistry(IEnumerable<ICadCapabilitySource> sources)
        {
            if (sources == null) throw new ArgumentNullException(nameof(sources));
            // Null entries are skipped silently, while a null collection throws above.
            var providers = sources.Where(source => source != null).ToArray();
            var capabilities = new Dictionary<string, CadCapability>(StringComparer.Ordinal);
            var availability = new Dictionary<string, Func<bool>>(StringComparer.Ordinal);
            // A null result from DiscoverCapabilities counts as empty; a null capability yields a
            // null name and fails the name check below.
            foreach (var source in providers)
            foreach (var capability in source.DiscoverCapabilities() ?? Array.Empty<CadCapability>())
            {
                var name = capability?.Descriptor?.Name;
                if (string.IsNullOrWhiteSpace(name)) throw new InvalidOperationException("A CAD capability has no name.");
                // A name already registered by any earlier provider aborts construction instead of
                // keeping the first one.
                if (!capabilities.TryAdd(name, capability)) throw new InvalidOperationException($"Duplicate CAD capability: {name}");
                // Each foreach iteration captures its own source and name, so each callback
                // queries its own provider; a source that does not implement
                // ICadCapabilityAvailability is always treated as available.
                availability.Add(name, () => !(source is ICadCapabilityAvailability itemAvailability)
                    || itemAvailability.IsCapabilityAvailable(name));
            }
            _capabilities = capabilities;
            // Kept in provider order, which decides which source wins in ReadResource and
            // GetPrompt.
            _knowledgeSources = providers.OfType<ICadKnowledgeSource>().ToArray();
            _availability = availability;
        }

        /// <summary>Load the packaged non-UI function catalog and bind it to loaded providers.</summary>
        public static CapabilityRegistry LoadEmbedded(IReadOnlyDictionary<string, ICadCapabilitySource> sources)
        {
            // GetManifestResourceStream returns null for a missing resource, which is turned into
            // an explicit failure.
            using (var stream = typeof(CapabilityRegistry).Assembly.GetManifestResourceStream(CatalogResourceName)
                ?? throw new InvalidOperationException("The packaged CAD function catalog is missing."))
            using (var reader = new StreamReader(stream, new UTF8Encoding(false, true)))
            {
                var text = reader.ReadToEnd();
                // The hash covers the decoded text re-encoded as UTF-8, not the raw resource
                // bytes, so a byte-order mark consumed by the reader is not part of it.
                return LoadCatalog(JObject.Parse(text), sources, Convert.ToHexString(SHA256.HashData(
                    Encoding.UTF8.GetBytes(text))).ToLowerInvariant());
            }
        }

        /// <summary>Bind the included catalog entries to replaceable provider sources.</summary>
        public static CapabilityRegistry LoadCatalog(JObject catalog, IReadOnlyDictionary<string, ICadCapabilitySource> sources)
        {
            // Passing null makes the identity hash come from the compact serialization of the
            // JObject, which can differ from the hash of the file text for the same catalog.
            return LoadCatalog(catalog, sources, null);
        }

        private static CapabilityRegistry LoadCatalog(
            JObject catalog,
            IReadOnlyDictionary<string, ICadCapabilitySource> sources,
            string sha256)
        {
            if (catalog == null) throw new ArgumentNullException(nameof(catalog));
            if (sources == null) throw new ArgumentNullException(nameof(sources));
            // A missing or null format_version reads as null and is rejected along with any value
            // other than 1.
            if (catalog.Value<int?>("format_version") != 1)
                throw new InvalidOperationException("Unsupported CAD function catalog format.");
            // Every provider's discovered capabilities are indexed here, including providers that
            // bind contractually; names only need to be unique within one provider.
            var bindings = new Dictionary<string, Dictionary<string, CadCapability>>(StringComparer.Ordinal);
            foreach (var source in sources)
            {
                if (source.Value == null) throw new InvalidOperationException($"Missing CAD provider: {source.Key}");
                var providerBindings = new Dictionary<string, CadCapability>(StringComparer.Ordinal);
                foreach (var capability in source.Value.DiscoverCapabilities() ?? Array.Empty<CadCapability>())
                {
                    var bindingName = capability?.Descriptor?.Name;
                    if (string.IsNullOrWhiteSpace(bindingName) || !providerBindings.TryAdd(bindingName, capability))
                        throw new InvalidOperationException($"Invalid or duplicate CAD binding: {source.Key}/{bindingName}");
                }
                // Every key of sources gets an entry here, which makes the indexer lookup in the
                // non-contractual branch below unable to miss.
                bindings.Add(source.Key, providerBindings);
            }
            var capabilities = new Dictionary<string, CadCapability>(StringComparer.Ordinal);
            var availability = new Dictionary<string, Func<bool>>(StringComparer.Ordinal);
            // Holds every catalog action name, excluded ones too, because Add runs before the
            // included check; a name that repeats still fails even if one copy is excluded.
            var included = new HashSet<string>(StringComparer.Ordinal);
            foreach (var entry in Entries(catalog, "actions"))
            {
                var descriptor = ReadDescriptor(entry);
                if (!included.Add(descriptor.Name)) throw new InvalidOperationException($"Duplicate catalog action: {descriptor.Name}");
                // Excluded entries have already passed ReadDescriptor, so a malformed excluded
                // entry still fails the load, but its binding is never resolved.
                if (!Included(entry)) continue;
                var (providerId, bindingName) = Binding(entry);
                if (!sources.TryGetValue(providerId, out var provider))
                    throw new InvalidOperationException($"Missing catalog provider: {providerId}");
                CadCapability bound;
                // Contractual providers build the capability from the catalog descriptor
                // themselves, and this path skips the schema equality check.
                if (provider is ICadCatalogBindingSource contractual)
                    bound = contractual.Bind(bindingName, descriptor)
                        ?? throw new InvalidOperationException($"Missing catalog binding: {providerId}/{bindingName}");
                else
                {
                    if (!bindings[providerId].TryGetValue(bindingName, out bound))
                        throw new InvalidOperationException($"Missing catalog binding: {providerId}/{bindingName}");
                    // For discovery-based bindings, the provider's declared input schema must
                    // structurally equal the catalog's, or loading stops.
                    if (!JToken.DeepEquals(descriptor.InputSchema, bound.Descriptor.InputSchema))
                        throw new InvalidOperationException($"Catalog schema differs from installed binding: {providerId}/{bindingName}");
                }
                // The action is registered under the catalog name with the catalog descriptor,
                // while the UI-thread flag and the execution come from the bound capability;
                // arguments pass through unchanged.
                capabilities.Add(descriptor.Name, new CadCapability(
                    descriptor,
                    bound.RequiresRhinoUiThread,
                    (arguments, delta, health) => bound.Invoke(arguments, delta, health)));
                // Availability is asked by binding name, not catalog name: catalog action "x"
                // bound to engine "e" with name "y" calls IsCapabilityAvailable("y") on provider
                // "e".
                availability.Add(descriptor.Name, () => !(provider is ICadCapabilityAvailability itemAvailability)
                    || itemAvailability.IsCapabilityAvailable(bindingName));
            }
            // Resources and prompts for a catalog registry come from
            // CatalogKnowledgeSource.BindAll, not from the providers' own knowledge interfaces.
            var routedKnowledge = CatalogKnowledgeSource.BindAll(catalog, sources);
            return new CapabilityRegistry(
                capabilities,
                availability,
                routedKnowledge,
                new JObject
                {
                    ["source"] = CatalogSourcePath,
                    ["sha256"] = sha256 ?? Convert.ToHexString(SHA256.HashData(
                        Encoding.UTF8.GetBytes(catalog.ToString(Formatting.None)))).ToLowerInvariant(),
                });
        }

        private CapabilityRegistry(
            IReadOnlyDictionary<string, CadCapability> capabilities,
            IReadOnlyDictionary<string, Func<bool>> availability,
            IReadOnlyList<ICadKnowledgeSource> knowledgeSources,
            JObject catalogIdentity)
        {
            _capabilities = capabilities;
            _availability = availability;
            _knowledgeSources = knowledgeSources;
            _catalogIdentity = catalogIdentity;
        }

        /// <summary>Loaded function-catalog identity; null for a legacy provider registry.</summary>
        public JObject CatalogIdentity => (JObject)_catalogIdentity?.DeepClone();

        /// <summary>
        /// Includes actions that are currently unavailable, unlike ListActions and ContainsAction.
        /// </summary>
        internal IEnumerable<string> DeclaredActionNames => _capabilities.Keys;

        #region Public API
        /// <summary>
        /// Filters by the current availability of each action, orders names ordinally, and returns
        /// a new descriptor object for each one.
        /// </summary>
        public IReadOnlyList<CadCapabilityDescriptor> ListActions()
        {
            return _capabilities.Values
                .Where(capability => IsAvailable(capability.Descriptor.Name))
                .Select(capability => capability.Descriptor)
                .OrderBy(descriptor => descriptor.Name, StringComparer.Ordinal)
                .Select(descriptor => new CadCapabilityDescriptor(
                    descriptor.Name,
                    descriptor.Description,
                    descriptor.InputSchema,
                    descriptor.Annotations,
                    descriptor.CategoryPath,
                    descriptor.Effect,
                    descriptor.ReadOnlyWhen))
                .ToArray();
        }

        public bool ContainsAction(string name)
        {
            // The short-circuit order matters: blank or unknown names return false before
            // IsAvailable, which would throw for an unregistered name.
            return !string.IsNullOrWhiteSpace(name)
                && _capabilities.ContainsKey(name)
                && IsAvailable(name);
        }

        /// <summary>Provider availability for a registered action.</summary>
        private bool IsAvailable(string name)
        {
            // The callback runs on every call with no caching, so an action may be listed and then
            // report unavailable on invoke.
            return _availability[name].Invoke();
        }

        public bool RequiresRhinoUiThread(string name)
        {
            // Null is mapped to the empty string because Dictionary throws on null keys; both
            // constructors reject blank names, so the empty string never matches and null ends in
            // ArgumentException.
            if (!_capabilities.TryGetValue(name ?? string.Empty, out var capability))
                throw new ArgumentException($"Unknown CAD action: {name}", nameof(name));
            // An unknown name gives ArgumentException and a known but unavailable one gives
            // InvalidOperationException, so callers can tell the two apart.
            if (!IsAvailable(name)) throw new InvalidOperationException($"CAD action is unavailable: {name}");
            return capability.RequiresRhinoUiThread;
        }

        public JToken Invoke(string name, JObject arguments, bool includeDelta, bool includeHealth)
        {
            if (!_capabilities.TryGetValue(name ?? string.Empty, out var capability))
                throw new ArgumentException($"Unknown CAD action: {name}", nameof(name));
            if (!IsAvailable(name)) throw new InvalidOperationException($"CAD action is unavailable: {name}");
            // Arguments are not checked against InputSchema here; the flags are passed through to
            // the capability's invoker.
            return capability.Invoke(arguments, includeDelta, includeHealth);
        }

        public IReadOnlyList<JObject> ListResources()
        {
            // Null lists and null entries are dropped, and entries are ordered ordinally by "uri";
            // with the ordinal comparer an entry without a uri sorts first. Each returned object
            // is a deep clone.
            return _knowledgeSources.SelectMany(source => source.ListResources() ?? Array.Empty<JObject>())
                .Where(resource => resource != null)
                .OrderBy(resource => resource.Value<string>("uri"), StringComparer.Ordinal)
                .Select(resource => (JObject)resource.DeepClone())
                .ToArray();
        }

        public JObject ReadResource(string uri)
        {
            if (string.IsNullOrWhiteSpace(uri)) throw new ArgumentException("Resource URI is required.", nameof(uri));
            // The first source that claims the URI wins; if it then returns null, the result is
            // "not found" and later sources are not tried. Unlike the listing, the result is
            // returned without cloning.
            var source = _knowledgeSources.FirstOrDefault(item => item.CanReadResource(uri));
            var resource = source?.ReadResource(uri);
            if (resource == null) throw new ArgumentException($"Resource not found: {uri}", nameof(uri));
            return resource;
        }

        public IReadOnlyList<JObject> ListPrompts()
        {
            // Same rules as ListResources, with entries ordered by "name".
            return _knowledgeSources.SelectMany(source => source.ListPrompts() ?? Array.Empty<JObject>())
                .Where(prompt => prompt != null)
                .OrderBy(prompt => prompt.Value<string>("name"), StringComparer.Ordinal)
                .Select(prompt => (JObject)prompt.DeepClone())
                .ToArray();
        }

        public JObject GetPrompt(string name, IReadOnlyDictionary<string, string> arguments)
        {
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Prompt name is required.", nameof(name));
            var source = _knowledgeSources.FirstOrDefault(item => item.CanGetPrompt(name));
            // A null argument map is replaced with an empty one before the source is called.
            var prompt = source?.GetPrompt(name, arguments ?? new Dictionary<string, string>());
            if (prompt == null) throw new ArgumentException($"Prompt not found: {name}", nameof(name));
            return prompt;
        }

        #endregion

        internal static IEnumerable<JObject> Entries(JObject catalog, string key)
        {
            // The section must be an array made up only of objects; an empty array is accepted and
            // yields no entries.
            if (!(catalog[key] is JArray entries) || entries.Any(item => !(item is JObject)))
                throw new InvalidOperationException($"Invalid catalog section: {key}");
            return entries.Cast<JObject>();
        }

        internal static bool Included(JObject entry)
        {
            // Only a JSON boolean counts: a missing flag, the string "true" or the number 1 are
            // all rejected.
            if (!(entry["included"] is JValue included) || included.Type != JTokenType.Boolean)
                throw new InvalidOperationException("Catalog entries require an explicit included flag.");
            return entry.Value<bool>("included");
        }

        internal static (string Provider, string Name) Binding(JObject entry)
        {
            if (!(entry["binding"] is JObject binding))
                throw new InvalidOperationException("Catalog entry has no implementation binding.");
            // The engine value is the key that LoadCatalog looks up in its sources dictionary.
            return (RequiredString(binding, "engine"), RequiredString(binding, "name"));
        }

        internal static string RequiredString(JObject value, string key)
        {
            // The token must be a JSON string that is not blank; for example the number 5 is
            // rejected even though Value<string> would convert it.
            if (!(value[key] is JValue item) || item.Type != JTokenType.String || string.IsNullOrWhiteSpace(value.Value<string>(key)))
                throw new InvalidOperationException($"Catalog entry has an invalid {key}.");
            return value.Value<string>(key);
        }

        private static CadCapabilityDescriptor ReadDescriptor(JObject entry)
        {
            // The input schema must be an object whose type is "object"; its other keywords are
            // not inspected here.
            if (!(entry["descriptor"] is JObject descriptor)
                || !(descriptor["inputSchema"] is JObject schema)
                || schema.Value<string>("type") != "object")
                throw new InvalidOperationException("Catalog action has no object input schema.");
            var name = RequiredString(descriptor, "name");
            var summary = RequiredString(descriptor, "description");
            // Annotations are optional and a non-object value is ignored; each hint stays null
            // when absent.
            var value = descriptor["annotations"] as JObject;
            var annotations = value == null ? null : new CadCapabilityAnnotations(
                value.Value<bool?>("readOnlyHint"),
                value.Value<bool?>("destructiveHint"),
                value.Value<bool?>("idempotentHint"),
                value.Value<bool?>("openWorldHint"));
            // category_path is read from the entry itself, not from the descriptor, and must be a
            // non-empty array of non-blank strings.
            if (!(entry["category_path"] is JArray categoryPath)
                || categoryPath.Count == 0
                || categoryPath.Any(part => part.Type != JTokenType.String || string.IsNullOrWhiteSpace(part.Value<string>())))
                throw new InvalidOperationException($"Catalog action has an invalid category path: {name}");
            var effect = RequiredString(descriptor, "effect");
            // The comparison is case-sensitive, so "Write" is rejected.
            if (effect != "read" && effect != "write")
                throw new InvalidOperationException($"Catalog action has an invalid effect: {name}");
            JObject readOnlyWhen = null;
            // A read-only condition is only allowed on write actions, and its top level must
            // declare type "object".
            if (descriptor.TryGetValue("read_only_when", out var readOnlyValue))
            {
                if (effect != "write"
                    || !(readOnlyValue is JObject predicate)
                    || predicate.Value<string>("type") != "object")
                    throw new InvalidOperationException($"Catalog action has an invalid read-only condition: {name}");
                ValidateReadCondition(predicate);
                readOnlyWhen = predicate;
            }
            return new CadCapabilityDescriptor(name, summary, schema, annotations, categoryPath.Values<string>().ToArray(), effect, readOnlyWhen);
        }

        /// <summary>Reject predicate constructs outside the frozen classifier grammar.</summary>
        private static void ValidateReadCondition(JObject schema, int depth = 0)
        {
            // The root is depth 0, so eight levels of nesting are accepted and a ninth throws;
            // each schema object must have between 1 and 16 keywords.
            if (depth > 8 || schema.Count == 0 || schema.Count > 16)
                throw new InvalidOperationException("Invalid catalog read-only predicate size.");
            foreach (var keyword in schema.Properties())
            {
                switch (keyword.Name)
                {
                    case "type":
                        // Only the two type names "object" and "string" are accepted here.
                        if (keyword.Value.Type != JTokenType.String || keyword.Value.Value<string>() is not "object" and not "string")
                            throw new InvalidOperationException("Invalid catalog read-only predicate type.");
                        break;
                    case "required":
                        // Requires 1 to 64 distinct, non-blank string names; duplicates are found
                        // by comparing the distinct count with the array count.
                        if (!(keyword.Value is JArray required) || required.Count == 0 || required.Count > 64
                            || required.Any(name => name.Type != JTokenType.String || string.IsNullOrWhiteSpace(name.Value<string>()))
                            || required.Values<string>().Distinct(StringComparer.Ordinal).Count() != required.Count)
                            throw new InvalidOperationException("Invalid catalog read-only predicate required fields.");
                        break;
                    case "properties":
                        // Each named property maps to a subschema that is validated one level
                        // deeper.
                        if (!(keyword.Value is JObject properties) || properties.Count == 0 || properties.Count > 64)
                            throw new InvalidOperationException("Invalid catalog read-only predicate properties.");
                        foreach (var property in properties.Properties())
                        {
                            if (string.IsNullOrWhiteSpace(property.Name) || !(property.Value is JObject child))
                                throw new InvalidOperationException("Invalid catalog read-only predicate property.");
                            ValidateReadCondition(child, depth + 1);
                        }
                        break;
                    case "pattern":
                        if (keyword.Value.Type != JTokenType.String || keyword.Value.Value<string>().Length > 2048)
                            throw new InvalidOperationException("Invalid catalog read-only predicate pattern.");
                        try
                        {
                            // The pattern is compiled only to prove its syntax and the instance is
                            // discarded; a parse failure surfaces as ArgumentException and is
                            // rewrapped below.
                            _ = new System.Text.RegularExpressions.Regex(
                                keyword.Value.Value<string>(),
                                System.Text.RegularExpressions.RegexOptions.CultureInvariant,
                                TimeSpan.FromMilliseconds(100));
                        }
                        catch (ArgumentException ex)
                        {
                            throw new InvalidOperationException("Invalid catalog read-only predicate pattern.", ex);
                        }
                        break;
                    case "anyOf":
                        // Each of the 1 to 64 alternatives must be an object subschema and is
                        // validated one level deeper.
                        if (!(keyword.Value is JArray alternatives) || alternatives.Count == 0 || alternatives.Count > 64)
                            throw new InvalidOperationException("Invalid catalog read-only predicate alternatives.");
                        foreach (var alternative in alternatives)
                        {
                            if (!(alternative is JObject alternativeSchema))
                                throw new InvalidOperationException("Invalid catalog read-only predicate alternative.");
                            ValidateReadCondition(alternativeSchema, depth + 1);
                        }
                        break;
                    case "not":
                        // The excluded schema is validated one level deeper like any other
                        // subschema.
                        if (!(keyword.Value is JObject excluded))
                            throw new InvalidOperationException("Invalid catalog read-only predicate exclusion.");
                        ValidateReadCondition(excluded, depth + 1);
                        break;
                    // Any keyword outside the six handled above, such as "enum" or "const",
                    // rejects the whole predicate.
                    default:
                        throw new InvalidOperationException($"Unsupported catalog read-only predicate keyword: {keyword.Name}");
                }
            }
        }

    }
}
