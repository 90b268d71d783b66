using System;
using System.Diagnostics;
using System.IO;
using Tools.Common;

namespace Scan
{
    /// <summary>Runs a downloaded installer once the process that holds the files to replace has ended.</summary>
    public static class InstallerUpdate
    {
        /// <summary>Starts st/ScanTwain.exe --install-update &lt;this pid&gt; &lt;path&gt; when path is an installer.</summary>
        public static void StartDeferred(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return;
            var helper = Path.Combine(Path.GetDirectoryName(Util.ExePath), "st", "ScanTwain.exe");
            Process.Start(new ProcessStartInfo(helper, "--install-update " + Process.GetCurrentProcess().Id + " \"" + path + "\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true
            });
        }

        /// <summary>In the helper: args are --install-update &lt;pid&gt; &lt;installer&gt;.</summary>
        public static void RunHelper(string[] args)
        {
            try
            {
                var process = Process.GetProcessById(int.Parse(args[1]));
                while (!process.HasExited) System.Threading.Thread.Sleep(200); // WaitForExit returns at once under Mono for a process that is not a child
            }
            catch (ArgumentException)
            {
                // the process has ended already
            }
            Process.Start(args[2]);
        }
    }
}
