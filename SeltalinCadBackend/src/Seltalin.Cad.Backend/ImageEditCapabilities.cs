/*
 * Exposes an image-edit delegate only through explicit catalog binding under the name
 * "image_edit". Discovery yields nothing, and any other name throws.
 */
using Newtonsoft.Json.Linq;
using Seltalin.Cad.Models.Cad;

namespace Seltalin.Cad.Service.Rhino;

public sealed class ImageEditCapabilities : ICadCatalogBindingSource
{
    private readonly Func<JObject?, JToken> _execute;

    public ImageEditCapabilities(Func<JObject?, JToken> execute)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
    }

    public IEnumerable<CadCapability> DiscoverCapabilities()
    {
        return Array.Empty<CadCapability>();
    }

    public CadCapability Bind(string name, CadCapabilityDescriptor descriptor)
    {
        if (name != "image_edit")
            throw new InvalidOperationException("Unknown Image Edit binding: " + name);
        // The handler ignores its second and third inputs and passes only the arguments to the
        // delegate.
        return new CadCapability(descriptor, false, (arguments, _, _) => _execute(arguments));
    }
}
