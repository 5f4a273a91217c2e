/*
 * Checks a CAD action call from JSON parameters and passes it to the CAD service, returning the
 * service's envelope. Missing parameters count as empty, and the trimmed action name is required.
 */
using Newtonsoft.Json.Linq;
using Seltalin.Cad.Models.Cad;
using Seltalin.Cad.Service.Rhino;

namespace Seltalin.Cad.Api.Commands;

internal static class CadAction
{
    public static JObject Execute(
        CadService service,
        JObject? parameters,
        bool includeDelta,
        bool includeHealth)
    {
        if (service is null)
        {
            throw new ArgumentNullException(nameof(service));
        }

        parameters ??= new JObject();
        var action = parameters.Value<string>("action")?.Trim();
        if (string.IsNullOrWhiteSpace(action))
        {
            throw new ArgumentException("action is required.");
        }

        // An absent arguments key becomes an empty object, but an explicit JSON null is a
        // Null-typed token, not C# null, so it throws.
        var arguments = parameters["arguments"] switch
        {
            null => new JObject(),
            JObject value => value,
            _ => throw new ArgumentException("CAD action arguments must be an object.")
        };

        var execution = service.Execute(new CadActionRequest(
            action,
            arguments,
            includeDelta,
            includeHealth));
        return execution.Envelope;
    }
}
