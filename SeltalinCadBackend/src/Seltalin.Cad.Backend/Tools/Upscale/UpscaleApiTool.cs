/*
 * Runs upscale requests. It rejects any other operation and passes the request unchanged to a
 * BoundedImageApiClient over the injected HttpClient. That client refuses any upscale options and
 * needs either an image reply or a JSON image field.
 */
using Seltalin.Cad.Models.ImageEdit;
using Seltalin.Cad.Tools.Shared;

namespace Seltalin.Cad.Tools.Upscale;

public sealed class UpscaleApiTool : IUpscaleTool
{
    private readonly BoundedImageApiClient _client;

    public UpscaleApiTool(HttpClient httpClient)
    {
        _client = new BoundedImageApiClient(httpClient);
    }

    public Task<ImageEditResult> ExecuteAsync(
        ImageEditRequestEnvelope request,
        CancellationToken cancellationToken)
    {
        // The check runs before any validation or HTTP traffic in the shared client.
        if (request.Operation != ImageEditOperation.Upscale)
        {
            throw new ArgumentException(
                "Upscale tool received the wrong operation.",
                nameof(request));
        }

        return _client.ExecuteAsync(request, cancellationToken);
    }
}
