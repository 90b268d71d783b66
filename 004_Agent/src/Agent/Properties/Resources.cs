using System.Drawing;

namespace Agent.Properties
{
    internal static class Resources
    {
        /// <summary>The tray icon (Agent.ico, embedded).</summary>
        internal static Icon Agent
        {
            get { return new Icon(typeof(Resources).Assembly.GetManifestResourceStream("Agent.Properties.Agent.ico")); }
        }
    }
}
