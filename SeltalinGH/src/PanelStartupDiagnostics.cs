using System;
using System.IO;
using System.Text.Json;

namespace SeltalinGH
{
    internal sealed class PanelStartupFailure
    {
        public PanelStartupFailure(string stage, string message, string exceptionType)
        {
            Stage = stage;
            Message = message;
            ExceptionType = exceptionType;
        }

        public string Stage { get; }
        public string Message { get; }
        public string ExceptionType { get; }
    }

    /// <summary>
    /// Describes why the Grasshopper panel could not start, and keeps the last description on disk.
    /// </summary>
    internal static class PanelStartupDiagnostics
    {
        /// <summary>
        /// The adapter error is appended after a space only when it has visible text, e.g.
        /// "Stopped." and "port busy" give "Stopped. port busy". The exception type is null when
        /// there is no exception.
        /// </summary>
        internal static PanelStartupFailure Create(string stage, string message, Exception? exception, string? adapterError = null)
        {
            var text = string.IsNullOrWhiteSpace(adapterError) ? message : message + " " + adapterError;
            return new PanelStartupFailure(stage, text, exception?.GetType().FullName);
        }

        internal static void WriteLastError(PanelStartupFailure failure)
        {
            try
            {
                // The Create option asks for the local application data folder to be created if it
                // is missing. CreateDirectory then adds the subfolders.
                var folder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
                    "Seltalin",
                    "grasshopper");
                Directory.CreateDirectory(folder);
                var json = JsonSerializer.Serialize(new
                {
                    stage = failure.Stage,
                    message = failure.Message,
                    exception_type = failure.ExceptionType,
                    recorded_at = DateTimeOffset.UtcNow,
                });
                // Overwrites the file, so only the most recent failure is kept.
                File.WriteAllText(Path.Combine(folder, "last-panel-error.json"), json);
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                /* The failure is still shown in the panel and Rhino's command history. */
            }
        }
    }
}
