/*
 * Holds an image's raw bytes together with its MIME type string.
 */
using System.Net.Http.Headers;
using System.Text.Json;

namespace Seltalin.Cad.Models.ImageEdit;

public sealed record ImageAsset(byte[] Data, string MimeType);
