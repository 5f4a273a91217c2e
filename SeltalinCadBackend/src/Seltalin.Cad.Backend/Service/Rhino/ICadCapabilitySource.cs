/*
 * Contract for discovering the CAD capabilities that a source provides.
 */
namespace Seltalin.Cad.Service.Rhino;

public interface ICadCapabilitySource
{
    IEnumerable<CadCapability> DiscoverCapabilities();
}
