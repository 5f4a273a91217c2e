/*
 * Contract for a source of resources and prompts, with CanReadResource and CanGetPrompt to test
 * whether it handles a URI or name.
 */
using Newtonsoft.Json.Linq;

namespace Seltalin.Cad.Service.Rhino;

public interface ICadKnowledgeSource
{
    IEnumerable<JObject> ListResources();

    bool CanReadResource(string uri);

    JObject ReadResource(string uri);

    IEnumerable<JObject> ListPrompts();

    bool CanGetPrompt(string name);

    JObject GetPrompt(
        string name,
        IReadOnlyDictionary<string, string> arguments);
}
