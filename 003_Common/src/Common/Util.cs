using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace Tools.Common
{
    /// <summary>Logging, settings shared by the scanning code, and the agent's version and updates.</summary>
    public static class Util
    {
        const string UpdateUrl = "https://public.bribemex.example/agent";
        static readonly object LogLock = new object();

        public static string AgentName = "WebScanAgent";
        public static string BaseUrl;
        public static string OrgId;
        public static string NewVersionPath;
        public static string LogPath;
        public static bool DebugMode;

        static Assembly Running => Assembly.GetEntryAssembly() ?? typeof(Util).Assembly;

        /// <summary>The file of the running code: the program, or this library when a native host loaded it.</summary>
        public static string ExePath => Running.Location;

        static string LogFile => LogPath ?? Path.Combine(Path.GetTempPath(), Path.GetFileName(ExePath) + ".log");

        public static void Log(string type, string text)
        {
            Write(LogFile, type, text);
        }

        public static void Log(Exception e)
        {
            Log("ERROR", e);
        }

        public static void Log(string type, Exception e)
        {
            if (e != null) Log(type, e.ToString());
        }

        public static void DebugLog(Func<string> text)
        {
            if (DebugMode) Write(LogFile.Replace(".log", ".debug.log"), "DEBUG", text());
        }

        static void Write(string path, string type, string text)
        {
            try
            {
                lock (LogLock)
                {
                    File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + type.ToUpper() + " " + text + "\r\n");
                }
            }
            catch (Exception)
            {
            }
        }

        public static void TryFunc(Action fn)
        {
            try
            {
                fn();
            }
            catch (Exception e)
            {
                Log(e);
            }
        }

        public static string GetVersion()
        {
            return Running.GetName().Version.ToString();
        }

        public static string DownloadLink()
        {
            return UpdateUrl + (BribeMex.Util.IsBeta() ? "-beta" : "") + "/" + AgentName + "Setup.exe";
        }

        /// <summary>The newest version when it is newer than this one, else null; with download, its installer is fetched to NewVersionPath.</summary>
        public static string CheckNewVersion(bool download)
        {
            try
            {
                var latest = BribeMex.Util.ReadFromUrl(UpdateUrl + (BribeMex.Util.IsBeta() ? "-beta" : "") + "/" + AgentName + ".txt", 1).Trim();
                if (new Version(latest) <= new Version(GetVersion())) return null;
                if (download)
                {
                    var path = Path.Combine(Path.GetTempPath(), AgentName + "Setup-" + latest + ".exe");
                    if (!File.Exists(path)) BribeMex.Util.DownloadFile(DownloadLink(), path);
                    NewVersionPath = path;
                }
                return latest;
            }
            catch (Exception e)
            {
                DebugLog(() => "CheckNewVersion: " + e.Message);
                return null;
            }
        }

        /// <summary>Opens a file or URL with the desktop's handler (Process.Start of a file or URL does not reach xdg-open under Mono).</summary>
        public static void Open(string target)
        {
            Process.Start(Environment.OSVersion.Platform == PlatformID.Unix ? new ProcessStartInfo("xdg-open", "\"" + target + "\"") : new ProcessStartInfo(target));
        }

        /// <summary>Starts the local agent program beside this one unless it runs already.</summary>
        public static void StartWebScanAgent()
        {
            var exe = Path.Combine(Path.GetDirectoryName(ExePath), AgentName + ".exe");
            if (File.Exists(exe) && Process.GetProcessesByName(AgentName).Length == 0)
            {
                Process.Start(exe);
            }
        }
    }
}
