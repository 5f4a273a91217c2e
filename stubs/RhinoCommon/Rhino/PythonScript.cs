// Stand-in for RhinoCommon's Rhino.Runtime.PythonScript: runs the code with the machine's python3 and
// hands each printed line (stdout and stderr, as Rhino's script output gets both) to Output.
using System.Diagnostics;

namespace Rhino.Runtime
{
    public class PythonScript
    {
        private PythonScript() { }

        public static PythonScript Create() => new PythonScript();

        public Action<string> Output { get; set; }

        /// <summary>True when python3 ran the code to the end without an error.</summary>
        public bool ExecuteScript(string script)
        {
            var file = Path.Combine(Path.GetTempPath(), $"rhino-python-{Guid.NewGuid():N}.py");
            File.WriteAllText(file, script ?? "");
            try
            {
                var start = new ProcessStartInfo("python3")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                };
                start.ArgumentList.Add("-u");
                start.ArgumentList.Add(file);
                using var process = new Process { StartInfo = start };
                var gate = new object();
                DataReceivedEventHandler print = (_, line) =>
                {
                    if (line.Data == null) return;
                    lock (gate) Output?.Invoke(line.Data + "\n");
                };
                process.OutputDataReceived += print;
                process.ErrorDataReceived += print;
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                process.WaitForExit();
                return process.ExitCode == 0;
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
