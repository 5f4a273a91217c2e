/*
 * Checks an image-edit request, sends it to the banana, segmentation or upscale tool that its
 * operation names, and returns that tool's result. Missing configuration, a missing image, tool
 * errors, cancellation and unexpected exceptions all become ImageEditResult.Failed with a short
 * code and a user-facing message; only a null request throws.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Seltalin.Cad.Models.ImageEdit;
using Seltalin.Cad.Tools.Banana;
using Seltalin.Cad.Tools.Shared;
using Seltalin.Cad.Tools.Seg;
using Seltalin.Cad.Tools.Upscale;

namespace Seltalin.Cad.Service.ImageEdit;

public sealed class ImageEditService
{
    private readonly IBananaTool _banana;
    private readonly ISegTool _seg;
    private readonly IUpscaleTool _upscale;

    public ImageEditService(IBananaTool banana, ISegTool seg, IUpscaleTool upscale)
    {
        _banana = banana ?? throw new ArgumentNullException(nameof(banana));
        _seg = seg ?? throw new ArgumentNullException(nameof(seg));
        _upscale = upscale ?? throw new ArgumentNullException(nameof(upscale));
    }

    public async Task<ImageEditResult> ExecuteAsync(
        ImageEditRequestEnvelope request,
        CancellationToken cancellationToken = default)
    {
        if (request is null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        // The endpoint is checked before the image, so a request with neither reports
        // not_configured rather than invalid_request.
        if (request.Endpoint is null)
        {
            return ImageEditResult.Failed(request.Operation, "not_configured", NotConfiguredMessage(request.Operation));
        }

        if (request.Image is null)
        {
            return ImageEditResult.Failed(request.Operation, "invalid_request", "Choose an image and try again.");
        }

        try
        {
            // Each tool call is awaited inside the switch, so its exceptions are caught by the
            // handlers below; an operation value outside the three known ones fails as
            // invalid_request without calling any tool.
            return request.Operation switch
            {
                ImageEditOperation.Banana => await _banana.ExecuteAsync(request, cancellationToken),
                ImageEditOperation.Seg => await _seg.ExecuteAsync(request, cancellationToken),
                ImageEditOperation.Upscale => await _upscale.ExecuteAsync(request, cancellationToken),
                _ => ImageEditResult.Failed(request.Operation, "invalid_request", "Image Edit operation is invalid.")
            };
        }
        catch (ImageEditToolException exception)
        {
            return ImageEditResult.Failed(request.Operation, exception.Code, exception.PublicMessage);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // This is reached only when the caller's token was cancelled; a cancellation exception
            // raised any other way falls to the general handler and returns request_failed.
            return ImageEditResult.Failed(request.Operation, "cancelled", "The Image Edit request was cancelled.");
        }
        catch (Exception)
        {
            // The exception details are dropped, so only this fixed message reaches the caller.
            return ImageEditResult.Failed(request.Operation, "request_failed", "Image Edit could not complete the request.");
        }
    }

    /// <summary>
    /// Operation values without a named tool get the generic message.
    /// </summary>
    private static string NotConfiguredMessage(ImageEditOperation operation)
    {
        return operation switch
        {
            ImageEditOperation.Banana => "Banana API is not configured.",
            ImageEditOperation.Seg => "Segmentation API is not configured.",
            ImageEditOperation.Upscale => "Upscale API is not configured.",
            _ => "Image Edit API is not configured."
        };
    }
}
