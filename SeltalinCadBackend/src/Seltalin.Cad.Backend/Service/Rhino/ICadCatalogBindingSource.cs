/*
 * A capability source that can also bind a named descriptor to a capability.
 */
using Seltalin.Cad.Models.Cad;

namespace Seltalin.Cad.Service.Rhino;

public interface ICadCatalogBindingSource : ICadCapabilitySource
{
    CadCapability Bind(
        string name,
        CadCapabilityDescriptor descriptor);
}
