/*
 * Runs Banana image-edit requests. It checks that the operation is Banana and then passes the
 * request unchanged to a BoundedImageApiClient built over the injected HttpClient, which
 * validates, posts and parses it.
 */
using Seltalin.Cad.Models.ImageEdit;
using Seltalin.Cad.Tools.Shared;

namespace Seltalin.Cad.Tools.Banana;

public sealed class BananaApiTool : IBananaTool
{
    private readonly BoundedImageApiClient _client;

    public BananaApiTool(HttpClient httpClient)
    {
        _client = new BoundedImageApiClient(httpClient);
    }

    public Task<ImageEditResult> ExecuteAsync(
        ImageEditRequestEnvelope request,
        CancellationToken cancellationToken)
    {
        // A request for any other operation is rejected here, before any HTTP traffic.
        if (request.Operation != ImageEditOperation.Banana)
        {
            throw new ArgumentException("Banana tool received the wrong operation.", nameof(request));
        }

        return _client.ExecuteAsync(request, cancellationToken);
    }
}
