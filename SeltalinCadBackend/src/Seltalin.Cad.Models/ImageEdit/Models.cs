/*
 * Checks that image data is PNG, JPEG or WebP within a byte limit, wraps it as an ImageAsset, and
 * defines the records for an image-edit request and its outcome. Base64 input is length-checked
 * before decoding. It then goes down the byte path, which sniffs the format from the leading bytes
 * and compares it with the declared MIME type.
 */
namespace Seltalin.Cad.Models.ImageEdit;

/// <summary>Validates and normalizes passive image bytes without CAD SDK dependencies.</summary>
public static class ImageAssetCodec {
    public static ImageAsset FromBase64(string encoded, string declaredMimeType, int maxBytes) {
        // Rejects oversized text before decoding, so an overlong string is never expanded into a
        // buffer.
        if (string.IsNullOrWhiteSpace(encoded) || encoded.Length > MaxBase64Characters(maxBytes))
            throw new ArgumentException("Image data is missing or too large.");
        byte[] bytes;
        try { bytes = Convert.FromBase64String(encoded); }
        catch (FormatException exception) { throw new ArgumentException("Image data is not valid base64.", exception); }
        return FromBytes(bytes, declaredMimeType, maxBytes);
    }

    public static ImageAsset FromBytes(byte[] data, string declaredMimeType, int maxBytes) {
        if (data == null || data.Length == 0 || data.Length > maxBytes)
            throw new ArgumentException("Image data is missing or too large.");
        // The format comes only from the leading bytes, and the returned asset carries the
        // detected type. The declared type serves only as a cross-check.
        if (!TryDetectMimeType(data, out string detected))
            throw new ArgumentException("Image format is unsupported.");
        string declared = NormalizeMimeType(declaredMimeType);
        // An empty or whitespace declared type skips the check. Otherwise, after trimming,
        // lowercasing and mapping image/jpg, " IMAGE/JPG " matches JPEG data.
        if (!string.IsNullOrEmpty(declared) && !string.Equals(declared, detected, StringComparison.Ordinal))
            throw new ArgumentException("Image MIME type does not match its bytes.");
        return new ImageAsset(data, detected);
    }

    public static bool TryDetectMimeType(byte[] data, out string mimeType) {
        mimeType = "";
        if (data == null) return false;
        // PNG needs all eight leading bytes and JPEG only three. WebP checks bytes 0-3 and 8-11,
        // skipping bytes 4-7.
        if (data.Length >= 8 && data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47 &&
            data[4] == 0x0D && data[5] == 0x0A && data[6] == 0x1A && data[7] == 0x0A) { mimeType = "image/png"; return true; }
        if (data.Length >= 3 && data[0] == 0xFF && data[1] == 0xD8 && data[2] == 0xFF) { mimeType = "image/jpeg"; return true; }
        if (data.Length >= 12 && data[0] == 0x52 && data[1] == 0x49 && data[2] == 0x46 && data[3] == 0x46 &&
            data[8] == 0x57 && data[9] == 0x45 && data[10] == 0x42 && data[11] == 0x50) { mimeType = "image/webp"; return true; }
        return false;
    }

    /// <summary>
    /// Four characters per started group of three bytes, plus four of slack. For example, maxBytes
    /// 10 gives (12/3)*4+4 = 20, while 10 bytes encode to 16 characters.
    /// </summary>
    public static int MaxBase64Characters(int maxBytes) { return ((maxBytes + 2) / 3) * 4 + 4; }
    private static string NormalizeMimeType(string value) { string v = (value ?? "").Trim().ToLowerInvariant(); return v == "image/jpg" ? "image/jpeg" : v; }
}

public sealed record ImageEditRequestEnvelope(
    ImageEditOperation Operation,
    Uri Endpoint,
    string BearerToken,
    ImageAsset Image,
    string Prompt,
    IReadOnlyDictionary<string, string> Options);

public sealed record SegmentationMask(
    string Id,
    string Label,
    int Index,
    double? Score,
    IReadOnlyList<double> BoxXyxy,
    int AreaPixels,
    ImageAsset Image);

public sealed record ImageEditFailure(string Code, string Message);

public sealed record ImageEditResult(
    ImageEditOperation Operation,
    ImageAsset? Image,
    IReadOnlyList<SegmentationMask> Masks,
    ImageEditFailure? Error) {
    /// <summary>
    /// Success means exactly that Error is null; Image may still be null.
    /// </summary>
    public bool Ok => Error is null;

    /// <summary>
    /// A null mask list is replaced with an empty one, so Masks is never null.
    /// </summary>
    public static ImageEditResult Success(ImageEditOperation operation, ImageAsset? image, IReadOnlyList<SegmentationMask>? masks = null) =>
        new(operation, image, masks ?? Array.Empty<SegmentationMask>(), null);

    public static ImageEditResult Failed(ImageEditOperation operation, string code, string message) =>
        new(operation, null, Array.Empty<SegmentationMask>(), new ImageEditFailure(code, message));
}
