/*
 * Contract for running the Seg image edit operation with cancellation.
 */
using Seltalin.Cad.Models.ImageEdit;

namespace Seltalin.Cad.Tools.Seg;

public interface ISegTool
{
    Task<ImageEditResult> ExecuteAsync(
        ImageEditRequestEnvelope request,
        CancellationToken cancellationToken);
}
