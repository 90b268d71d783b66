using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

using Tools.Common;

using BribeMex;

namespace Agent {

    public class TSEventMessage {
        public string id;
        public int seq;
        public string kind;
        public string file;
        public string data;
        public bool stub;
        public const string KindAck = "ack";
        public const string KindPage = "page";
        public const string KindPing = "ping";
        public const string KindFinal = "final";
        public const string KindDisconnected = "disconnected";
    }

    class TSEventEnvelope {
        public string topic;
        public TSEventMessage message;
    }

    class PublishTokenResponse {
        public string url;
        public string jwt;
        public string topic;
        public long exp;
    }

    // Event channel to the TS. While a session is set, this host long-polls the events
    // channel for its topic and mints a publish token for the topic on demand; events
    // are handed to the waiter registered for their request id.
    public static class TSEvents {

        public const int AckWaitMs = 1500;
        // Re-mint the token before it expires.
        const int TokenRefreshMinutes = 50;
        // Re-try interval after a failed mint.
        const int TokenRetryMinutes = 1;
        const int RpcTimeoutMs = 15000;
        const int StreamReadTimeoutMs = 90000;

        /// <summary>
        /// It is new on every start, so the topic is "dbt/" plus 32 hex digits that change per
        /// process.
        /// </summary>
        public static readonly string AgentId = Guid.NewGuid().ToString("N");

        static Thread StreamThread = null;
        static volatile bool IsConnected = false;
        static PubInfo Token = null;
        static DateTime TokenExpires = DateTime.MinValue;
        static DateTime NextTokenFetch = DateTime.MinValue;
        static volatile bool NoAck = false;
        static string LastStreamError = null;
        static readonly object Lock = new object();
        static readonly ConcurrentDictionary<string, BlockingCollection<TSEventMessage>> Pending =
            new ConcurrentDictionary<string, BlockingCollection<TSEventMessage>>();

        public static string Topic { get { return "dbt/" + AgentId; } }

        public static bool Connected { get { return IsConnected; } }

        // Begin the events stream loop (idempotent).
        public static void Start() {
            lock (Lock) {
                if (StreamThread != null) return;
                StreamThread = new Thread(RunStream);
                StreamThread.IsBackground = true;
                StreamThread.Name = "TSEvents";
                StreamThread.Start();
            }
        }

        // The publish token for a request, or null if events are not
        // usable (not connected / disabled / no cloud session / mint failed and not yet
        // due for retry).
        public static PubInfo PubInfoForRequest() {
            // These volatile flags are checked outside the lock so callers do not block on a mint
            // in progress.
            if (!IsConnected || Program.Session == null) return null;
            if (NoAck) return null;
            lock (Lock) {
                // The token is reused for 50 minutes by the local clock after minting.
                if (Token != null && TokenExpires > DateTime.Now) return Token;
                // After a failed mint, requests get null for one minute instead of retrying each
                // time.
                if (NextTokenFetch > DateTime.Now) return null;
                try {
                    var resp = Json.Decode<PublishTokenResponse>(Rpc("rpc/NewPublishToken", new  { id = Topic }));
                    if (resp == null || String.IsNullOrEmpty(resp.jwt) || String.IsNullOrEmpty(resp.url))
                        throw new Exception("empty token response");
                    Token = new PubInfo {
                        url = resp.url,
                        jwt = resp.jwt,
                        topic = resp.topic,
                        v = 1
                    };
                    TokenExpires = DateTime.Now.AddMinutes(TokenRefreshMinutes);
                    return Token;
                } catch (Exception e) {
                    Token = null;
                    NextTokenFetch = DateTime.Now.AddMinutes(TokenRetryMinutes);
                    Util.Log("WARN", "NewPublishToken: " + e.Message);
                    return null;
                }
            }
        }

        // Register a waiter for events correlated to this request id.
        public static BlockingCollection<TSEventMessage> Register(string requestId) {
            var queue = new BlockingCollection<TSEventMessage>();
            // Registering an id again replaces the earlier queue, which then gets no further
            // events.
            Pending[requestId] = queue;
            return queue;
        }

        public static void Unregister(string requestId) {
            BlockingCollection<TSEventMessage> q;
            // The queue is only removed, not completed, so a waiter still blocked on it keeps
            // waiting.
            Pending.TryRemove(requestId, out q);
        }

        public static void MarkNoAck() {
            NoAck = true;
        }

        public static void MarkAck() {
            NoAck = false;
        }

        static void RunStream() {
            var backoff = 1;
            while (true) {
                if (Program.Session == null) {
                    // Without a session, this checks again every 5 s.
                    Thread.Sleep(5000);
                    continue;
                }
                try {
                    var url = Json.Decode<string>(Rpc("rpc/NewEventsURL", new { topics = new [] { Topic } }));
                    if (String.IsNullOrEmpty(url)) throw new Exception("empty events url");
                    var req = WebRequest.Create(url) as HttpWebRequest;
                    req.Accept = "text/event-stream";
                    req.Timeout = RpcTimeoutMs;
                    // If the stream is silent for 90 s, the read fails and the loop reconnects.
                    req.ReadWriteTimeout = StreamReadTimeoutMs;
                    using (var resp = req.GetResponse())
                    using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) {
                        IsConnected = true;
                        backoff = 1;
                        LastStreamError = null;
                        Util.Log("INFO", "TSEvents connected: " + Topic);
                        var sb = new StringBuilder();
                        string line;
                        while ((line = sr.ReadLine()) != null) {
                            // A blank line ends an event. Several data lines are joined with no
                            // separator.
                            if (line.Length == 0) {
                                Dispatch(sb.ToString());
                                sb.Length = 0;
                            } else if (line.StartsWith("data:")) {
                                sb.Append(line.Substring(5).Trim());
                            }
                        }
                    }
                } catch (Exception e) {
                    // The same error repeated on every retry is logged only once.
                    if (e.Message != LastStreamError) {
                        LastStreamError = e.Message;
                        Util.Log("WARN", "TSEvents: " + e.Message);
                    }
                }
                IsConnected = false;
                // After any drop, every registered waiter gets a "disconnected" message so it
                // stops waiting. The waiters stay registered.
                FailPending();
                Thread.Sleep(1000 * backoff);
                // Sleeps 1, 2, 4, 8, 16 and 32 s, then stays at 32 s until a connect resets it to
                // 1.
                if (backoff < 30) backoff *= 2;
            }
        }

        static void Dispatch(string json) {
            // Keepalive payloads carry no envelope.
            if (json.Length == 0 || json == "ok" || json == "ping") return;
            try {
                var env = Json.Decode<TSEventEnvelope>(json);
                if (env == null || env.message == null || String.IsNullOrEmpty(env.message.id)) return;
                BlockingCollection<TSEventMessage> q;
                // Events for ids that have no waiter are dropped.
                if (Pending.TryGetValue(env.message.id, out q)) {
                    q.Add(env.message);
                }
            } catch (Exception e) {
                Util.Log("WARN", "TSEvents dispatch: " + e.Message);
            }
        }

        static void FailPending() {
            foreach (var kv in Pending) {
                try {
                    kv.Value.Add(new TSEventMessage { id = kv.Key, kind = TSEventMessage.KindDisconnected });
                } catch (InvalidOperationException) { }
            }
        }

        static string Rpc(string path, object body) {
            // The session is read once so all fields come from the same object. Callers must
            // ensure it is not null.
            var session = Program.Session;
            var req = WebRequest.Create(session.BaseUrl + "/api/" + path) as HttpWebRequest;
            req.Method = "POST";
            req.ContentType = "application/json";
            req.Timeout = RpcTimeoutMs;
            req.Headers.Add("Authorization: " + session.Token);
            if (!String.IsNullOrEmpty(session.OrgId)) {
                req.Headers.Add("X-Org-ID: " + session.OrgId);
            }
            if (!String.IsNullOrEmpty(session.UserAgent)) {
                req.UserAgent = session.UserAgent;
            }
            using (var sw = new StreamWriter(req.GetRequestStream())) {
                sw.Write(Json.Encode(body));
            }
            using (var resp = req.GetResponse())
            using (var sr = new StreamReader(resp.GetResponseStream())) {
                return sr.ReadToEnd();
            }
        }
    }
}
