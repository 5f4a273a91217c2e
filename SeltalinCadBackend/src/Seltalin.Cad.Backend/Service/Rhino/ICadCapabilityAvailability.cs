/*
 * Contract for asking whether a named CAD capability is available.
 */
namespace Seltalin.Cad.Service.Rhino;

public interface ICadCapabilityAvailability
{
    bool IsCapabilityAvailable(string name);
}
