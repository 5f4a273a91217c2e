using System;

namespace SeltalinGH
{
    /// <summary>
    /// The one panel window, owned by the component that opened it.
    /// </summary>
    internal sealed class PanelWindowController
    {
        private readonly Func<SeltalinGHWindow> _factory;
        private SeltalinGHWindow _window;
        private string _owner;

        public PanelWindowController(Func<SeltalinGHWindow> factory)
        {
            _factory = factory ?? throw new ArgumentNullException(nameof(factory));
        }

        public event EventHandler Changed;

        public string Error => _window?.Panel.StartupError;

        /// <summary>
        /// Only the owner that opened the window can restore it. While a window exists, a call from
        /// any other owner is ignored.
        /// </summary>
        public void ShowOrRestore(string owner)
        {
            if (_window != null)
            {
                if (_owner != owner) return;
                if (_window.WindowState == Eto.Forms.WindowState.Minimized) _window.WindowState = Eto.Forms.WindowState.Normal;
                _window.BringToFront();
                return;
            }

            var window = _factory();
            _window = window;
            _owner = owner;
            window.Panel.StartupStatusChanged += OnStatusChanged;
            window.Closed += OnClosed;
            window.Show();
            // Raised once after showing, so listeners pick up a startup error the panel set while
            // it was being built.
            OnStatusChanged(window, EventArgs.Empty);
        }

        public void Close(string owner)
        {
            if (_window == null || _owner != owner) return;
            var window = _window;
            // Detach runs before Close and unhooks OnClosed, so the Closed event cannot detach a
            // second time.
            Detach();
            window.Close();
        }

        public void RefreshIfOpen(string owner)
        {
            if (_window != null && _owner == owner) _window.Panel.Reconnect();
        }

        private void OnClosed(object sender, EventArgs args)
        {
            // A Closed event from a window that is no longer current is ignored.
            if (sender == _window) Detach();
        }

        private void Detach()
        {
            _window.Panel.StartupStatusChanged -= OnStatusChanged;
            _window.Closed -= OnClosed;
            _window = null;
            _owner = null;
            // Tells listeners that Error is now null because no window is held.
            OnStatusChanged(this, EventArgs.Empty);
        }

        private void OnStatusChanged(object sender, EventArgs args) => Changed?.Invoke(this, EventArgs.Empty);
    }
}
