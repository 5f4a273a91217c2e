/*
 * Contract for running the Upscale image edit operation asynchronously with cancellation.
 */
using Seltalin.Cad.Models.ImageEdit;

namespace Seltalin.Cad.Tools.Upscale;

public interface IUpscaleTool
{
    Task<ImageEditResult> ExecuteAsync(
        ImageEditRequestEnvelope request,
        CancellationToken cancellationToken);
}
