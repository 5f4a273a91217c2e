using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Seltalin.Cad.Models.ImageEdit;

namespace Seltalin.Cad.Tools.Shared;

internal sealed class BoundedImageApiClient
{
    /// <summary>
    /// Cap on the raw HTTP body, checked both against Content-Length and while streaming.
    /// </summary>
    private const long MaxResponseBytes = ImageAssetLimits.MaxHttpResponseBytes;
    /// <summary>
    /// Cap on a single decoded image and also on the sum of all images decoded from one JSON
    /// response.
    /// </summary>
    private const int MaxImageBytes = ImageAssetLimits.MaxOutputBytes;
    /// <summary>
    /// Applied through a linked token source, so it runs alongside the caller's cancellation rather
    /// than replacing it.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromMinutes(3);
    private readonly HttpClient _httpClient;

    public BoundedImageApiClient(HttpClient httpClient)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
    }

    /// <summary>
    /// The endpoint and image are checked before the payload is built, and option validation inside
    /// BuildPayload also throws before sending. A bad request therefore fails without network
    /// traffic.
    /// </summary>
    public async Task<ImageEditResult> ExecuteAsync(
        ImageEditRequestEnvelope request,
        CancellationToken cancellationToken)
    {
        ValidateEndpoint(request.Endpoint);

        if (request.Image == null)
        {
            throw new ImageEditToolException("invalid_request", "Choose an image and try again.");
        }

        byte[] payload = BuildPayload(request);
        using HttpRequestMessage message = new(HttpMethod.Post, request.Endpoint)
        {
            Content = new ByteArrayContent(payload),
        };

        // ByteArrayContent carries no content type of its own, so the JSON type with UTF-8 charset
        // is set here.
        message.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json")
        {
            CharSet = "utf-8",
        };
        // Both JSON and images are accepted, matching the two reply shapes handled below.
        message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("image/*"));

        // The Authorization header is added only for a non-blank token; otherwise no credentials
        // are sent.
        if (!string.IsNullOrWhiteSpace(request.BearerToken))
        {
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", request.BearerToken);
        }

        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The linked source fires on whichever comes first, the caller's cancellation or the
        // timeout; the catch below tells them apart.
        timeout.CancelAfter(RequestTimeout);

        try
        {
            using HttpResponseMessage response = await _httpClient
                .SendAsync(message, HttpCompletionOption.ResponseHeadersRead, timeout.Token)
                .ConfigureAwait(false);

            // ResponseHeadersRead lets a failing status be reported without ever reading the body.
            if (!response.IsSuccessStatusCode)
            {
                throw new ImageEditToolException(
                    "upstream_error",
                    $"The Image Edit service returned HTTP {(int)response.StatusCode}.");
            }

            // The whole body is read, within the cap, before the media type decides how to
            // interpret it.
            byte[] body = await ReadBoundedAsync(response.Content, timeout.Token).ConfigureAwait(false);
            // A missing Content-Type gives an empty string, which falls through to JSON parsing.
            string mediaType = response.Content.Headers.ContentType?.MediaType ?? "";

            if (mediaType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
            {
                ImageAsset image = CreateOutputImage(body, mediaType);
                // Segmentation must answer in JSON, so a bare image reply is an error for Seg.
                // Other operations get a success with no masks.
                return request.Operation == ImageEditOperation.Seg
                    ? throw new ImageEditToolException(
                        "invalid_response",
                        "The segmentation service returned an invalid response.")
                    : ImageEditResult.Success(request.Operation, image, null);
            }

            return ParseJsonResponse(request.Operation, body);
        }
        catch (ImageEditToolException)
        {
            // Errors already mapped to a code pass through unchanged, so the generic handlers
            // below do not rewrap them.
            throw;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Cancellation counts as a timeout only when the caller's own token was not cancelled.
            // If the caller cancelled, the OperationCanceledException propagates as is.
            throw new ImageEditToolException("timeout", "The Image Edit service did not respond in time.");
        }
        catch (HttpRequestException)
        {
            // Connection and protocol failures from SendAsync map to service_unavailable.
            throw new ImageEditToolException("service_unavailable", "The Image Edit service could not be reached.");
        }
        catch (IOException)
        {
            // IO errors while streaming the body are treated as an interrupted connection.
            throw new ImageEditToolException(
                "service_unavailable",
                "The Image Edit service connection was interrupted.");
        }
    }

    private static void ValidateEndpoint(Uri? endpoint)
    {
        if (endpoint == null
            || !endpoint.IsAbsoluteUri
            || (endpoint.Scheme != Uri.UriSchemeHttp && endpoint.Scheme != Uri.UriSchemeHttps)
            || !string.IsNullOrEmpty(endpoint.UserInfo)
            || !string.IsNullOrEmpty(endpoint.Fragment)
            || (endpoint.Scheme == Uri.UriSchemeHttp && !endpoint.IsLoopback))
        {
            throw new ImageEditToolException(
                "invalid_request",
                "The Image Edit service endpoint is invalid.");
        }
    }

    /// <summary>
    /// Non-segmentation requests become {operation, image, prompt, options}; the image is non-null
    /// here because ExecuteAsync checked it first. Options are validated before any writing starts.
    /// </summary>
    private static byte[] BuildPayload(ImageEditRequestEnvelope request)
    {
        if (request.Operation == ImageEditOperation.Seg)
        {
            return BuildSegmentationPayload(request);
        }

        IReadOnlyDictionary<string, string> options = ValidatedGenericOptions(request);
        using MemoryStream stream = new();
        using Utf8JsonWriter writer = new(
            stream,
            new JsonWriterOptions { Indented = false });

        writer.WriteStartObject();
        writer.WriteString("operation", OperationName(request.Operation));
        writer.WritePropertyName("image");
        WriteImage(writer, request.Image!);
        // A null prompt is sent as an empty string rather than being omitted.
        writer.WriteString("prompt", request.Prompt ?? "");
        writer.WritePropertyName("options");
        writer.WriteStartObject();

        // Keys are written in ordinal order, so the same options always produce the same bytes.
        foreach (KeyValuePair<string, string> item in options.OrderBy(
                     item => item.Key,
                     StringComparer.Ordinal))
        {
            writer.WriteString(item.Key, item.Value ?? "");
        }

        writer.WriteEndObject();
        writer.WriteEndObject();
        // Utf8JsonWriter buffers its output, so it must be flushed before the stream is copied
        // out.
        writer.Flush();
        return stream.ToArray();
    }

    /// <summary>
    /// A null dictionary counts as empty. Upscale must have no options at all. Every other
    /// operation that reaches here may only use resolution (at most 64 characters, null treated as
    /// empty) and aspectRatio; any other key fails the whole request.
    /// </summary>
    private static IReadOnlyDictionary<string, string> ValidatedGenericOptions(
        ImageEditRequestEnvelope request)
    {
        IReadOnlyDictionary<string, string> options = request.Options ?? new Dictionary<string, string>();
        if (request.Operation == ImageEditOperation.Upscale)
        {
            if (options.Count > 0)
            {
                throw new ImageEditToolException(
                    "invalid_request",
                    "Upscale options are not supported by the v1 API contract.");
            }

            return options;
        }

        foreach (KeyValuePair<string, string> item in options)
        {
            if (item.Key == "resolution")
            {
                if ((item.Value ?? "").Length > 64)
                {
                    throw InvalidBananaOptions();
                }

                continue;
            }

            if (item.Key == "aspectRatio")
            {
                // Matching is exact and case-sensitive, so "Square" or a null value is rejected.
                bool valid = item.Value is "original"
                    or "landscape"
                    or "square"
                    or "portrait";
                if (!valid)
                {
                    throw InvalidBananaOptions();
                }

                continue;
            }

            throw InvalidBananaOptions();
        }

        return options;
    }

    private static ImageEditToolException InvalidBananaOptions()
    {
        return new ImageEditToolException(
            "invalid_request",
            "Banana options do not match the v1 API contract.");
    }

    /// <summary>
    /// Validates the prompt and options, then writes {image:{media_type,data_base64},
    /// prompt:{text,boxes}, confidence_threshold, max_results, outputs:{instances,union_mask}}.
    /// This body uses media_type where the generic body uses mime_type.
    /// </summary>
    private static byte[] BuildSegmentationPayload(ImageEditRequestEnvelope request)
    {
        // The prompt is trimmed before the length check, so a whitespace-only prompt is rejected
        // and "  cat  " is sent as "cat".
        string prompt = (request.Prompt ?? "").Trim();
        if (string.IsNullOrEmpty(prompt) || prompt.Length > 256)
        {
            throw new ImageEditToolException(
                "invalid_request",
                "Segmentation needs a text prompt of 256 characters or fewer.");
        }

        // Defaults to 0.50 and must lie within 0 to 1 inclusive.
        double threshold = ReadDoubleOption(
            request.Options,
            "confidence_threshold",
            0.50,
            0,
            1);

        // Defaults to 16 and must be between 1 and ImageAssetLimits.MaxOutputCount.
        int maxResults = ReadIntOption(request.Options, "max_results", 16, 1, ImageAssetLimits.MaxOutputCount);
        bool includeInstances = ReadBooleanOption(request.Options, "instances", true);
        bool includeUnion = ReadBooleanOption(request.Options, "union_mask", true);
        // Both outputs default to true, but at least one must stay enabled.
        if (!includeInstances && !includeUnion)
        {
            throw new ImageEditToolException(
                "invalid_request",
                "Enable instance masks, the union mask, or both.");
        }

        using MemoryStream stream = new();
        using Utf8JsonWriter writer = new(
            stream,
            new JsonWriterOptions { Indented = false });

        writer.WriteStartObject();

        writer.WritePropertyName("image");
        writer.WriteStartObject();
        writer.WriteString("media_type", request.Image.MimeType);
        writer.WriteBase64String("data_base64", request.Image.Data);
        writer.WriteEndObject();

        writer.WritePropertyName("prompt");
        writer.WriteStartObject();
        writer.WriteString("text", prompt);
        // An empty boxes array is always sent, so only the text prompt guides segmentation.
        writer.WritePropertyName("boxes");
        writer.WriteStartArray();
        writer.WriteEndArray();
        writer.WriteEndObject();

        writer.WriteNumber("confidence_threshold", threshold);
        writer.WriteNumber("max_results", maxResults);
        writer.WritePropertyName("outputs");
        writer.WriteStartObject();
        writer.WriteBoolean("instances", includeInstances);
        writer.WriteBoolean("union_mask", includeUnion);
        writer.WriteEndObject();

        writer.WriteEndObject();
        writer.Flush();
        return stream.ToArray();
    }

    /// <summary>
    /// Writes the generic image object; WriteBase64String emits the bytes as standard Base64 text.
    /// </summary>
    private static void WriteImage(Utf8JsonWriter writer, ImageAsset image)
    {
        writer.WriteStartObject();
        writer.WriteString("mime_type", image.MimeType);
        writer.WriteBase64String("data_base64", image.Data);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Rejects early when Content-Length exceeds the cap, then copies in 81920-byte chunks. The
    /// running total is checked before each write, so a missing or wrong Content-Length can never
    /// make the buffer grow past MaxResponseBytes.
    /// </summary>
    private static async Task<byte[]> ReadBoundedAsync(
        HttpContent content,
        CancellationToken cancellationToken)
    {
        long? declaredLength = content.Headers.ContentLength;
        if (declaredLength.HasValue && declaredLength.Value > MaxResponseBytes)
        {
            throw new ImageEditToolException(
                "response_too_large",
                "The Image Edit service returned too much data.");
        }

        await using Stream source = await content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using MemoryStream output = new();
        byte[] buffer = new byte[81920];

        while (true)
        {
            int read = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken)
                .ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }

            // A body of exactly MaxResponseBytes is accepted; one byte more fails.
            if (output.Length + read > MaxResponseBytes)
            {
                throw new ImageEditToolException(
                    "response_too_large",
                    "The Image Edit service returned too much data.");
            }

            output.Write(buffer, 0, read);
        }

        return output.ToArray();
    }

    /// <summary>
    /// A non-object root or an explicit ok:false fails. Segmentation goes to
    /// ParseSegmentationResponse; other operations read an optional image plus optional masks or
    /// layers. Malformed JSON and data errors, including the ArgumentException from ReadImage,
    /// become invalid_response through the catch below.
    /// </summary>
    private static ImageEditResult ParseJsonResponse(ImageEditOperation operation, byte[] body)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(body);
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return InvalidResponse(operation);
            }

            // Only a literal false counts; a missing ok or ok:true carries on.
            if (root.TryGetProperty("ok", out JsonElement ok)
                && ok.ValueKind == JsonValueKind.False)
            {
                throw new ImageEditToolException(
                    "upstream_error",
                    "The Image Edit service could not complete the request.");
            }

            if (operation == ImageEditOperation.Seg)
            {
                return ParseSegmentationResponse(root);
            }

            // One running total covers the main image and every mask.
            int aggregateBytes = 0;
            ImageAsset? image = null;
            if (root.TryGetProperty("image", out JsonElement imageElement))
            {
                image = ReadImage(imageElement, ref aggregateBytes);
            }

            var masks = new List<SegmentationMask>();
            JsonElement maskList = default;
            // masks is used when present; layers is read only when masks is absent.
            if (root.TryGetProperty("masks", out maskList)
                || root.TryGetProperty("layers", out maskList))
            {
                if (maskList.ValueKind != JsonValueKind.Array || maskList.GetArrayLength() > ImageAssetLimits.MaxOutputCount)
                {
                    return InvalidResponse(operation);
                }

                int index = 0;
                foreach (JsonElement item in maskList.EnumerateArray())
                {
                    if (item.ValueKind != JsonValueKind.Object)
                    {
                        return InvalidResponse(operation);
                    }

                    // A mask item may hold its image fields directly, or inside a nested image or
                    // mask object.
                    JsonElement imageValue = item;
                    if (item.TryGetProperty("image", out JsonElement nested)
                        || item.TryGetProperty("mask", out nested))
                    {
                        imageValue = nested;
                    }

                    ImageAsset maskImage = ReadImage(imageValue, ref aggregateBytes);
                    // A missing, blank or overlong id falls back to a 1-based name, so the third
                    // item becomes mask-3; the label then falls back to the id.
                    string id = ReadBoundedString(item, "id", 128) ?? $"mask-{index + 1}";
                    string label = ReadBoundedString(item, "label", 256) ?? id;
                    double? score = null;
                    // Only a JSON number is taken as a score; any other value leaves it null.
                    if (item.TryGetProperty("score", out JsonElement scoreElement)
                        && scoreElement.ValueKind == JsonValueKind.Number
                        && scoreElement.TryGetDouble(out double parsedScore))
                    {
                        score = parsedScore;
                    }

                    // Generic masks carry no bounding box and a zero area.
                    masks.Add(new SegmentationMask(
                        id,
                        label,
                        index,
                        score,
                        Array.Empty<double>(),
                        0,
                        maskImage));
                    index++;
                }
            }

            // Seg has already returned above, so here the result needs a main image and is
            // returned without masks.
            return operation == ImageEditOperation.Seg
                ? masks.Count == 0 ? InvalidResponse(operation) : ImageEditResult.Success(operation, image, masks)
                : image != null ? ImageEditResult.Success(operation, image, null) : InvalidResponse(operation);
        }
        catch (ImageEditToolException)
        {
            throw;
        }
        catch (Exception exception) when (
            exception is JsonException
            or FormatException
            or ArgumentException
            or InvalidOperationException)
        {
            // Only these parse and data exception types are mapped; any other exception propagates
            // unchanged.
            return InvalidResponse(operation);
        }
    }

    /// <summary>
    /// Requires an instances array of at most MaxOutputCount objects. Each needs an integer index,
    /// a numeric score, a non-negative integer area_pixels, a four-number box_xyxy and a base64
    /// mask object; one bad item fails the whole response. An optional union_mask becomes the
    /// result's main image.
    /// </summary>
    private static ImageEditResult ParseSegmentationResponse(JsonElement root)
    {
        if (!root.TryGetProperty("instances", out JsonElement instanceList)
            || instanceList.ValueKind != JsonValueKind.Array
            || instanceList.GetArrayLength() > ImageAssetLimits.MaxOutputCount)
        {
            return InvalidResponse(ImageEditOperation.Seg);
        }

        int aggregateBytes = 0;
        var masks = new List<SegmentationMask>();
        foreach (JsonElement item in instanceList.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object
                || !item.TryGetProperty("index", out JsonElement indexElement)
                || !indexElement.TryGetInt32(out int sourceIndex)
                || !item.TryGetProperty("score", out JsonElement scoreElement)
                || !scoreElement.TryGetDouble(out double score)
                || !item.TryGetProperty("area_pixels", out JsonElement areaElement)
                || !areaElement.TryGetInt32(out int areaPixels)
                || areaPixels < 0
                || !item.TryGetProperty("box_xyxy", out JsonElement boxElement)
                || boxElement.ValueKind != JsonValueKind.Array
                || boxElement.GetArrayLength() != 4
                || !item.TryGetProperty("mask", out JsonElement maskElement))
            {
                return InvalidResponse(ImageEditOperation.Seg);
            }

            // Each coordinate must be a finite number; the box keeps the service's order.
            var box = new List<double>(4);
            foreach (JsonElement coordinate in boxElement.EnumerateArray())
            {
                if (!coordinate.TryGetDouble(out double value)
                    || double.IsNaN(value)
                    || double.IsInfinity(value))
                {
                    return InvalidResponse(ImageEditOperation.Seg);
                }

                box.Add(value);
            }

            // The mask object must declare encoding "base64" before its data is decoded.
            if (maskElement.ValueKind != JsonValueKind.Object
                || !maskElement.TryGetProperty("encoding", out JsonElement encoding)
                || encoding.GetString() != "base64")
            {
                return InvalidResponse(ImageEditOperation.Seg);
            }

            ImageAsset image = ReadImage(maskElement, ref aggregateBytes);
            // Ids and labels come from the service's index, so index 0 becomes id instance-0 with
            // label Instance 1.
            masks.Add(new SegmentationMask(
                $"instance-{sourceIndex}",
                $"Instance {sourceIndex + 1}",
                sourceIndex,
                score,
                box,
                areaPixels,
                image));
        }

        ImageAsset? union = null;
        // A missing union_mask or an explicit null means no union image.
        if (root.TryGetProperty("union_mask", out JsonElement unionElement)
            && unionElement.ValueKind != JsonValueKind.Null)
        {
            if (unionElement.ValueKind != JsonValueKind.Object
                || !unionElement.TryGetProperty("encoding", out JsonElement encoding)
                || encoding.GetString() != "base64")
            {
                return InvalidResponse(ImageEditOperation.Seg);
            }

            union = ReadImage(unionElement, ref aggregateBytes);
        }

        // An empty instances array is still a success, with at most a union mask.
        return ImageEditResult.Success(ImageEditOperation.Seg, union, masks);
    }

    /// <summary>
    /// Needs an object with a string data_base64. The MIME type comes from mime_type, or else
    /// media_type, and is empty if the found value is not a string. Decoding uses ImageAssetCodec
    /// with the per-image cap, and the decoded size is then added to the shared total.
    /// </summary>
    private static ImageAsset ReadImage(JsonElement element, ref int aggregateBytes)
    {
        if (element.ValueKind != JsonValueKind.Object
            || !element.TryGetProperty("data_base64", out JsonElement data)
            || data.ValueKind != JsonValueKind.String)
        {
            // ParseJsonResponse turns this ArgumentException into invalid_response.
            throw new ArgumentException("Image response is missing data.");
        }

        string mimeType = element.TryGetProperty("mime_type", out JsonElement mime)
            || element.TryGetProperty("media_type", out mime)
            ? mime.ValueKind == JsonValueKind.String ? mime.GetString() ?? "" : ""
            : "";

        ImageAsset image = ImageAssetCodec.FromBase64(data.GetString(), mimeType, MaxImageBytes);
        // Checked arithmetic makes an int overflow throw instead of wrapping to a small total.
        aggregateBytes = checked(aggregateBytes + image.Data.Length);
        // For example, two masks each just over half of MaxImageBytes pass one by one, but the
        // second pushes the total over and fails the response.
        if (aggregateBytes > MaxImageBytes)
        {
            throw new ImageEditToolException(
                "response_too_large",
                "The Image Edit service returned too much image data.");
        }

        return image;
    }

    /// <summary>
    /// An ArgumentException from the codec is reported to callers as an invalid image.
    /// </summary>
    private static ImageAsset CreateOutputImage(byte[] body, string contentType)
    {
        try
        {
            return ImageAssetCodec.FromBytes(body, contentType, MaxImageBytes);
        }
        catch (ArgumentException)
        {
            throw new ImageEditToolException(
                "invalid_response",
                "The Image Edit service returned an invalid image.");
        }
    }

    /// <summary>
    /// Returns the trimmed string, or null when the property is missing, not a string, blank or
    /// longer than maxLength after trimming, so callers can fall back to defaults.
    /// </summary>
    private static string? ReadBoundedString(
        JsonElement parent,
        string name,
        int maxLength)
    {
        if (!parent.TryGetProperty(name, out JsonElement value)
            || value.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        string? text = value.GetString()?.Trim();
        return string.IsNullOrEmpty(text) || text.Length > maxLength ? null : text;
    }

    /// <summary>
    /// Always throws. The return type lets callers write it as a return value or inside a
    /// conditional expression.
    /// </summary>
    private static ImageEditResult InvalidResponse(ImageEditOperation operation)
    {
        throw new ImageEditToolException(
            "invalid_response",
            "The Image Edit service returned an invalid response.");
    }

    /// <summary>
    /// A missing key or a null dictionary gives the fallback. A present key with an unparsable,
    /// non-finite or out-of-range value fails the request. Parsing uses the invariant culture, so
    /// "0.5" is accepted and "0,5" is not.
    /// </summary>
    private static double ReadDoubleOption(
        IReadOnlyDictionary<string, string>? options,
        string name,
        double fallback,
        double minimum,
        double maximum)
    {
        if (options == null || !options.TryGetValue(name, out string? value))
        {
            return fallback;
        }

        if (!double.TryParse(
                value,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out double parsed)
            || double.IsNaN(parsed)
            || double.IsInfinity(parsed)
            || parsed < minimum
            || parsed > maximum)
        {
            throw new ImageEditToolException(
                "invalid_request",
                "Segmentation option " + name + " is invalid.");
        }

        return parsed;
    }

    /// <summary>
    /// Follows the same rules as ReadDoubleOption for integers. For max_results, "0" fails because
    /// the minimum is 1, and "4.0" fails because it is not an integer.
    /// </summary>
    private static int ReadIntOption(
        IReadOnlyDictionary<string, string>? options,
        string name,
        int fallback,
        int minimum,
        int maximum)
    {
        if (options == null || !options.TryGetValue(name, out string? value))
        {
            return fallback;
        }

        if (!int.TryParse(
                value,
                System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture,
                out int parsed)
            || parsed < minimum
            || parsed > maximum)
        {
            throw new ImageEditToolException(
                "invalid_request",
                "Segmentation option " + name + " is invalid.");
        }

        return parsed;
    }

    /// <summary>
    /// bool.TryParse accepts true or false in any letter case with surrounding whitespace, but not
    /// 1, 0 or yes.
    /// </summary>
    private static bool ReadBooleanOption(
        IReadOnlyDictionary<string, string>? options,
        string name,
        bool fallback)
    {
        if (options == null || !options.TryGetValue(name, out string? value))
        {
            return fallback;
        }

        if (!bool.TryParse(value, out bool parsed))
        {
            throw new ImageEditToolException(
                "invalid_request",
                "Segmentation option " + name + " is invalid.");
        }

        return parsed;
    }
    /// <summary>
    /// Gives the wire name for the generic payload's operation field; an undefined enum value
    /// throws.
    /// </summary>
    internal static string OperationName(ImageEditOperation operation)
    {
        return operation switch
        {
            ImageEditOperation.Banana => "banana",
            ImageEditOperation.Seg => "seg",
            ImageEditOperation.Upscale => "upscale",
            _ => throw new ArgumentOutOfRangeException(nameof(operation)),
        };
    }
}
