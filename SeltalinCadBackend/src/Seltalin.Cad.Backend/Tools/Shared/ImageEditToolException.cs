/*
 * Pairs a machine-readable error code with a user-facing message, which also becomes the
 * exception's Message.
 */
namespace Seltalin.Cad.Tools.Shared;

public sealed class ImageEditToolException : Exception
{
    public ImageEditToolException(string code, string publicMessage) : base(publicMessage)
    {
        Code = code;
        PublicMessage = publicMessage;
    }

    public string Code { get; }

    public string PublicMessage { get; }
}
