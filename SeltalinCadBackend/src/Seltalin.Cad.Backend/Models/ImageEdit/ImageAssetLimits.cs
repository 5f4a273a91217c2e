/*
 * Byte and count limits for image assets; inputs cap at 8 MiB.
 */
using Newtonsoft.Json;

namespace Seltalin.Cad.Models.ImageEdit;

public static class ImageAssetLimits
{
    public const int MaxInputBytes = 8 * 1024 * 1024;
    public const int MaxOutputBytes = 8 * 1024 * 1024;
    public const int MaxOutputCount = 30;
    public const int MaxHttpResponseBytes = 48 * 1024 * 1024;
}
