using System;
using System.Windows;

namespace VaInstallerNet
{
    /// <summary>Brings a window to the front when it first shows, also when a background process opened it.</summary>
    class FocusHandler
    {
        readonly Window _window;

        public FocusHandler(Window window)
        {
            _window = window;
            _window.ContentRendered += OnContentRendered;
        }

        void OnContentRendered(object sender, EventArgs e)
        {
            _window.ContentRendered -= OnContentRendered;
            _window.Topmost = true;
            _window.Activate();
            _window.Topmost = false;
            _window.Focus();
        }
    }
}
