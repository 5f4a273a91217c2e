/*
 * Contract for listing, checking and invoking CAD actions by name, including whether an action
 * needs the Rhino UI thread, plus listing and reading resources and listing and getting prompts.
 */
using Newtonsoft.Json.Linq;
using Seltalin.Cad.Models.Cad;

namespace Seltalin.Cad.Service.Rhino;

public interface ICadCapabilityInvoker
{
    IReadOnlyList<CadCapabilityDescriptor> ListActions();

    bool ContainsAction(string name);

    bool RequiresRhinoUiThread(string name);

    JToken Invoke(
        string name,
        JObject arguments,
        bool includeDelta,
        bool includeHealth);

    IReadOnlyList<JObject> ListResources();

    JObject ReadResource(
        string uri);

    IReadOnlyList<JObject> ListPrompts();

    JObject GetPrompt(
        string name,
        IReadOnlyDictionary<string, string> arguments);
}
