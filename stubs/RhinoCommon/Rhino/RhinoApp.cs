// Stand-in for RhinoCommon's Rhino.RhinoApp: command-line output to stdout, UI-thread dispatch through the
// stand-in Eto application, the Idle event, and RunScript for _Undo, _Redo, _Point x,y,z and registered commands.
using System.Globalization;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Rhino.Commands;
using Rhino.Geometry;

namespace Rhino
{
    public static class RhinoApp
    {
        public static event EventHandler Idle;

        /// <summary>
        /// This stub writes to standard output, whereas Rhino prints the message to its
        /// command-line history.
        /// </summary>
        public static void WriteLine(string message) => Console.WriteLine(message);

        /// <summary>Runs inline on the UI thread, else posts to it.</summary>
        public static void InvokeOnUiThread(Delegate method, params object[] args)
        {
            var application = Eto.Forms.Application.Instance
                ?? throw new InvalidOperationException("The host has not created its UI thread.");
            if (application.IsUiThread) Run(method, args);
            else application.AsyncInvoke(() => Run(method, args));
        }

        /// <summary>
        /// In this stub, only the first word is run as a command: Undo, Redo, Point with an inline
        /// x,y,z, or a registered plug-in command. Rhino instead runs whole macros with any
        /// built-in command and its prompts.
        /// </summary>
        public static bool RunScript(string script, bool echo)
        {
            var doc = RhinoDoc.ActiveDoc;
            var text = (script ?? "").Trim();
            var space = text.IndexOfAny(new[] { ' ', '\t' });
            var typed = space < 0 ? text : text.Substring(0, space);
            var arguments = space < 0 ? "" : text.Substring(space + 1).Trim();
            var name = typed.TrimStart('!', '_', '-');
            if (doc == null || name.Length == 0) return false;
            if (echo) WriteLine("Command: " + text);

            if (name.Equals("Undo", StringComparison.OrdinalIgnoreCase)) return doc.Undo();
            if (name.Equals("Redo", StringComparison.OrdinalIgnoreCase)) return doc.Redo();
            if (name.Equals("Point", StringComparison.OrdinalIgnoreCase))
            {
                if (!TryParsePoint(arguments, out var point))
                {
                    WriteLine("Point: expected x,y,z");
                    return false;
                }
                return doc.RunCommand("Point", () => { doc.Objects.AddPoint(point); return Result.Success; }) == Result.Success;
            }
            var command = Command.Find(name);
            if (command == null)
            {
                WriteLine("Unknown command: " + typed);
                return false;
            }
            var mode = typed.Contains('-') ? RunMode.Scripted : RunMode.Interactive;
            return doc.RunCommand(command.EnglishName, () => command.Run(doc, mode)) == Result.Success;
        }

        internal static void OnIdle() => Idle?.Invoke(null, EventArgs.Empty);

        private static bool TryParsePoint(string text, out Point3d point)
        {
            point = default;
            var parts = text.Replace(" ", "").Split(',');
            var values = new double[3];
            if (parts.Length != 3) return false;
            for (var i = 0; i < 3; i++)
                if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i])) return false;
            point = new Point3d(values[0], values[1], values[2]);
            return true;
        }

        private static void Run(Delegate method, object[] args)
        {
            if (method is Action action && (args == null || args.Length == 0))
            {
                action();
                return;
            }
            try { method.DynamicInvoke(args); }
            catch (TargetInvocationException exception) when (exception.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(exception.InnerException).Throw();
            }
        }
    }
}
