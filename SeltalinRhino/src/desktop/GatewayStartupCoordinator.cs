using System;
using System.IO;
using System.Threading.Tasks;

namespace Seltalin.Desktop;

/// <summary>
/// A cross-process lock so that only one Rhino or Grasshopper panel starts the optional chat at a time.
/// The lock file stays in place; disposing the returned stream releases the lock.
/// </summary>
internal static class GatewayStartupCoordinator
{
    private static readonly TimeSpan MaximumWait = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(100);

    public static async Task<IDisposable> AcquireAsync()
    {
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            "Seltalin");
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, "gateway-startup.lock");
        var deadline = DateTime.UtcNow + MaximumWait;
        while (true)
        {
            try
            {
                return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException) when (DateTime.UtcNow < deadline)
            {
                await Task.Delay(RetryDelay);
            }
        }
    }
}
