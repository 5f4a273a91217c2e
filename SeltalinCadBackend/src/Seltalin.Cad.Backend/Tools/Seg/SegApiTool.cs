/*
 * Runs segmentation requests. After checking the operation, it makes sure the endpoint path ends
 * in /v1/segment and hands a copy of the request with that endpoint to the shared
 * BoundedImageApiClient.
 */
using Seltalin.Cad.Models.ImageEdit;
using Seltalin.Cad.Tools.Shared;

namespace Seltalin.Cad.Tools.Seg;

public sealed class SegApiTool : ISegTool
{
    private readonly BoundedImageApiClient _client;

    public SegApiTool(HttpClient httpClient)
    {
        _client = new BoundedImageApiClient(httpClient);
    }

    public Task<ImageEditResult> ExecuteAsync(
        ImageEditRequestEnvelope request,
        CancellationToken cancellationToken)
    {
        if (request.Operation != ImageEditOperation.Seg)
        {
            throw new ArgumentException("Seg tool received the wrong operation.", nameof(request));
        }

        Uri? endpoint = request.Endpoint;
        if (endpoint != null
            && !endpoint.AbsolutePath.TrimEnd('/')
                .EndsWith("/v1/segment", StringComparison.OrdinalIgnoreCase))
        {
            UriBuilder builder = new(endpoint)
            {
                Path = endpoint.AbsolutePath.TrimEnd('/') + "/v1/segment",
            };
            endpoint = builder.Uri;
        }

        return _client.ExecuteAsync(request with { Endpoint = endpoint }, cancellationToken);
    }
}
