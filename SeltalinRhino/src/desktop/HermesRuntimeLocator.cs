using System;
using System.IO;

namespace Seltalin.Desktop;

/// <summary>
/// Finds the optional Hermes chat runtime: a root holding the launcher and the python to run it with.
/// </summary>
internal static class HermesRuntimeLocator
{
    internal const string LauncherFileName = "start_hermes.py";

    public static string FindRepositoryRoot(string assemblyLocation, string rootOverride)
    {
        if (!string.IsNullOrWhiteSpace(rootOverride) && HoldsLauncher(rootOverride))
        {
            return Path.GetFullPath(rootOverride);
        }

        if (string.IsNullOrWhiteSpace(assemblyLocation))
        {
            return null;
        }

        for (var folder = new FileInfo(assemblyLocation).Directory; folder is not null; folder = folder.Parent)
        {
            if (HoldsLauncher(folder.FullName))
            {
                return folder.FullName;
            }
        }
        return null;
    }

    public static string FindPython(string root, string pythonOverride)
    {
        if (!string.IsNullOrWhiteSpace(pythonOverride) && File.Exists(pythonOverride))
        {
            return Path.GetFullPath(pythonOverride);
        }

        if (string.IsNullOrWhiteSpace(root))
        {
            return null;
        }

        var python = OperatingSystem.IsWindows()
            ? Path.Combine(root, ".venv", "Scripts", "python.exe")
            : Path.Combine(root, ".venv", "bin", "python3");
        return File.Exists(python) ? python : null;
    }

    public static bool TryResolve(
        string rootOverride,
        string pythonOverride,
        string assemblyLocation,
        out HermesRuntime runtime,
        out string error)
    {
        runtime = null;
        var root = FindRepositoryRoot(assemblyLocation, rootOverride);
        if (root is null)
        {
            error = "The optional Hermes chat is not installed.";
            return false;
        }

        var python = FindPython(root, pythonOverride);
        if (python is null)
        {
            error = "The optional Hermes chat runtime has no python.";
            return false;
        }

        runtime = new HermesRuntime(python, root);
        error = null;
        return true;
    }

    private static bool HoldsLauncher(string folder) => File.Exists(Path.Combine(folder, LauncherFileName));
}

internal sealed class HermesRuntime(string pythonExecutable, string workingDirectory)
{
    public string PythonExecutable { get; } = pythonExecutable;
    public string WorkingDirectory { get; } = workingDirectory;
}
