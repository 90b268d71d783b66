using System;
using System.Windows;
using System.Windows.Threading;
using CefSharp.Wpf;

namespace Agent
{
    /// <summary>A widget: a window with a browser on the web app, the WidgetCaller bound in its page as "agent".</summary>
    class WidgetWindow : Window, IWidget
    {
        readonly ChromiumWebBrowser Browser;

        WidgetWindow(WidgetCaller caller, string url, string title, double width, double height)
        {
            Title = title;
            Width = width;
            Height = height;
            Browser = new ChromiumWebBrowser(url);
            Browser.JavascriptObjectRepository.Register("agent", caller);
            Content = Browser;
        }

        /// <summary>Shows the window and runs its dispatcher on this (STA) thread until it closes; register is told when it opens (with it) and closes (with null).</summary>
        public static void Run(WidgetCaller caller, string url, string title, double width, double height, Action<IWidget> register)
        {
            var window = new WidgetWindow(caller, url, title, width, height);
            window.Closed += (s, e) =>
            {
                register(null);
                Dispatcher.CurrentDispatcher.InvokeShutdown();
            };
            register(window);
            window.Show();
            Dispatcher.Run();
        }

        public void BringForward()
        {
            Dispatcher.BeginInvoke(new Action(() => Activate()));
        }

        public void RunScript(string script)
        {
            Dispatcher.BeginInvoke(new Action(() => Browser.ExecuteScriptAsync(script)));
        }
    }
}
