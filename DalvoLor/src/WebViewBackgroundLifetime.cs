using System;
using System.Runtime.InteropServices;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace DalvoLor
{
    /// <summary>
    /// Puts a window's browser into background mode (the low WebView2 memory target) while the
    /// window is hidden or minimized and the owner allows it, and back to normal otherwise. The
    /// page keeps running, so background work such as sync or a conversion continues. Re-evaluated
    /// on every Refresh and whenever the window is shown, hidden, minimized or restored.
    /// </summary>
    internal sealed class WebViewBackgroundLifetime : IDisposable
    {
        private readonly Window owner;
        private readonly WebView2 browser;
        private readonly Func<bool> mayBackground;
        private bool disposed;

        internal WebViewBackgroundLifetime(Window owner, WebView2 browser, Func<bool> mayBackground)
        {
            (this.owner, this.browser, this.mayBackground) = (owner, browser, mayBackground);
            owner.IsVisibleChanged += OnVisibleChanged;
            owner.StateChanged += OnStateChanged;
        }

        /// <summary>
        /// A window counts as presented while it is visible and not minimized.
        /// </summary>
        internal static bool IsPresented(Window window)
        {
            return window.IsVisible && window.WindowState != WindowState.Minimized;
        }

        internal void Refresh()
        {
            if (disposed) return;
            CoreWebView2 core = browser.CoreWebView2;
            if (core == null) return;
            try
            {
                core.MemoryUsageTargetLevel = !IsPresented(owner) && mayBackground()
                    ? CoreWebView2MemoryUsageTargetLevel.Low : CoreWebView2MemoryUsageTargetLevel.Normal;
            }
            // Runtimes without the memory target keep their default level, as in the main window.
            catch (Exception ex) when (ex is NotImplementedException || ex is NotSupportedException ||
                ex is COMException || ex is InvalidOperationException)
            {
            }
        }

        private void OnVisibleChanged(object sender, DependencyPropertyChangedEventArgs args) { Refresh(); }

        private void OnStateChanged(object sender, EventArgs args) { Refresh(); }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            owner.IsVisibleChanged -= OnVisibleChanged;
            owner.StateChanged -= OnStateChanged;
        }
    }
}
