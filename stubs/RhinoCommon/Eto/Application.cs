// Stand-in for Eto.Forms.Application (the Eto toolkit Rhino ships): one UI thread that runs posted
// actions in order and raises Rhino's Idle event whenever its queue is empty.
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;

namespace Eto.Forms
{
    public class Application
    {
        private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        private readonly List<Window> _windows = new List<Window>();
        private readonly Thread _thread;

        public static Application Instance { get; private set; }

        /// <summary>Stand-in host entry point: creates the application and starts its UI thread.</summary>
        public Application()
        {
            if (Instance != null) throw new InvalidOperationException("An Eto application is already running.");
            Instance = this;
            _thread = new Thread(Run) { IsBackground = true, Name = "Eto UI" };
            _thread.Start();
        }

        internal bool IsUiThread => Thread.CurrentThread == _thread;

        /// <summary>The windows shown and not yet closed.</summary>
        public IEnumerable<Window> Windows
        {
            get { lock (_windows) return _windows.ToArray(); }
        }

        public void AsyncInvoke(Action action)
        {
            try { _queue.Add(action); }
            catch (InvalidOperationException) { /* The application has quit; late work is dropped. */ }
        }

        public void Invoke(Action action)
        {
            if (IsUiThread)
            {
                action();
                return;
            }
            ExceptionDispatchInfo failure = null;
            using var done = new ManualResetEventSlim();
            try
            {
                _queue.Add(() =>
                {
                    try { action(); }
                    catch (Exception exception) { failure = ExceptionDispatchInfo.Capture(exception); }
                    finally { done.Set(); }
                });
            }
            catch (InvalidOperationException) { throw new InvalidOperationException("The Eto application has quit."); }
            done.Wait();
            failure?.Throw();
        }

        /// <summary>Ends the UI thread after the actions already posted.</summary>
        public void Quit()
        {
            _queue.CompleteAdding();
            if (!IsUiThread) _thread.Join();
            Instance = null;
        }

        internal void AddWindow(Window window)
        {
            lock (_windows) if (!_windows.Contains(window)) _windows.Add(window);
        }

        internal void RemoveWindow(Window window)
        {
            lock (_windows) _windows.Remove(window);
        }

        private void Run()
        {
            while (!_queue.IsCompleted)
            {
                if (_queue.TryTake(out var action, 100))
                {
                    try { action(); }
                    catch (Exception exception) { Console.Error.WriteLine("Unhandled exception on the UI thread: " + exception); }
                }
                if (_queue.Count == 0 && !_queue.IsAddingCompleted)
                {
                    try { Rhino.RhinoApp.OnIdle(); }
                    catch (Exception exception) { Console.Error.WriteLine("Unhandled exception in an Idle handler: " + exception); }
                }
            }
        }
    }
}
