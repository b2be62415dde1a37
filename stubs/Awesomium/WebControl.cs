// A stand-in for the Awesomium web control. Awesomium is a browser engine and is not served as a package,
// so this control renders no page: it keeps the back/forward history of the addresses that it was sent to,
// shows the current address as text, and raises the loading events that the launcher listens to.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Awesomium.Core;

[assembly: XmlnsDefinition("http://schemas.awesomium.com/winfx", "Awesomium.Windows.Controls")]

namespace Awesomium.Core
{
    public class FrameEventArgs : EventArgs
    {
        public FrameEventArgs(bool isMainFrame)
        {
            IsMainFrame = isMainFrame;
        }

        public bool IsMainFrame { get; private set; }
    }

    public class WindowCloseEventArgs : EventArgs
    {
        public bool IsCalledFromFrame { get; private set; }
    }
}

namespace Awesomium.Windows.Controls
{
    public class WebControl : ContentControl
    {
        Uri _source;
        Stack<Uri> _back = new Stack<Uri>();
        Stack<Uri> _forward = new Stack<Uri>();

        public event EventHandler<WindowCloseEventArgs> WindowClose;
        public event EventHandler<FrameEventArgs> LoadingFrame;
        public event EventHandler<FrameEventArgs> LoadingFrameComplete;

        public WebControl()
        {
            Loaded += (sender, e) => Navigate();
        }

        public Uri Source
        {
            get { return _source; }
            set
            {
                if (_source != null)
                    _back.Push(_source);
                _forward.Clear();
                _source = value;
                Navigate();
            }
        }

        /// <summary>
        /// The view is live once the control is loaded
        /// </summary>
        public bool IsLive { get { return IsLoaded; } }

        public bool CanGoBack()
        {
            return _back.Count > 0;
        }

        public bool CanGoForward()
        {
            return _forward.Count > 0;
        }

        public void GoBack()
        {
            if (!CanGoBack())
                return;
            _forward.Push(_source);
            _source = _back.Pop();
            Navigate();
        }

        public void GoForward()
        {
            if (!CanGoForward())
                return;
            _back.Push(_source);
            _source = _forward.Pop();
            Navigate();
        }

        public void Reload(bool ignoreCache)
        {
            Navigate();
        }

        void Navigate()
        {
            Content = _source == null ? null : _source.ToString();

            // Events raised while the XAML is still being read would reach handlers whose controls do not exist yet
            if (!IsLoaded)
                return;

            FrameEventArgs args = new FrameEventArgs(true);
            if (LoadingFrame != null)
                LoadingFrame(this, args);
            if (LoadingFrameComplete != null)
                LoadingFrameComplete(this, args);
        }
    }
}
