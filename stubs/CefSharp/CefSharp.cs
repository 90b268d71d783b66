// Stand-in for CefSharp and CefSharp.Wpf (the Chromium browser control of the widget windows): a renderer is not
// rebuilt here: initialization succeeds, and the browser control keeps its address and renders nothing.
using System.Collections.Generic;

namespace CefSharp
{
    public enum LogSeverity
    {
        Default,
        Verbose,
        Info,
        Warning,
        Error,
        Fatal,
        Disable = 99
    }

    public abstract class CefSettingsBase
    {
        public string CachePath;
        public string RootCachePath;
        public string LogFile;
        public LogSeverity LogSeverity;
        public int RemoteDebuggingPort;
        public Dictionary<string, string> CefCommandLineArgs = new Dictionary<string, string>();
    }

    public static class Cef
    {
        public static bool IsInitialized { get; private set; }

        public static bool Initialize(CefSettingsBase settings, bool performDependencyCheck)
        {
            IsInitialized = true;
            return true;
        }
    }

    public class JavascriptObjectRepository
    {
        public void Register(string name, object objectToBind)
        {
        }
    }
}

namespace CefSharp.Wpf
{
    public class CefSettings : CefSettingsBase
    {
    }

    public class ChromiumWebBrowser : System.Windows.Controls.Control
    {
        public readonly JavascriptObjectRepository JavascriptObjectRepository = new JavascriptObjectRepository();

        public ChromiumWebBrowser(string address)
        {
            Address = address;
        }

        public string Address { get; set; }

        public void ExecuteScriptAsync(string script)
        {
        }
    }
}
