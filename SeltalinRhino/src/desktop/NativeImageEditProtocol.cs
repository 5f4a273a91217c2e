/*
 * Defines the message contract between the web image editor and the native host: checking page
 * messages, building the editor URL, generating JavaScript that requests export items and reports
 * save results, and parsing exported items into byte arrays. Parsing is all-or-nothing: one bad
 * item rejects the whole payload. Export ids are restricted to 1–128 ASCII letters, digits, '_' or
 * '-' wherever they are accepted or embedded in script. Each item needs an allowed mime and
 * extension pair, a base64 data URL whose characters, padding and declared byte count agree, and
 * leading signature bytes matching its mime, with at most 32 items and 64 MiB in total.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Seltalin.Desktop;

/// <summary>
/// Built by TryParseSaveRequest only after the id matches ExportIdPattern.
/// </summary>
internal sealed class NativeImageEditSaveRequest(string exportId)
{
    public string ExportId { get; } = exportId;
}

/// <summary>
/// When built by TryParseItem, the name is already sanitized, the extension normalized and the data
/// decoded and verified.
/// </summary>
internal sealed class NativeImageEditExportItem(
    string suggestedName,
    string mimeType,
    string extension,
    byte[] data)
{
    public string SuggestedName { get; } = suggestedName;
    public string MimeType { get; } = mimeType;
    public string Extension { get; } = extension;
    public byte[] Data { get; } = data;
}

internal sealed class NativeImageEditExportPayload(
    string exportId,
    IReadOnlyList<NativeImageEditExportItem> items)
{
    public string ExportId { get; } = exportId;
    public IReadOnlyList<NativeImageEditExportItem> Items { get; } = items;
}

internal static class NativeImageEditProtocol
{
    /// <summary>
    /// Anchored at both ends, so no dot, slash or quote can occur and the id can be placed in
    /// script as a plain string literal.
    /// </summary>
    private static readonly Regex ExportIdPattern = new("^[A-Za-z0-9_-]{1,128}$", RegexOptions.CultureInvariant);
    internal const int MaxBridgeMessageLength = 64 * 1024;
    /// <summary>
    /// Applies to each item and to the running total of a whole payload.
    /// </summary>
    internal const int MaxExportBytes = 64 * 1024 * 1024;
    internal const int MaxExportItems = 32;
    /// <summary>
    /// Length cap on the raw script result, checked before any JSON parsing.
    /// </summary>
    private const int MaxExportResultCharacters = 90 * 1024 * 1024;

    /// <summary>
    /// True only for a JSON object whose "type" is a string equal to expectedType. Blank, oversized
    /// or non-JSON input returns false, and so do non-object roots and {"type":1}.
    /// </summary>
    public static bool HasMessageType(string? message, string expectedType)
    {
        if (string.IsNullOrWhiteSpace(message)
            || string.IsNullOrWhiteSpace(expectedType)
            || message.Length > MaxBridgeMessageLength)
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(message);
            var root = document.RootElement;
            return root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("type", out var type)
                && type.ValueKind == JsonValueKind.String
                && type.GetString() == expectedType;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    public static Uri BuildEditorUri(Uri backendUiUri)
    {
        if (backendUiUri is null) throw new ArgumentNullException(nameof(backendUiUri));
        // Scheme, host and port come from the backend; path, query and fragment are replaced. For
        // example, a backend at port 18792 yields /image-edit.html?native=1&request= followed by
        // 32 hex digits, which differ on every call.
        var builder = new UriBuilder(backendUiUri)
        {
            Path = "/image-edit.html",
            Query = $"native=1&request={Guid.NewGuid():N}",
            Fragment = "",
        };
        return builder.Uri;
    }

    public static bool TryParseSaveRequest(string? message, out NativeImageEditSaveRequest? request)
    {
        request = null;
        if (!HasMessageType(message, "image_edit_save_as")) return false;
        try
        {
            // HasMessageType has already confirmed that message is non-null parseable JSON.
            using var document = JsonDocument.Parse(message!);
            var root = document.RootElement;
            // A string version such as "1" makes TryGetInt32 throw InvalidOperationException,
            // which the catch turns into false.
            if (!root.TryGetProperty("version", out var version)
                || !version.TryGetInt32(out var numericVersion)
                || numericVersion != 1
                || !root.TryGetProperty("exportId", out var exportId)
                || exportId.ValueKind != JsonValueKind.String)
            {
                return false;
            }
            var id = exportId.GetString() ?? "";
            if (!ExportIdPattern.IsMatch(id)) return false;
            request = new NativeImageEditSaveRequest(id);
            return true;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            return false;
        }
    }

    public static string BuildExportScript(string exportId)
    {
        if (string.IsNullOrEmpty(exportId) || !ExportIdPattern.IsMatch(exportId)) throw new ArgumentException("Invalid export id.", nameof(exportId));
        // Serializing yields a quoted JSON string literal, which is also a valid JavaScript string
        // literal.
        var jsExportId = JsonSerializer.Serialize(exportId);
        // The script starts with return, so it has to run as a function body; the page result is
        // stringified JSON, which TryParseExportPayload later unwraps.
        return $"return JSON.stringify(window.seltalinImageEdit.exportItems({{exportId:{jsExportId}}}));";
    }

    public static string BuildNotifyScript(string exportId, string status)
    {
        if (string.IsNullOrEmpty(exportId) || !ExportIdPattern.IsMatch(exportId)) throw new ArgumentException("Invalid export id.", nameof(exportId));
        if (status is not ("ok" or "cancelled" or "error")) throw new ArgumentException("Invalid save status.", nameof(status));
        var jsExportId = JsonSerializer.Serialize(exportId);
        var jsStatus = JsonSerializer.Serialize(status);
        // Returns quietly when the page API is absent, and the finally makes releaseExport run
        // even if notifySaveResult throws.
        return "(()=>{const api=window.seltalinImageEdit;if(!api)return;" +
            $"try{{api.notifySaveResult({{exportId:{jsExportId},status:{jsStatus}}});}}" +
            $"finally{{api.releaseExport({jsExportId});}}}})()";
    }

    public static bool TryParseExportPayload(
        string? rawResult,
        string expectedExportId,
        out NativeImageEditExportPayload? payload)
    {
        payload = null;
        if (string.IsNullOrWhiteSpace(rawResult)
            || rawResult.Length > MaxExportResultCharacters
            || string.IsNullOrWhiteSpace(expectedExportId)
            || !ExportIdPattern.IsMatch(expectedExportId)
            || !TryNormalizeExportJson(rawResult, out var json))
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            // ok must be literal true, exportId must equal the expected id ordinally, and items
            // must be an array of 1 to 32 entries.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("version", out var versionElement)
                || !versionElement.TryGetInt32(out var version)
                || version != 1
                || !root.TryGetProperty("ok", out var okElement)
                || okElement.ValueKind != JsonValueKind.True
                || !root.TryGetProperty("exportId", out var exportIdElement)
                || exportIdElement.ValueKind != JsonValueKind.String
                || exportIdElement.GetString() != expectedExportId
                || !root.TryGetProperty("items", out var itemsElement)
                || itemsElement.ValueKind != JsonValueKind.Array
                || itemsElement.GetArrayLength() is < 1 or > MaxExportItems)
            {
                return false;
            }

            var items = new List<NativeImageEditExportItem>();
            // Passed by ref so each item's cap check includes the bytes of all earlier items.
            var aggregateBytes = 0;
            foreach (var element in itemsElement.EnumerateArray())
            {
                if (!TryParseItem(element, ref aggregateBytes, out var item)) return false;
                items.Add(item!);
            }

            payload = new NativeImageEditExportPayload(expectedExportId, items);
            return true;
        }
        catch (Exception ex) when (ex is JsonException or FormatException or OverflowException or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Accepts JSON object text, a JSON string whose content is the object text, or escaped object
    /// text without outer quotes. Non-string roots pass through unchanged and are rejected later if
    /// they are not objects.
    /// </summary>
    private static bool TryNormalizeExportJson(string rawResult, out string json)
    {
        json = "";
        try
        {
            using var first = JsonDocument.Parse(rawResult);
            json = first.RootElement.ValueKind == JsonValueKind.String
                ? first.RootElement.GetString() ?? ""
                : rawResult;
            return !string.IsNullOrWhiteSpace(json);
        }
        catch (JsonException)
        {
            // Only escaped object text is retried: wrapping {\"version\":1} in quotes parses as a
            // string whose content is {"version":1}.
            if (!rawResult.StartsWith("{\\", StringComparison.Ordinal)
                || !rawResult.EndsWith("}", StringComparison.Ordinal))
            {
                return false;
            }

            try
            {
                using var tunneled = JsonDocument.Parse("\"" + rawResult + "\"");
                if (tunneled.RootElement.ValueKind != JsonValueKind.String) return false;
                json = tunneled.RootElement.GetString() ?? "";
                return !string.IsNullOrWhiteSpace(json);
            }
            catch (JsonException)
            {
                return false;
            }
        }
    }

    private static bool TryParseItem(
        JsonElement element,
        ref int aggregateBytes,
        out NativeImageEditExportItem? item)
    {
        item = null;
        if (element.ValueKind != JsonValueKind.Object
            || !TryReadString(element, "mime", 64, out var mime)
            || !TryReadString(element, "extension", 8, out var providedExtension)
            || !TryReadString(element, "suggestedName", 200, out var suggestedName)
            || !TryReadString(element, "dataUrl", 89_479_509, out var dataUrl)
            || !element.TryGetProperty("byteLength", out var byteLengthElement)
            || !byteLengthElement.TryGetInt32(out var byteLength)
            || byteLength is < 1 or > MaxExportBytes)
        {
            return false;
        }

        if (!TryGetFormat(mime, providedExtension, out var extension)) return false;
        // The prefix must repeat the declared mime exactly, case included.
        var prefix = $"data:{mime};base64,";
        if (!dataUrl.StartsWith(prefix, StringComparison.Ordinal)) return false;
        var encoded = dataUrl[prefix.Length..];
        // Size and length are checked before decoding, so an oversized item is never allocated.
        if (!CanAppendExportBytes(aggregateBytes, byteLength)
            || !HasCanonicalBase64Length(encoded, byteLength)) return false;

        var data = Convert.FromBase64String(encoded);
        // Re-encoding must give back the same text, which rejects non-canonical input such as
        // stray bits in the final padded group.
        if (data.Length != byteLength
            || Convert.ToBase64String(data) != encoded
            || !HasExpectedMagic(data, mime))
        {
            return false;
        }

        // checked throws OverflowException rather than wrapping; the payload parser catches it.
        aggregateBytes = checked(aggregateBytes + data.Length);
        var safeName = SafeSuggestedName(suggestedName, extension);
        item = new NativeImageEditExportItem(safeName, mime, extension, data);
        return true;
    }

    /// <summary>
    /// Written as a subtraction so the sum cannot overflow int. For example, with 60 MiB already
    /// counted, a 5 MiB item fails because 5 &gt; 64 − 60.
    /// </summary>
    internal static bool CanAppendExportBytes(int aggregateBytes, int itemBytes)
        => aggregateBytes >= 0
            && aggregateBytes <= MaxExportBytes
            && itemBytes > 0
            && itemBytes <= MaxExportBytes - aggregateBytes;

    /// <summary>
    /// Requires a length that is a multiple of 4, only A–Z, a–z, 0–9, '+' and '/' before the
    /// padding, and '=' only as the last one or two characters. "QUJD" gives 4/4*3−0 = 3 bytes and
    /// "QUI=" gives 3−1 = 2; "QU===" fails because the third '=' sits outside the padding region.
    /// </summary>
    private static bool HasCanonicalBase64Length(string encoded, int expectedBytes)
    {
        if (string.IsNullOrEmpty(encoded) || encoded.Length % 4 != 0) return false;
        var padding = encoded.EndsWith("==", StringComparison.Ordinal)
            ? 2
            : encoded.EndsWith("=", StringComparison.Ordinal)
                ? 1
                : 0;
        for (var index = 0; index < encoded.Length; index += 1)
        {
            var character = encoded[index];
            var paddingOffset = encoded.Length - padding;
            if (index >= paddingOffset)
            {
                if (character != '=') return false;
                continue;
            }
            var valid = char.IsAsciiLetterOrDigit(character) || character is '+' or '/';
            if (!valid) return false;
        }
        return encoded.Length / 4 * 3 - padding == expectedBytes;
    }

    private static bool TryReadString(
        JsonElement parent,
        string name,
        int maxLength,
        out string value)
    {
        value = "";
        if (!parent.TryGetProperty(name, out var element)
            || element.ValueKind != JsonValueKind.String)
        {
            return false;
        }
        // On a missing or non-string property, value stays empty and false is returned.
        value = element.GetString() ?? "";
        return value.Length > 0 && value.Length <= maxLength;
    }

    private static bool TryGetFormat(string mime, string extension, out string normalizedExtension)
    {
        normalizedExtension = "";
        // The extension comparison ignores case but the mime comparison does not; ".JPEG" with
        // image/jpeg normalizes to ".jpg".
        var suppliedExtension = extension.ToLowerInvariant();
        if (mime == "image/png" && suppliedExtension == ".png") normalizedExtension = ".png";
        else if (mime == "image/jpeg" && suppliedExtension is ".jpg" or ".jpeg") normalizedExtension = ".jpg";
        else if (mime == "application/pdf" && suppliedExtension == ".pdf") normalizedExtension = ".pdf";
        return normalizedExtension.Length > 0;
    }

    private static bool HasExpectedMagic(byte[] data, string mime)
    {
        // Compares each mime's fixed leading signature of 8, 3 or 5 bytes; an unknown mime or
        // shorter data returns false.
        return mime switch
        {
            "image/png" => data.Length >= 8 && data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47
                && data[4] == 0x0D && data[5] == 0x0A && data[6] == 0x1A && data[7] == 0x0A,
            "image/jpeg" => data.Length >= 3 && data[0] == 0xFF && data[1] == 0xD8 && data[2] == 0xFF,
            "application/pdf" => data.Length >= 5 && data[0] == 0x25 && data[1] == 0x50 && data[2] == 0x44
                && data[3] == 0x46 && data[4] == 0x2D,
            _ => false,
        };
    }

    private static string SafeSuggestedName(string value, string extension)
    {
        // Backslashes become slashes before GetFileName, so "..\dir\photo" reduces to "photo" on
        // any platform.
        var name = Path.GetFileName(value.Trim().Replace('\\', '/'));
        foreach (var invalid in Path.GetInvalidFileNameChars()) name = name.Replace(invalid, '-');
        name = name.Trim().TrimEnd('.');
        if (string.IsNullOrWhiteSpace(name)) name = "image-edit" + extension;
        // Any other extension is swapped rather than appended: "photo" becomes "photo.png", and
        // "image.jpeg" with ".jpg" becomes "image.jpg".
        if (!name.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
            name = Path.GetFileNameWithoutExtension(name) + extension;
        // The prefix turns a reserved device name such as "CON.png" into "image-edit-CON.png".
        if (IsWindowsDeviceName(name)) name = "image-edit-" + name;
        // Over 180 characters, the stem is cut to its first 160 characters and the extension
        // re-added.
        if (name.Length > 180) name = Path.GetFileNameWithoutExtension(name)[..160] + extension;
        return name;
    }

    private static bool IsWindowsDeviceName(string fileName)
    {
        var dot = fileName.IndexOf('.');
        // The stem runs to the first dot with trailing spaces and dots trimmed, so "nul .txt"
        // checks "nul".
        var stem = (dot < 0 ? fileName : fileName[..dot]).TrimEnd(' ', '.');
        if (stem.Equals("CON", StringComparison.OrdinalIgnoreCase)
            || stem.Equals("PRN", StringComparison.OrdinalIgnoreCase)
            || stem.Equals("AUX", StringComparison.OrdinalIgnoreCase)
            || stem.Equals("NUL", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        // Matches COM or LPT followed by one digit from 1 to 9 in any case: "lpt3.txt" is
        // reserved, but "COM10" and "COM0" are not.
        return stem.Length == 4
            && (stem[..3].Equals("COM", StringComparison.OrdinalIgnoreCase)
                || stem[..3].Equals("LPT", StringComparison.OrdinalIgnoreCase))
            && stem[3] is >= '1' and <= '9';
    }
}
