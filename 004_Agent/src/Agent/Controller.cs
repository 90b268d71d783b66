/*
 * Builds and updates the tray context menu. CreateMenu creates every item and must run before
 * SetLogged or SetDashboardMenuVisible, which return early while their items are still null. Both
 * setters run their changes on the menu's UI thread through Invoke when called from another
 * thread, and they catch and log failures. In the ordinary mode a background thread checks for a
 * newer version and reveals an install item. Clicking the version item toggles a debug mode that
 * Util and Tools.Common.Util share.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using System.Windows.Interop;
using Agent.Properties;

namespace Agent
{
    class Controller
    {
        /// <summary>
        /// Stays null when Program.InTS is set, because CreateMenu then skips the login and
        /// download items, so SetLogged returns false in that mode.
        /// </summary>
        protected ToolStripMenuItem LoggedInMenuItem;
        protected ToolStripMenuItem DashboardMenuItem;
        protected ToolStripMenuItem CreateSessionMenuItem;
        protected ToolStripMenuItem VersionMenu;
        protected ToolStripMenuItem DebugMenu;
        protected ToolStripMenuItem DownloadLatest;
        protected ContextMenuStrip AgentMenu;

        /// <summary>
        /// Shows "name (email)" on the login item and makes it visible. Returns false when the item
        /// does not exist or the update throws, and true otherwise.
        /// </summary>
        public bool SetLogged(string name, string email)
        {
            if (LoggedInMenuItem == null)
                return false;

            try
            {
                Action act = new Action(delegate ()
                {
                    LoggedInMenuItem.Text = name + " (" + email + ")";
                    LoggedInMenuItem.Visible = true;
                });
                // Invoke blocks until the UI thread has run the action, so an exception thrown
                // there surfaces here and is caught below.
                if (AgentMenu != null && AgentMenu.InvokeRequired) AgentMenu.Invoke(act);
                else act();
            }
            catch (Exception e)
            {
                Util.Log("ERROR", "SetLogged: " + e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Shows or hides the Dashboard and Create Session items together. Only DashboardMenuItem
        /// is checked, because CreateMenu sets both items in the same pass.
        /// </summary>
        public void SetDashboardMenuVisible(bool visible)
        {
            if (DashboardMenuItem == null) return;
            try
            {
                Action act = new Action(delegate ()
                {
                    DashboardMenuItem.Visible = visible;
                    CreateSessionMenuItem.Visible = visible;
                });
                if (AgentMenu != null && AgentMenu.InvokeRequired) AgentMenu.Invoke(act);
                else act();
            }
            catch (Exception e)
            {
                Util.Log("ERROR", "setVisible: " + e.Message);
            }
        }

        /// <summary>
        /// Creates a new menu on each call and replaces the fields. The item order is version, then
        /// login and download (ordinary mode only), then Debug Logs, Dashboard, Create Session, a
        /// separator and Exit.
        /// </summary>
        public ContextMenuStrip CreateMenu()
        {
            AgentMenu = new ContextMenuStrip();

            VersionMenu = new ToolStripMenuItem()
            {
                Text = Util.GetFullAppName() + " " + Util.GetAppVersion()
            };
            VersionMenu.Click += DebugMode_Click;
            AgentMenu.Items.Add(VersionMenu);

            if (!Program.InTS)
            {


                LoggedInMenuItem = new ToolStripMenuItem();
                // The login item is shown only when a host is configured. Its text stays "Login"
                // until SetLogged replaces it.
                if (!string.IsNullOrEmpty(Settings.Default.TELVEROHost))
                {
                    LoggedInMenuItem.Visible = true;
                    LoggedInMenuItem.Text = "Login";
                }
                else
                {
                    LoggedInMenuItem.Visible = false;
                }
                LoggedInMenuItem.Click += new EventHandler(delegate (object s, EventArgs e)
                {
                    Util.OpenWeb();
                });
                AgentMenu.Items.Add(LoggedInMenuItem);

                DownloadLatest = new ToolStripMenuItem()
                {
                    Text = "",
                    Visible = false
                };
                DownloadLatest.Click += Download_Click;
                AgentMenu.Items.Add(DownloadLatest);

                // The version check runs off the UI thread so menu creation does not wait for it.
                // A found version is pushed back through Invoke, and an exception is only logged,
                // which leaves the download item hidden.
                var th = new System.Threading.Thread(delegate ()
                {
                    try
                    {
                        var newVersion = Tools.Common.Util.CheckNewVersion(false);
                        if (newVersion != null)
                        {
                            Action act = new Action(delegate ()
                            {
                                DownloadLatest.Text = "Install New Version (" + newVersion + ")";
                                DownloadLatest.Visible = true;
                            });
                            if (AgentMenu.InvokeRequired) AgentMenu.Invoke(act);
                            else act();
                        }
                    }
                    catch (Exception e)
                    {
                        Util.Log(e);
                    }
                });
                th.Start();
            }



            DebugMenu = new ToolStripMenuItem()
            {
                Text = "Debug Logs",
                Visible = false
            };
            DebugMenu.Click += Debug_Click;
            AgentMenu.Items.Add(DebugMenu);

            DashboardMenuItem = new ToolStripMenuItem() { Text = "Dashboard", Visible = false };
            DashboardMenuItem.Click += OpenDashboard_Click;
            AgentMenu.Items.Add(DashboardMenuItem);

            CreateSessionMenuItem = new ToolStripMenuItem() { Text = "Create Session", Visible = false };
            CreateSessionMenuItem.Click += CreateSession_Click;
            AgentMenu.Items.Add(CreateSessionMenuItem);

            AgentMenu.Items.Add(new ToolStripSeparator());
                         
            var exitMenuItem = new ToolStripMenuItem() { Text = "Exit" };
            exitMenuItem.Click += Exit_Click;
            AgentMenu.Items.Add(exitMenuItem);

            return AgentMenu;
        }
        /// <summary>
        /// Launches the installer path that the version check stored in
        /// Tools.Common.Util.NewVersionPath.
        /// </summary>
        void Download_Click(object sender, EventArgs e)
        {
            Process.Start(Tools.Common.Util.NewVersionPath);
        }

        void Debug_Click(object sender, EventArgs e)
        {
            // Falls back to "<exe file name>.log" in the temp folder when no log path is set. The
            // debug log name replaces ".log" with ".debug.log", so "app.exe.log" becomes
            // "app.exe.debug.log".
            var log = Tools.Common.Util.LogPath ?? Path.Combine(Path.GetTempPath(), Path.GetFileName(Tools.Common.Util.ExePath) + ".log");
            log = log.Replace(".log", ".debug.log");

            if (!File.Exists(log))
            {
                MessageBox.Show("No Debug Logs");
                return;
            }

            Tools.Common.Util.Open(log);
        }

        void OpenDashboard_Click(object sender, EventArgs e)
        {
            Util.OpenDashboard();
        }

        /// <summary>
        /// Each click flips debug mode, appends " (DEBUG)" to the version label while it is on,
        /// copies the flag to Tools.Common.Util, and shows the Debug Logs item only in that mode.
        /// </summary>
        void DebugMode_Click(object sender, EventArgs e)
        {
            Util.DebugMode = !Util.DebugMode;
            
            VersionMenu.Text = Util.DebugMode ? (Util.GetFullAppName() + " " + Util.GetAppVersion() + " (DEBUG)") : (Util.GetFullAppName() + " " + Util.GetAppVersion());
            Tools.Common.Util.DebugMode = Util.DebugMode;
            DebugMenu.Visible = Util.DebugMode;
        }

        /// <summary>
        /// Writes the current session as JSON to session.json in the working directory, overwriting
        /// any earlier file. Does nothing when no session is set.
        /// </summary>
        void CreateSession_Click(object sender, EventArgs e)
        {
            if (Program.Session != null)
            {
                File.WriteAllText("session.json", BribeMex.Json.Encode(Program.Session)); 
            }
        }

        /// <summary>
        /// Kills the process outright instead of leaving the message loop, so the code after
        /// Application.Run in Program.Main does not run on this path.
        /// </summary>
        void Exit_Click(object sender, EventArgs e)
        {
            Process.GetCurrentProcess().Kill();
        }
    }
}
