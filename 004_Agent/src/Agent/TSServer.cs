using System;
using System.ComponentModel;
using BribeMex;
using Win32;

namespace Agent
{
    /// <summary>Sends requests to the scanning plug-in of the Remote Desktop client over the virtual channel "DBLX".</summary>
    static class TSServer
    {
        const string ChannelName = "DBLX";

        public static bool Send(JsonRequest req)
        {
            try
            {
                var channel = WtsApi32.WTSVirtualChannelOpen(IntPtr.Zero, WtsApi32.WTS_CURRENT_SESSION, ChannelName);
                if (channel == IntPtr.Zero)
                {
                    throw new Win32Exception();
                }
                try
                {
                    var data = Scan.Transport.Encode(Scan.Transport.TYPE_JSON_REQ, req);
                    if (!WtsApi32.WTSVirtualChannelWrite(channel, data, data.Length, out int written) || written != data.Length)
                    {
                        throw new Win32Exception();
                    }
                }
                finally
                {
                    WtsApi32.WTSVirtualChannelClose(channel);
                }
                return true;
            }
            catch (Exception e)
            {
                Util.Log("WARN", "TSServer.Send " + req.method + ": " + e.Message);
                return false;
            }
        }
    }
}
