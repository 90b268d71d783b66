/*
 * Owns the tray icon. Display attaches the left-click handler, icon, tooltip and the menu from
 * Program.Ctrl.CreateMenu. A left click opens the web app directly, or, when Program.InTS is set
 * and a session exists, sends an "OpenWeb" request with the session's org id and token through
 * Util.SendClientRequest.
 */
using Agent.Properties;
using BribeMex;
using System;
using System.Windows.Forms;

namespace Agent
{
    class ProcessIcon : IDisposable
    {
        NotifyIcon ni;
        public ProcessIcon()
        {
            ni = new NotifyIcon();
        }

        public void Display()
        {
            ni.MouseClick += new MouseEventHandler(ni_MouseClick);

            ni.Icon = Resources.Agent;
            ni.Text = Util.GetFullAppName();
            ni.Visible = true;

            ni.ContextMenuStrip = Program.Ctrl.CreateMenu();
        }

        /// <summary>
        /// Removes the icon from the tray; Program.Main triggers this through its using block when
        /// the message loop ends.
        /// </summary>
        public void Dispose()
        {
            ni.Dispose();
        }

        void ni_MouseClick(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                if (Program.InTS)
                {
                    if (Program.Session != null)
                    {
                        var req = new JsonRequest();
                        req.id = Guid.NewGuid().ToString();
                        req.method = "OpenWeb";
                        req.args = new object[] { Program.Session.OrgId, Program.Session.Token };
                        Util.SendClientRequest<string>(req, null);
                    }
                }
                else
                {
                    Util.OpenWeb();
                }
            }
        }
    }
}
