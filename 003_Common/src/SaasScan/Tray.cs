using System;
using System.Drawing;
using System.Windows.Forms;

namespace TrayIcon
{
    /// <summary>The plug-in's icon in the notification area.</summary>
    public class Tray : IDisposable
    {
        readonly NotifyIcon Icon = new NotifyIcon { Icon = SystemIcons.Application, Text = Tools.Common.Util.AgentName };

        public void Display()
        {
            Icon.Visible = true;
        }

        public void Dispose()
        {
            Icon.Visible = false;
            Icon.Dispose();
        }
    }
}
