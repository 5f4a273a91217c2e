using System;

namespace Seltalin.Desktop;

/// <summary>
/// Reads the panels' UI address and Hermes settings from the product environment.
/// </summary>
internal static class DesktopEndpointResolver
{
    private const string ExplicitConfigVariable = "SELTALIN_HERMES_CONFIG";

    public static DesktopUiEndpoint ResolveRuntime(string platform, string defaultUrl, string variable)
    {
        var configured = ReadProductEnvironment(variable);
        string warning = null;
        var url = defaultUrl;
        if (configured is not null)
        {
            if (IsLoopbackHttpUrl(configured))
                url = configured;
            else
                warning = $"{variable} must be an http URL on this computer (localhost or 127.0.0.1); the {platform} panel uses {defaultUrl}.";
        }

        return new DesktopUiEndpoint(url, warning, null, ReadProductEnvironment(ExplicitConfigVariable));
    }

    public static string ReadProductEnvironment(string name)
    {
        var value = Environment.GetEnvironmentVariable(name)?.Trim();
        return string.IsNullOrEmpty(value) ? null : value;
    }

    private static bool IsLoopbackHttpUrl(string value) =>
        Uri.TryCreate(value, UriKind.Absolute, out var uri)
        && uri.Scheme == Uri.UriSchemeHttp
        && uri.IsLoopback;
}
