/*
 * Listens for notifications on named topics over an HTTP event stream, with one background thread
 * per topic, and acknowledges each message with an authorised POST. Subscribe starts a thread that
 * opens the stream and hands it to ReadStreamForever; whenever the connection fails or ends, the
 * thread waits 30 seconds and reconnects. Each parsed message goes to the callback and then to
 * Ack. The Subscription dictionary is the shared state: reader loops check it to decide when to
 * stop, and Unsubscribe removes a topic before aborting its thread. JsonRequest and JsonResponse
 * are the message shapes Util uses to talk to the local agent.
 */
using System;
using System.Net;
using System.IO;
using System.Text;
using System.Threading;
using System.Collections.Generic;

namespace BribeMex 
{
    /// <summary>
    /// Shape of the JSON in an event's data line; only the inner data string reaches the callback.
    /// </summary>
    public class EventDataRoot
    {
        public string path;
        public string data;
    }
    public class PubSub
    {
        protected string Token;
        /// <summary>
        /// Maps each topic to its reader thread. Every change happens under a lock, and reader
        /// loops check it, so removing a key is what ends a read loop.
        /// </summary>
        protected Dictionary<string, Thread> Subscription = new Dictionary<string, Thread>();
        protected string RPCUrl = "https://api.bribemex.example";
        protected string ProjectId = "YOUR_FIREBASE_PROJECT_ID";

        public PubSub(string token)
        {
            this.Token = token;
        }

        public string GetToken()
        {
            return this.Token;
        }

        public void Subscribe(string topic, Action<string> onMessage = null)
        {
            lock (this.Subscription)
            {
                // A topic that is already subscribed is ignored, so a second callback for the same
                // topic is never registered.
                if (!this.Subscription.ContainsKey(topic))
                {
                    this.Subscription[topic] = new Thread(new ThreadStart(() =>
                    {
                        // Any exception, including the end-of-stream one from ReadStreamForever,
                        // leads to a 30-second wait and a reconnect. The break is reached only
                        // when ReadStreamForever returns normally after the topic was
                        // unsubscribed.
                        for (; ;)
                        {
                            try
                            {
                                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri("https://" + this.ProjectId + ".firebaseio.com/notify/" + topic + ".json"));
                                request.Accept = "text/event-stream";

                                using (Stream resStream = request.GetResponse().GetResponseStream())
                                    ReadStreamForever(topic, resStream, onMessage);
                                break;
                            }
                            catch (Exception)
                            {
                                Thread.Sleep(30000);
                                continue;
                            }
                        }
                    }));
                    // Started inside the lock after the dictionary entry exists, so the reader's
                    // checks find its topic present.
                    this.Subscription[topic].Start();
                }
            }
        }

        /// <summary>
        /// Posts the topic as JSON with the token in the Authorization header and returns true only
        /// when the body is exactly "OK". A 500 reply is retried up to three times with a growing
        /// random pause; for example, the second retry sleeps 2 × (50 to 99) ms. A fourth 500 or
        /// any other error reply throws with the error body as the message. Failures without a
        /// response are not caught here.
        /// </summary>
        protected bool Ack(string topic)
        {
            int retry = 0;
            Random rand = new Random();

            for (; ;)
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(this.RPCUrl + "/api/rpc/NotifyAck");
                request.Headers.Add("Authorization", this.Token);
                request.ContentType = "application/json";
                request.Method = "POST";

                using (var stream = new StreamWriter(request.GetRequestStream()))
                {
                    stream.Write(Json.Encode(new { topic = topic }));
                }

                try
                {
                    using (var stream = new StreamReader(((HttpWebResponse)request.GetResponse()).GetResponseStream()))
                    {
                        return stream.ReadToEnd() == "OK";
                    }
                }
                catch (WebException e) when (e.Response != null)
                {
                    using (var errResponse = e.Response)
                    {
                        string error = null;
                        HttpWebResponse r = (HttpWebResponse)errResponse;
                        using (var err = errResponse.GetResponseStream())
                        {
                            using (var reader = new StreamReader(err))
                            {
                                error = reader.ReadToEnd();
                            }
                        }

                        retry++;
                        if (r.StatusCode == HttpStatusCode.InternalServerError && retry <= 3)
                        {
                            Thread.Sleep(retry * rand.Next(50, 100));
                            continue;
                        }

                        if (error != null) throw new Exception(error);
                        throw e;
                    }
                }
            }

        }

        /// <summary>
        /// Reads up to 2048 bytes at a time and parses each read on its own. Each line is split at
        /// its first colon into a key and a value, and later lines with the same key overwrite
        /// earlier ones in that chunk. Only a data value other than the text "null" is decoded,
        /// passed to onMessage and acknowledged. For example, "event: put" and "data: {...}" yield
        /// the keys event and data.
        /// </summary>
        protected void ReadStreamForever(string topic, Stream stream, Action<string> onMessage = null)
        {
            UTF8Encoding enc = new UTF8Encoding();
            byte[] buffer = new byte[2048];

            for (; ;)
            {
                if (stream.CanRead)
                {
                    var n = stream.Read(buffer, 0, 2048);
                    if (n > 0)
                    {
                        var response = enc.GetString(buffer, 0, n).Trim();
                        var data = new Dictionary<string, string>();
                        foreach (var line in response.Split('\n'))
                        {
                            var ind = line.Trim().IndexOf(":");
                            if (ind == -1) continue;
                            data[line.Substring(0, ind).Trim()] = line.Substring(ind + 1).Trim();
                        }
                        if (data.ContainsKey("data") && data["data"] != "null")
                        {
                            var eventData = Json.Decode<EventDataRoot>(data["data"]);
                            if (onMessage != null) onMessage(eventData.data);
                            this.Ack(topic);
                        }
                    }
                    else
                    {
                        // A zero-byte read marks the end of the stream. Throwing rather than
                        // returning keeps Subscribe's loop from reaching its break.
                        stream.Close();
                        throw new EndOfStreamException("The event stream of " + topic + " ended"); // Subscribe connects again
                    }
                }

                // Checked under the same lock Unsubscribe uses, but only after a read returns, so
                // a removed topic is noticed once the next data or end of stream arrives.
                lock (this.Subscription)
                {
                    if (!this.Subscription.ContainsKey(topic))
                    {
                        break;
                    }
                }
            }

            stream.Close();
        }

        /// <summary>
        /// Removes the entry before aborting, so a loop that is between reads also sees its topic
        /// gone. Unknown topics are ignored.
        /// </summary>
        public void Unsubscribe(string topic)
        {
            lock (this.Subscription)
            {
                if (this.Subscription.ContainsKey(topic))
                {
                    var t = Subscription[topic];
                    this.Subscription.Remove(topic);
                    t.Abort();
                }
            }
        }

        public void UnsubscribeAll()
        {
            // Iterates over a copy of the keys because Unsubscribe removes entries from the
            // dictionary itself.
            foreach (var topic in new List<string>(this.Subscription.Keys))
            {
                this.Unsubscribe(topic);
            }
        }
    }

    public class PubInfo
    {
        public string url;
        public string jwt;
        public string topic;
        public int v;
    }

    public class JsonRequest
    {
        public string id;
        public string method;
        public object[] args;
        public PubInfo pub;

        public string ToPayloadString()
        {
            // Converts the request to JSON, then UTF-8 bytes, then Base64, giving a single token
            // with no quotes or spaces that Util passes as a --payload argument.
            return Convert.ToBase64String(UTF8Encoding.UTF8.GetBytes(Json.Encode(this)));
        }
    }

    /// <summary>
    /// Reply shape decoded by Util.AgentRPC, which returns error when it is set and result
    /// otherwise.
    /// </summary>
    public class JsonResponse
    {
        public object result;
        public object error;
        public string id;
        public string jsonrpc;
    }
}
