// Stand-in for Eto.Forms controls (the Eto toolkit Rhino ships). Nothing is drawn: a WebView keeps its
// address and HTML and prints each navigation and each loaded page's text to stdout, runs no script,
// and dialogs answer Cancel.
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net;
using System.Text.RegularExpressions;
using Eto.Drawing;

namespace Eto.Forms
{
    public abstract class Widget : IDisposable
    {
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing) { }
    }

    public class Control : Widget { }

    public class Panel : Control
    {
        public Control Content { get; set; }
    }

    public enum WindowState { Normal, Maximized, Minimized }

    public abstract class Window : Panel
    {
        private bool _open;

        public string Title { get; set; }
        public Point Location { get; set; }
        public Size ClientSize { get; set; }
        public Size MinimumSize { get; set; }
        public Rectangle Bounds => new Rectangle(Location.X, Location.Y, ClientSize.Width, ClientSize.Height);
        public bool Resizable { get; set; }
        public bool Maximizable { get; set; }
        public bool Minimizable { get; set; }
        public bool ShowInTaskbar { get; set; }
        public Window Owner { get; set; }
        public Icon Icon { get; set; }
        public WindowState WindowState { get; set; }

        public event EventHandler<EventArgs> Closed;

        /// <summary>
        /// Empty here, unlike Eto, which raises the window above the others on screen.
        /// </summary>
        public void BringToFront() { }

        public void Close()
        {
            if (!_open) return;
            _open = false;
            Application.Instance?.RemoveWindow(this);
            Closed?.Invoke(this, EventArgs.Empty);
        }

        private protected void Open()
        {
            if (_open) return;
            _open = true;
            Application.Instance?.AddWindow(this);
        }
    }

    public class Form : Window
    {
        /// <summary>
        /// Nothing appears on screen: Show only marks the form open and lists it in
        /// Application.Windows, unlike Eto, which displays the window.
        /// </summary>
        public void Show() => Open();
    }

    public class WebViewMessageEventArgs : EventArgs
    {
        public WebViewMessageEventArgs(string message) { Message = message; }
        public string Message { get; }
    }

    public class WebViewNewWindowEventArgs : CancelEventArgs
    {
        public WebViewNewWindowEventArgs(Uri uri) { Uri = uri; }
        public Uri Uri { get; }
    }

    public class WebView : Control
    {
        private Uri _url;

        public Uri Url
        {
            get => _url;
            set
            {
                _url = value;
                Html = null;
                // No page is fetched, unlike Eto's WebView, which navigates to the address and
                // loads it.
                Console.WriteLine("WebView: " + value);
            }
        }

        /// <summary>Stand-in: the HTML last given to LoadHtml, null after a navigation.</summary>
        public string Html { get; private set; }

        public bool BrowserContextMenuEnabled { get; set; } = true;

        public event EventHandler<WebViewMessageEventArgs> MessageReceived;
        /// <summary>A stand-in page never asks for a new window.</summary>
        public event EventHandler<WebViewNewWindowEventArgs> OpenNewWindow { add { } remove { } }

        public void LoadHtml(string html, Uri baseUri = null)
        {
            _url = baseUri;
            Html = html;
            var text = WebUtility.HtmlDecode(Regex.Replace(html ?? "", "<[^>]*>", " "));
            Console.WriteLine("WebView: " + Regex.Replace(text, "\\s+", " ").Trim());
        }

        public void Reload()
        {
            if (_url != null) Console.WriteLine("WebView: " + _url);
        }

        /// <summary>The stand-in runs no script: the result is always null.</summary>
        public Task<string> ExecuteScriptAsync(string script) => Task.FromResult<string>(null);

        /// <summary>
        /// Stand-in host entry point: delivers a message posted by the page, raising MessageReceived on the UI thread.
        /// </summary>
        public void DeliverPageMessage(string message)
        {
            Application.Instance.Invoke(() => MessageReceived?.Invoke(this, new WebViewMessageEventArgs(message)));
        }
    }

    public class UITimer : Widget
    {
        private readonly Timer _timer;
        private bool _started;

        public UITimer()
        {
            _timer = new Timer(_ => Application.Instance?.AsyncInvoke(() =>
            {
                if (_started) Elapsed?.Invoke(this, EventArgs.Empty);
            }));
        }

        /// <summary>Seconds between Elapsed events.</summary>
        public double Interval { get; set; } = 1;

        public event EventHandler<EventArgs> Elapsed;

        public void Start()
        {
            _started = true;
            var period = TimeSpan.FromSeconds(Interval);
            _timer.Change(period, period);
        }

        public void Stop()
        {
            _started = false;
            _timer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _started = false;
                _timer.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>One screen of a fixed size.</summary>
    public class Screen
    {
        public static Screen PrimaryScreen { get; } = new Screen();

        /// <summary>
        /// Every rectangle maps to the one fixed screen, unlike Eto, which returns the screen the
        /// rectangle lies on.
        /// </summary>
        public static Screen FromRectangle(RectangleF rectangle) => PrimaryScreen;

        /// <summary>
        /// A fixed 1920 by 1040 area, unlike Eto, which reports the real screen's area less the
        /// space its system bars take.
        /// </summary>
        public RectangleF WorkingArea => new RectangleF(0, 0, 1920, 1040);
    }

    public enum DialogResult { None, Ok, Cancel }

    public class FileFilter
    {
        public FileFilter(string name, params string[] extensions)
        {
            Name = name;
            Extensions = extensions;
        }

        public string Name { get; set; }
        public string[] Extensions { get; set; }
    }

    public abstract class CommonDialog : Widget
    {
        public string Title { get; set; }

        /// <summary>No person answers the stand-in's dialogs: they answer Cancel.</summary>
        public DialogResult ShowDialog(Control parent) => DialogResult.Cancel;
    }

    public abstract class FileDialog : CommonDialog
    {
        public string FileName { get; set; }
        public Collection<FileFilter> Filters { get; } = new Collection<FileFilter>();
    }

    public class SaveFileDialog : FileDialog { }

    public class SelectFolderDialog : CommonDialog
    {
        public string Directory { get; set; }
    }
}
