/*
 * Entry point of a single-instance tray agent. Main picks the mode from the arguments and process
 * name, builds a per-user pipe name, and takes a global mutex with that name. A second instance
 * only forwards its base64 "payload" argument through the named pipe to the first instance and
 * exits. The first instance installs start-up, offers updates, and opens the pipe server. It
 * starts import jobs and the watcher when a port is in use, starts Server, shows the tray icon and
 * runs the message loop. Ctrl, Session, Server, Client and Port are static state shared across the
 * agent.
 */
using Agent.Properties;
using BribeMex;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace Agent
{
    static class Program
    {
        static Mutex mutex;
        static bool mutexCreated;
        public static Controller Ctrl = new Controller();
        public static Session Session = null;
        public static Server Server = new Server();
        public static List<FileSystemWatcher> Watchers = new List<FileSystemWatcher>();
        public static BribeMex.Client Client = null;
        /// <summary>
        /// Default port. It is set to 0 for a "DBT" process name without a port argument, and a
        /// "port" argument overrides it. A value of 0 turns off the web server, scan cache and
        /// import jobs.
        /// </summary>
        public static int Port = 14588;
        public static bool InTS = false;

        /// <summary>
        /// Logs unhandled exceptions from any thread and stops the Server's threads when the
        /// runtime is about to terminate.
        /// </summary>
        static void ErrorHandler(object sender, UnhandledExceptionEventArgs args)
        {
            Util.Log((Exception)args.ExceptionObject);

            if (args.IsTerminating)
            {
                Server.Stop();
            }
        }

        static void UIThreadException(object sender, ThreadExceptionEventArgs t)
        {
            Util.Log(t.Exception);
        }

        public static System.IO.Pipes.NamedPipeServerStream ArgsPipe = null;

        [STAThread]
        static void Main(string[] args)
        {
            AppDomain.CurrentDomain.UnhandledException += ErrorHandler;

            Application.ThreadException += UIThreadException;
            // CatchException sends UI-thread exceptions to UIThreadException instead of the
            // AppDomain handler.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            var processName = Process.GetCurrentProcess().ProcessName;

            var vars = BribeMex.Util.ArgsToDictionary(args);

            InTS = vars.ContainsKey("ts");

            if (processName.StartsWith("DBT"))
            {
                InTS = true;

                if (!vars.ContainsKey("port"))
                {
                    Port = 0;
                }
            }

            Environment.CurrentDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            // Instances are scoped per process name, domain and user, and port-0 instances use a
            // separate name, for example "<process>~<domain>~<user>~P0". The same string names the
            // mutex and the pipe.
            string pipeName = String.Format(CultureInfo.InvariantCulture, "{0}~{1}~{2}~{3}", processName, Environment.UserDomainName, Environment.UserName, Port == 0 ? "P0" : "default");

            // Decodes the base64 "payload" argument as UTF-8 and writes it to the pipe of the
            // instance holding the mutex. Without a payload it does nothing. Connect() with no
            // timeout waits until a server end exists.
            Action sendArgs = delegate ()
            {
                if (vars.ContainsKey("payload"))
                {
                    using (var ps = new System.IO.Pipes.NamedPipeClientStream(".", pipeName, System.IO.Pipes.PipeDirection.Out))
                    using (var sw = new StreamWriter(ps))
                    {
                        ps.Connect();
                        sw.Write(System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(vars["payload"])));
                    }
                    Console.WriteLine("ProcessedPayload");
                }
            };

            // The "Global\" prefix makes the mutex visible machine-wide. mutexCreated is false
            // when another instance already holds it.
            mutex = new Mutex(true, "Global\\" + pipeName, out mutexCreated);

            if (!mutexCreated)
            {
                sendArgs();
                return;
            }

            Tools.Common.Util.AgentName = "WebScanAgent";

            try
            {
                Util.InstallStartUp();
            }
            catch (Exception e)
            {
                Util.Log(e);
            }

            // Asked only for network-deployed (ClickOnce) installs; answering yes opens the
            // download link.
            if (System.Deployment.Application.ApplicationDeployment.IsNetworkDeployed
                && MessageBox.Show("AlviVio is now WebScanAgent. Do you want to download the new installer?", "Switch to WebScanAgent", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                Tools.Common.Util.Open(Tools.Common.Util.DownloadLink());
            }

            // Launching the installer does not stop this instance, which keeps starting.
            var newVersion = Tools.Common.Util.CheckNewVersion(true);
            if (newVersion != null && !string.IsNullOrEmpty(Tools.Common.Util.NewVersionPath)
                && MessageBox.Show("A new update (" + newVersion + ") is ready. Do you want to install it?", Tools.Common.Util.AgentName + " " + Tools.Common.Util.GetVersion(), MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                Process.Start(Tools.Common.Util.NewVersionPath);
            }

            // Created before sendArgs runs below, so this instance's own payload reaches the same
            // pipe name that later instances use.
            ArgsPipe = new System.IO.Pipes.NamedPipeServerStream(pipeName, System.IO.Pipes.PipeDirection.In);

            try
            {
                if (vars.ContainsKey("port"))
                {
                    // int.Parse throws on a non-numeric port, and the catch below logs it and ends
                    // Main.
                    Port = int.Parse(vars["port"]);
                }

                if (Port > 0)
                {
                    Importer.ResumeJobs();
                    Util.UpdateWatcher();
                }

                Util.ProcessCommands();

                Server.Start();

                using (ProcessIcon pi = new ProcessIcon())
                {
                    pi.Display();

                    sendArgs();

                    // Runs a message loop with no main form. The code after it runs only once the
                    // loop ends.
                    Application.Run();
                }

                ArgsPipe = null;

                // Sends the "--EXIT--" marker through the pipe after the loop. It is
                // base64-encoded because sendArgs decodes the payload.
                vars["payload"] = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("--EXIT--"));
                sendArgs();
            }
            catch (Exception e)
            {
                Util.Log(e);
            }
        }
    }
}
