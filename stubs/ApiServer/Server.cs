// Stand-in for the BribeMex document service (the maker's server, not part of this product).
// An HttpListener on 127.0.0.1:<port> that serves, in memory, what BribeMex.Client, TSEvents and the
// TS publisher ask of /api/; its users, org, doc types, stores, folders and roles come from data.json.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using BribeMex;
using API = BribeMex.API;

namespace ApiServer {
	public class Folder : API.Folder { public string code; }
	public class ResellerLogin { public string code, org, user, password, device; public int hours; }
	// API.Role's public constants (LocalAdmin...) would go on the wire and fail to decode: roles have their own shape too.
	public class RoleRec { public long id; public string name, code; public List<API.Permission> permission; }
	public class Envelope { public string topic; public Message message; }
	public class Message { public string id; public int seq; public string kind, file, data; public bool stub; }

	public class Data {
		public API.Org org;
		public ResellerLogin reseller;
		public List<API.User> users;
		public Dictionary<string, long> tokens;
		public List<API.DocType> docTypes;
		public List<API.Store> stores;
		public List<Folder> folders;
		public List<RoleRec> roles;
	}

	class HttpError : System.Exception {
		public int Status; public string Type;
		public HttpError(int status, string type, string message) : base(message) { Status = status; Type = type; }
	}

	class Sub { public string[] Topics; public BlockingCollection<string> Queue = new BlockingCollection<string>(); }

	public partial class Server {
		public string Url;
		public readonly List<string[]> Emails = new List<string[]>();
		HttpListener listener;
		Data data;
		readonly object sync = new object();
		long nextId = 100;
		readonly List<API.Document> docs = new List<API.Document>();
		readonly Dictionary<long, API.File> files = new Dictionary<long, API.File>();
		readonly Dictionary<long, List<long>> docFiles = new Dictionary<long, List<long>>();
		readonly Dictionary<string, byte[]> blobs = new Dictionary<string, byte[]>();
		readonly Dictionary<string, string> blobTypes = new Dictionary<string, string>();
		readonly Dictionary<string, string> jwts = new Dictionary<string, string>();
		readonly Dictionary<string, string[]> eventUrls = new Dictionary<string, string[]>();
		readonly List<Sub> subs = new List<Sub>();

		public static void Main(string[] args) {
			var port = args.Length > 0 ? int.Parse(args[0]) : 8800;
			var path = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json");
			var server = Start(port, path);
			Console.WriteLine("BribeMex document service stand-in on " + server.Url + " (data: " + Path.GetFullPath(path) + ")");
			Thread.Sleep(Timeout.Infinite);
		}

		public static Server Start(int port, string dataPath) {
			var s = new Server { data = Json.Decode<Data>(File.ReadAllText(dataPath)), Url = "http://127.0.0.1:" + port };
			s.listener = new HttpListener();
			s.listener.Prefixes.Add(s.Url + "/");
			s.listener.Start();
			new Thread(s.Loop) { IsBackground = true }.Start();
			return s;
		}

		public void Stop() {
			try { listener.Close(); } catch (System.Exception) { }
			lock (sync) foreach (var sub in subs) sub.Queue.CompleteAdding();
		}

		void Loop() {
			while (listener.IsListening) {
				HttpListenerContext ctx;
				try { ctx = listener.GetContext(); } catch (System.Exception) { return; }
				new Thread(() => Handle(ctx)) { IsBackground = true }.Start();
			}
		}

		void Handle(HttpListenerContext ctx) {
			var req = ctx.Request;
			var path = req.Url.AbsolutePath.Trim('/');
			int status = 200;
			byte[] answer;
			string type = "application/json";
			try {
				var seg = path.Split('/');
				if (seg[0] == "events" && seg.Length == 2) { Events(ctx, seg[1]); return; }
				var result = Route(req, seg, ref type);
				answer = result as byte[] ?? Encoding.UTF8.GetBytes(result as string ?? Json.Encode(result));
			} catch (System.Exception e) {
				var he = e as HttpError ?? new HttpError(500, "server_error", e.Message);
				status = he.Status;
				type = "application/json";
				answer = Encoding.UTF8.GetBytes(Json.Encode(new API.Error { type = he.Type, message = he.Message }));
			}
			Console.WriteLine(req.HttpMethod + " /" + path + " " + status);
			try {
				ctx.Response.StatusCode = status;
				ctx.Response.ContentType = type;
				ctx.Response.ContentLength64 = answer.Length;
				ctx.Response.OutputStream.Write(answer, 0, answer.Length);
				ctx.Response.Close();
			} catch (System.Exception) { }
		}

		static HttpError NotFound(string what) { return new HttpError(404, "not_found", what + " not found"); }
		static HttpError Bad(string what) { return new HttpError(400, "bad_request", what); }

		static T Body<T>(string text) {
			try { return Json.Decode<T>(string.IsNullOrWhiteSpace(text) ? "{}" : text); }
			catch (System.Exception e) { throw Bad("Bad body: " + e.Message); }
		}

		// Query strings (e.g. filter=name:i:My%20Folder|parent:n:0): split by hand, each part unescaped.
		static Dictionary<string, string> Query(string rawUrl) {
			var q = new Dictionary<string, string>();
			var i = rawUrl.IndexOf('?');
			if (i < 0) return q;
			foreach (var part in rawUrl.Substring(i + 1).Split('&')) {
				var eq = part.IndexOf('=');
				if (eq > 0) q[Uri.UnescapeDataString(part.Substring(0, eq))] = Uri.UnescapeDataString(part.Substring(eq + 1));
			}
			return q;
		}

		object Route(HttpListenerRequest req, string[] seg, ref string type) {
			string m = req.HttpMethod, text;
			byte[] raw;
			using (var ms = new MemoryStream()) { req.InputStream.CopyTo(ms); raw = ms.ToArray(); }
			text = Encoding.UTF8.GetString(raw);
			if (seg[0] == "upload" && seg.Length == 2) {
				lock (sync) {
					if (!blobTypes.ContainsKey(seg[1])) throw NotFound("Upload");
					if (m == "PUT") { blobs[seg[1]] = raw; return ""; }
					if (!blobs.ContainsKey(seg[1])) throw NotFound("File content");
					type = blobTypes[seg[1]];
					return blobs[seg[1]];
				}
			}
			if (seg[0] == "publish" && m == "POST") {
				var env = Body<Envelope>(text);
				var topic = env.topic ?? "";
				string jwt = req.Headers["Authorization"] ?? "", owned;
				lock (sync) {
					if (!jwts.TryGetValue(jwt, out owned) || owned != topic) throw new HttpError(401, "unauthorized", "Unauthorized");
					foreach (var sub in subs.Where(s => s.Topics.Contains(topic))) sub.Queue.TryAdd(Json.Encode(env));
				}
				type = "text/plain";
				return "OK";
			}
			if (seg[0] != "api" || seg.Length < 2) throw NotFound("Path");
			var q = Query(req.RawUrl);
			if (seg[1] == "resellerauth" && m == "POST") return ResellerAuth(Body<ResellerLogin>(text));
			var user = Auth(req);
			if (m != "GET" && seg[1] != "rpc" && !user.role.Any(r => r == API.Role.LocalAdmin || r == API.Role.DocAdmin || r == API.Role.DocEditor))
				throw new HttpError(403, "forbidden", "Forbidden");
			var id = seg.Length > 2 ? ParseId(seg[2]) : 0;
			lock (sync) {
				switch (seg[1] + " " + m + " " + (seg.Length > 3 ? seg[3] : seg.Length > 2 ? "id" : "")) {
					case "me GET ":
						return new API.User { id = user.id, name = user.name, email = user.email, active = user.active, reseller = user.reseller,
							role = user.role, org = data.org };
					case "docTypes GET ": return List(data.docTypes, q);
					case "stores GET ": return List(data.stores, q);
					case "roles GET ": return List(data.roles, q);
					case "folders GET ": return List(data.folders, q);
					case "folders POST ": return CreateFolder(Body<Folder>(text));
					case "documents GET ": return ListDocuments(q);
					case "documents GET id": return Doc(id);
					case "documents POST ": return CreateDocument(Body<API.Document>(text));
					case "documents PATCH id": return PatchDocument(Doc(id), text);
					case "documents DELETE id":
						var doc = Doc(id);
						docs.Remove(doc);
						docFiles.Remove(id);
						return doc;
					case "documents GET pages": return Pages(Doc(id));
					case "files POST ": return PostFile(text);
				}
				if (seg[1] == "rpc" && m == "POST" && seg.Length == 3) return Rpc(seg[2], text, ref type);
			}
			throw NotFound("Path /" + string.Join("/", seg));
		}

		static long ParseId(string s) {
			long id;
			return long.TryParse(s, out id) ? id : -1;
		}

		API.User Auth(HttpListenerRequest req) {
			long id;
			var token = req.Headers["Authorization"] ?? "";
			var user = data.tokens.TryGetValue(token, out id) ? data.users.FirstOrDefault(u => u.id == id && u.active) : null;
			if (user == null) throw new HttpError(401, "unauthorized", "Unauthorized");
			return user;
		}

		object ResellerAuth(ResellerLogin a) {
			var r = data.reseller;
			var user = data.users.FirstOrDefault(u => u.active && (string.Equals(u.email, a.user, StringComparison.OrdinalIgnoreCase) || string.Equals(u.name, a.user, StringComparison.OrdinalIgnoreCase)));
			if (r == null || a.code != r.code || !string.Equals(a.org, r.org, StringComparison.OrdinalIgnoreCase) || user == null || a.password != user.password)
				throw new HttpError(401, "unauthorized", "Unauthorized");
			var token = "tok-" + Guid.NewGuid().ToString("N");
			lock (sync) data.tokens[token] = user.id;
			return new API.AuthReseller { token = token, org = data.org.id };
		}

		object Rpc(string name, string text, ref string type) {
			switch (name) {
				case "EmailAlert":
					var mail = Body<Dictionary<string, object>>(text);
					object subject, body;
					mail.TryGetValue("subject", out subject);
					mail.TryGetValue("body", out body);
					Emails.Add(new[] { "" + subject, "" + body });
					Console.WriteLine("EMAIL ALERT: " + subject + ": " + ("" + body).Replace("\n", " / "));
					return "\"OK\"";
				case "NotifyAck":
					type = "text/plain";
					return "OK";
				case "NewPublishToken":
					var topic = "" + Body<Dictionary<string, object>>(text).FirstOrDefault(kv => kv.Key == "id").Value;
					if (topic == "") throw Bad("Need id");
					var jwt = "jwt-" + Guid.NewGuid().ToString("N");
					jwts[jwt] = topic;
					return new Dictionary<string, object> { { "url", Url + "/publish" }, { "jwt", jwt }, { "topic", topic }, { "exp", DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds() } };
				case "NewEventsURL":
					object topics;
					if (!Body<Dictionary<string, object>>(text).TryGetValue("topics", out topics) || !(topics is System.Collections.IList)) throw Bad("Need topics");
					var key = Guid.NewGuid().ToString("N");
					eventUrls[key] = ((System.Collections.IList)topics).Cast<object>().Select(t => "" + t).ToArray();
					return Json.Encode(Url + "/events/" + key);
			}
			throw NotFound("rpc/" + name);
		}

		// text/event-stream: "data: <envelope>" per published message, "data: ping" every 15 s.
		void Events(HttpListenerContext ctx, string key) {
			var sub = new Sub();
			lock (sync) {
				if (!eventUrls.TryGetValue(key, out sub.Topics)) {
					Console.WriteLine("GET /events/" + key + " 404");
					ctx.Response.StatusCode = 404;
					ctx.Response.Close();
					return;
				}
				subs.Add(sub);
			}
			Console.WriteLine("GET /events/" + key + " 200 (stream of " + string.Join(",", sub.Topics) + ")");
			var res = ctx.Response;
			res.ContentType = "text/event-stream";
			res.SendChunked = true;
			res.Headers["Cache-Control"] = "no-cache";
			try {
				var msg = "ok";
				while (true) {
					var bytes = Encoding.UTF8.GetBytes("data: " + msg + "\n\n");
					res.OutputStream.Write(bytes, 0, bytes.Length);
					res.OutputStream.Flush();
					if (!sub.Queue.TryTake(out msg, 15000)) {
						if (sub.Queue.IsAddingCompleted) break;
						msg = "ping";
					}
				}
			} catch (System.Exception) {
			} finally {
				lock (sync) subs.Remove(sub);
				try { res.Close(); } catch (System.Exception) { }
			}
		}
	}
}
