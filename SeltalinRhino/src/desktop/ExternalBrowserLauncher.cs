using System;
using System.ComponentModel;
using System.Diagnostics;

namespace Seltalin.Desktop;

/// <summary>
/// Opens web links in the system's default browser.
/// </summary>
internal static class ExternalBrowserLauncher
{
    public static bool TryOpen(Uri uri, out string error)
    {
        if (uri is null || !uri.IsAbsoluteUri || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            error = "Only http and https links can be opened.";
            return false;
        }

        try
        {
            var startInfo = OperatingSystem.IsWindows()
                ? new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }
                : new ProcessStartInfo(OperatingSystem.IsMacOS() ? "open" : "xdg-open") { UseShellExecute = false };
            if (!OperatingSystem.IsWindows()) startInfo.ArgumentList.Add(uri.AbsoluteUri);
            using var process = Process.Start(startInfo);
            error = null;
            return true;
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException)
        {
            error = exception.Message;
            return false;
        }
    }
}
