using System;
using System.IO;
using System.Net;
using BribeMex;

namespace Scan
{
    /// <summary>
    /// Pushes the events of a request from the Remote Desktop host to the agent through the document
    /// service: ack first, then pages, pings and the final response numbered 1, 2, 3… (the agent treats
    /// a gap as lost). Data too large for an event goes as a stub that names the file on the drive
    /// (a page's file in the request's folder; the final response's "<id>.json" beside that folder).
    /// A failed post is logged; the files on the drive stay the fallback.
    /// </summary>
    public class Publisher
    {
        /// <summary>
        /// Measured in characters (string Length), not bytes.
        /// </summary>
        public const int MaxEventData = 64 * 1024;

        readonly JsonRequest Req;
        int Seq;
        bool Disposed;

        Publisher(JsonRequest req)
        {
            Req = req;
        }

        /// <summary>The publisher of a request; null when it has nothing to publish to.</summary>
        public static Publisher For(JsonRequest req)
        {
            return req.pub == null || string.IsNullOrEmpty(req.pub.url) ? null : new Publisher(req);
        }

        public void Ack()
        {
            Send("ack", null, null);
        }

        public void Page(string fileName, string json)
        {
            Send("page", fileName, json);
        }

        public void Ping()
        {
            Send("ping", null, null);
        }

        public void Final(string json)
        {
            Send("final", Req.id + ".json", json);
        }

        /// <summary>
        /// Takes the same lock as Send, so no post starts after this returns.
        /// </summary>
        public void Dispose()
        {
            lock (this)
            {
                Disposed = true;
            }
        }

        /// <summary>
        /// Under the lock, numbers are posted in the order they are taken. A slow post holds the
        /// lock for up to the 15 s timeout and delays every later event.
        /// </summary>
        void Send(string kind, string file, string data)
        {
            lock (this)
            {
                if (Disposed) return;
                var stub = data != null && data.Length > MaxEventData;
                // The ack always has seq 0 and leaves Seq alone, so later events count 1, 2, 3…
                // The number is taken before posting, so a failed post leaves a gap, which the
                // agent treats as lost.
                var message = new { id = Req.id, seq = kind == "ack" ? 0 : ++Seq, kind, file, data = stub ? null : data, stub };
                try
                {
                    var request = (HttpWebRequest)WebRequest.Create(Req.pub.url);
                    request.Method = "POST";
                    request.ContentType = "application/json";
                    request.Timeout = 15000;
                    request.Headers.Add("Authorization", Req.pub.jwt);
                    using (var sw = new StreamWriter(request.GetRequestStream()))
                    {
                        sw.Write(Json.Encode(new { topic = Req.pub.topic, message }));
                    }
                    using (request.GetResponse())
                    {
                    }
                }
                catch (Exception e)
                {
                    Tools.Common.Util.Log("WARN", "Publish " + kind + ": " + e.Message);
                }
            }
        }
    }
}
