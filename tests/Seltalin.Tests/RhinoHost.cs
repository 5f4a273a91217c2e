using Eto.Forms;
using Rhino;
using Rhino.PlugIns;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Seltalin.Tests;

/// <summary>
/// The stand-in Rhino as its program starts it: one Eto application, one document and the Seltalin
/// plug-in loaded (which starts the native server and the MCP adapter). Shared by every test.
/// </summary>
internal static class RhinoHost
{
    /// <summary>
    /// Runs Load once for the whole test run, and every later Start reuses the stored result, so a
    /// failed load fails every test with the same error.
    /// </summary>
    private static readonly Lazy<string> LoadError = new(Load);

    public static RhinoDoc Start()
    {
        // A null error means the plug-in assembly loaded.
        Assert.Null(LoadError.Value);
        return RhinoDoc.ActiveDoc;
    }

    public static void Ui(Action action) => Application.Instance.Invoke(action);

    public static T Ui<T>(Func<T> read)
    {
        // Invoke waits for the action to finish, so value is set before it is returned.
        T value = default;
        Ui(() => { value = read(); });
        return value;
    }

    /// <summary>Polls until the value satisfies the condition, or fails with the last value.</summary>
    public static async Task<T> Eventually<T>(Func<Task<T>> read, Func<T, bool> condition, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        T value;
        // The value is read and checked before the deadline, so read always runs at least once.
        while (!condition(value = await read()))
        {
            if (DateTime.UtcNow > deadline) Assert.Fail($"Condition not reached; last value: {value}");
            await Task.Delay(100);
        }
        return value;
    }

    public static Task<T> Eventually<T>(Func<T> read, Func<T, bool> condition, int seconds = 30) =>
        Eventually(() => Task.FromResult(read()), condition, seconds);

    private static string Load()
    {
        // Reuses an existing Eto application rather than creating a second one.
        var application = Application.Instance ?? new Application();
        // The document is created before the plug-in loads.
        application.Invoke(() => RhinoDoc.Create(null));
        string error = null;
        application.Invoke(() => PlugIn.LoadPlugInAssembly(typeof(SeltalinPlugin).Assembly, out error));
        return error;
    }
}
