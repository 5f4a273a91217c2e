using System.Collections.Generic;
using System.Linq;

namespace Cordyceps.Resources;

/// <summary>
/// The resource providers of the Cordyceps tools.
/// </summary>
public sealed class ResourceRegistry
{
    private readonly List<IResourceProvider> _providers = new();

    public static ResourceRegistry Instance { get; } = new();

    private ResourceRegistry()
    {
    }

    public IEnumerable<object> ListResources() => _providers.SelectMany(provider => provider.ListResources()).ToList();

    /// <summary>
    /// Providers are tried in list order and the first that claims the URI answers. If none does,
    /// the result is null.
    /// </summary>
    public ResourceContent ReadResource(string uri) =>
        _providers.FirstOrDefault(provider => provider.CanHandle(uri))?.ReadResource(uri);
}

/// <summary>
/// The text of one resource.
/// </summary>
public sealed class ResourceContent
{
    public string Uri { get; init; }
    public string MimeType { get; init; }
    public string Text { get; init; }
}
