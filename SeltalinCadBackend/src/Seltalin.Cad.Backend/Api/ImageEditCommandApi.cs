/*
 * Turns a loosely typed JSON parameter object into a checked image edit request, runs it through
 * the image edit service and turns the result back into JSON. ExecuteAsync checks fields in a
 * fixed order: operation, endpoint and bearer token, then image, prompt and options. It returns at
 * the first problem with an ok=false object and an invalid_request code. When no endpoint is
 * given, the service is still called, but the image, prompt and options are never read and the
 * token is not passed on. Serialize builds success and service-failure responses, and its error
 * objects match the shape that Failure builds.
 */
using Newtonsoft.Json.Linq;
using Seltalin.Cad.Models.ImageEdit;
using Seltalin.Cad.Service.ImageEdit;
using System.Globalization;

namespace Seltalin.Cad.Api;

public sealed class ImageEditCommandApi
{
    /// <summary>
    /// The prompt limit counts UTF-16 characters, not bytes.
    /// </summary>
    private const int MaxPromptLength = 32000;
    private const int MaxBearerLength = 8192;
    /// <summary>
    /// Options allow at most 64 properties, with keys of up to 128 characters that are not blank
    /// and values of up to 4096 characters after conversion to text.
    /// </summary>
    private const int MaxOptions = 64;
    private const int MaxOptionKeyLength = 128;
    private const int MaxOptionValueLength = 4096;
    private readonly ImageEditService _service;

    public ImageEditCommandApi(ImageEditService service)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
    }

    public async Task<JObject> ExecuteAsync(
        JObject? parameters,
        CancellationToken cancellationToken = default)
    {
        parameters ??= new JObject();
        // A bad operation fails before anything else, with an empty operation name because none is
        // known.
        if (!TryReadOperation(parameters.Value<string>("operation"), out var operation))
        {
            return Failure(string.Empty, "invalid_request", "Image Edit operation is invalid.");
        }

        Uri? endpoint = null;
        var endpointText = parameters.Value<string>("endpoint")?.Trim();
        // Absent or whitespace-only endpoint text skips parsing and leaves endpoint null.
        if (!string.IsNullOrEmpty(endpointText) && !TryReadEndpoint(endpointText, out endpoint))
        {
            return Failure(OperationName(operation), "invalid_request", "The Image Edit service endpoint is invalid.");
        }

        // The token is checked even when there is no endpoint, so a malformed token fails either
        // way; an empty token passes.
        var bearerToken = parameters.Value<string>("bearer_token") ?? string.Empty;
        if (bearerToken.Length > MaxBearerLength ||
            bearerToken.Contains('\r') ||
            bearerToken.Contains('\n') ||
            !IsValidBearerToken(bearerToken))
        {
            return Failure(OperationName(operation), "invalid_request", "The Image Edit service credential is invalid.");
        }

        // With no endpoint, a bad image, long prompt or bad options cannot fail the call.
        if (endpoint is null)
        {
            var absentRequest = new ImageEditRequestEnvelope(
                operation,
                Endpoint: null,
                string.Empty,
                Image: null,
                Prompt: "",
                Options: new Dictionary<string, string>());
            return Serialize(await _service.ExecuteAsync(absentRequest, cancellationToken));
        }

        if (!TryReadImage(parameters, out var image, out var imageError))
        {
            return Failure(OperationName(operation), "invalid_request", imageError);
        }

        var prompt = parameters.Value<string>("prompt") ?? string.Empty;
        if (prompt.Length > MaxPromptLength)
        {
            return Failure(OperationName(operation), "invalid_request", "Image Edit prompt is too long.");
        }

        if (!TryReadOptions(parameters["options"], out var options, out var optionsError))
        {
            return Failure(OperationName(operation), "invalid_request", optionsError);
        }

        var request = new ImageEditRequestEnvelope(
            operation,
            endpoint,
            bearerToken,
            image,
            prompt,
            options);
        return Serialize(await _service.ExecuteAsync(request, cancellationToken));
    }

    /// <summary>
    /// Takes either a nested image object (data_base64, else data; mime_type, else mimeType) or a
    /// top-level image string with top-level mime keys. Missing values become empty strings, and
    /// the codec, capped at MaxInputBytes, decides what is valid. Only an ArgumentException from
    /// the codec becomes a false return; other exceptions propagate.
    /// </summary>
    private static bool TryReadImage(JObject parameters, out ImageAsset? image, out string error)
    {
        image = null;
        error = "Choose an image and try again.";
        string data;
        string mimeType;
        if (parameters["image"] is JObject imageObject)
        {
            data = imageObject.Value<string>("data_base64") ??
                imageObject.Value<string>("data") ?? string.Empty;
            mimeType = imageObject.Value<string>("mime_type") ??
                imageObject.Value<string>("mimeType") ?? string.Empty;
        }
        else
        {
            data = parameters.Value<string>("image") ?? string.Empty;
            mimeType = parameters.Value<string>("mime_type") ??
                parameters.Value<string>("mimeType") ?? string.Empty;
        }

        try
        {
            image = ImageAssetCodec.FromBase64(data, mimeType, ImageAssetLimits.MaxInputBytes);
            return true;
        }
        catch (ArgumentException)
        {
            error = "Image data is invalid or too large.";
            return false;
        }
    }

    /// <summary>
    /// An absent or JSON-null token gives an empty map and succeeds. Any other non-object, more
    /// than 64 properties, a blank or over-long key, or a nested array or object fails.
    /// </summary>
    private static bool TryReadOptions(
        JToken? token,
        out IReadOnlyDictionary<string, string> options,
        out string error)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        options = values;
        error = "Image Edit options are invalid.";
        if (token is null || token.Type == JTokenType.Null)
        {
            return true;
        }

        if (token is not JObject obj || obj.Count > MaxOptions)
        {
            return false;
        }

        foreach (var property in obj.Properties())
        {
            if (string.IsNullOrWhiteSpace(property.Name) ||
                property.Name.Length > MaxOptionKeyLength ||
                property.Value is JContainer)
            {
                return false;
            }

            // Scalars become invariant text: true gives "true", 42 gives "42", and 0.1 with the R
            // format gives "0.1". JSON null gives an empty string, and any other token type maps
            // to null and fails below.
            var text = property.Value.Type switch
            {
                JTokenType.Null => string.Empty,
                JTokenType.Boolean => property.Value.Value<bool>() ? "true" : "false",
                JTokenType.Integer => property.Value.Value<long>().ToString(CultureInfo.InvariantCulture),
                JTokenType.Float => property.Value.Value<double>().ToString("R", CultureInfo.InvariantCulture),
                JTokenType.String => property.Value.Value<string>() ?? string.Empty,
                _ => null
            };
            if (text is null || text.Length > MaxOptionValueLength)
            {
                return false;
            }

            values[property.Name] = text;
        }

        return true;
    }

    /// <summary>
    /// A failed result carries only operation, ok and error. A successful one adds the image when
    /// present.
    /// </summary>
    private static JObject Serialize(ImageEditResult result)
    {
        var response = new JObject
        {
            ["operation"] = OperationName(result.Operation),
            ["ok"] = result.Ok
        };
        if (!result.Ok)
        {
            response["error"] = new JObject
            {
                ["code"] = result.Error.Code,
                ["message"] = result.Error.Message
            };
            return response;
        }

        if (result.Image is not null)
        {
            response["image"] = SerializeImage(result.Image);
        }

        var masks = new JArray();
        foreach (var mask in result.Masks)
        {
            // A missing score is written as JSON null rather than left out, and each mask carries
            // its own base64 image.
            masks.Add(new JObject
            {
                ["id"] = mask.Id,
                ["label"] = mask.Label,
                ["index"] = mask.Index,
                ["score"] = mask.Score.HasValue ? JToken.FromObject(mask.Score.Value) : JValue.CreateNull(),
                ["box_xyxy"] = new JArray(mask.BoxXyxy),
                ["area_pixels"] = mask.AreaPixels,
                ["image"] = SerializeImage(mask.Image),
            });
        }

        // Seg always gets a masks array, even an empty one; other operations include it only when
        // masks exist.
        if (masks.Count > 0 || result.Operation == ImageEditOperation.Seg)
        {
            response["masks"] = masks;
        }

        return response;
    }

    private static JObject SerializeImage(ImageAsset image)
    {
        return new JObject
        {
            ["mime_type"] = image.MimeType,
            ["data_base64"] = Convert.ToBase64String(image.Data)
        };
    }

    private static JObject Failure(string operation, string code, string message)
    {
        return new JObject
        {
            ["operation"] = operation,
            ["ok"] = false,
            ["error"] = new JObject { ["code"] = code, ["message"] = message }
        };
    }

    /// <summary>
    /// Matching is case-insensitive after trimming, so " SEG " reads as Seg. On failure the out
    /// value is Banana, and the caller ignores it.
    /// </summary>
    private static bool TryReadOperation(string? value, out ImageEditOperation operation)
    {
        switch ((value ?? string.Empty).Trim().ToLowerInvariant())
        {
            case "banana":
                operation = ImageEditOperation.Banana;
                return true;
            case "seg":
                operation = ImageEditOperation.Seg;
                return true;
            case "upscale":
                operation = ImageEditOperation.Upscale;
                return true;
            default:
                operation = ImageEditOperation.Banana;
                return false;
        }
    }

    /// <summary>
    /// Only absolute http or https URIs without user info or a fragment are accepted. Plain http
    /// passes only for loopback hosts, so http on localhost is accepted and https works for any
    /// host.
    /// </summary>
    private static bool TryReadEndpoint(string value, out Uri endpoint)
    {
        endpoint = null!;
        if (!Uri.TryCreate(value, UriKind.Absolute, out var parsed) ||
            (parsed.Scheme != Uri.UriSchemeHttp && parsed.Scheme != Uri.UriSchemeHttps) ||
            !string.IsNullOrEmpty(parsed.UserInfo) ||
            !string.IsNullOrEmpty(parsed.Fragment) ||
            (parsed.Scheme == Uri.UriSchemeHttp && !parsed.IsLoopback))
        {
            return false;
        }

        endpoint = parsed;
        return true;
    }

    /// <summary>
    /// Maps back to the names TryReadOperation accepts; an undefined enum value gives an empty
    /// name.
    /// </summary>
    private static string OperationName(ImageEditOperation operation)
    {
        return operation switch
        {
            ImageEditOperation.Banana => "banana",
            ImageEditOperation.Seg => "seg",
            ImageEditOperation.Upscale => "upscale",
            _ => string.Empty
        };
    }

    /// <summary>
    /// Allows ASCII letters, digits and - . _ ~ + /, with '=' only as trailing padding. Once '='
    /// appears, any later other character fails, so "abc==" passes and "ab=c" fails.
    /// </summary>
    private static bool IsValidBearerToken(string value)
    {
        var padding = false;
        foreach (var character in value)
        {
            if (character == '=')
            {
                padding = true;
                continue;
            }

            if (padding || !(char.IsAsciiLetterOrDigit(character) ||
                character is '-' or '.' or '_' or '~' or '+' or '/'))
            {
                return false;
            }
        }

        return true;
    }
}
