/*
 * Contract for running the Banana image edit operation asynchronously with cancellation.
 */
using Seltalin.Cad.Models.ImageEdit;

namespace Seltalin.Cad.Tools.Banana;

public interface IBananaTool
{
    Task<ImageEditResult> ExecuteAsync(
        ImageEditRequestEnvelope request,
        CancellationToken cancellationToken);
}
