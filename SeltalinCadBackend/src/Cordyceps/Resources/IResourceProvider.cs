/*
 * Contract for listing resources and reading those a provider handles.
 */
namespace Cordyceps.Resources;

public interface IResourceProvider
{
    public IEnumerable<object> ListResources();

    bool CanHandle(string uri);

    ResourceContent ReadResource(string uri);
}
