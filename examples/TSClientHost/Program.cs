// Example: plays the part of mstsc, the Remote Desktop client that hosts the scanning plug-in Scan.TSClient.
// It hands the plug-in its channel entry points, raises the channel events, sends the requests the Agent's
// TSServer would send (framed by Scan.Transport, split in chunks as the channel delivers them), and prints what
// the plug-in leaves: the response files, the page files and the events it published to the document service.
// Start the document service stand-in first (mono stubs/ApiServer/bin/Debug/net48/ApiServer.exe 8800), then
//   WIA_FEEDER_DIR=<folder of images> PATH=$PWD/stubs:$PATH xvfb-run -a mono examples/TSClientHost/bin/Debug/net48/TSClientHost.exe http://127.0.0.1:8800
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using BribeMex;
using Scan;
using Tools.Common;
using Win32;

namespace TSClientHost {
	class Envelope { public string topic; public Message message; }
	class Message { public string id, kind, file, data; public int seq; public bool stub; }

	static class Program {
		static WtsApi32.ChannelInitEventDelegate InitEvent;
		static WtsApi32.ChannelOpenEventDelegate OpenEvent;
		static IntPtr InitHandle = new IntPtr(1);
		const int OpenHandle = 7, ChunkLength = 1600; // CHANNEL_CHUNK_LENGTH
		static readonly BlockingCollection<string> Events = new BlockingCollection<string>();
		static PubInfo Pub;

		static string Post(string url, object body) {
			var req = (HttpWebRequest)WebRequest.Create(url);
			req.Method = "POST";
			req.ContentType = "application/json";
			req.Headers["Authorization"] = "tok-admin";
			using (var w = new StreamWriter(req.GetRequestStream())) w.Write(Json.Encode(body));
			using (var res = req.GetResponse())
			using (var r = new StreamReader(res.GetResponseStream())) return r.ReadToEnd();
		}

		static string Short(string s, int max = 150) {
			return s == null ? "(none)" : s.Length > max ? s.Substring(0, max) + "... (" + s.Length + " chars)" : s;
		}

		// The channel delivers one write in chunks of at most 1600 bytes, each with the total length and First/Last flags.
		static void Deliver(byte[] frame, params int[] cuts) {
			var ends = cuts.Concat(Enumerable.Range(1, frame.Length / ChunkLength).Select(i => i * ChunkLength)).Where(c => c > 0 && c < frame.Length)
				.Concat(new[] { frame.Length }).Distinct().OrderBy(c => c).ToArray();
			for (int i = 0, start = 0; i < ends.Length; start = ends[i++]) {
				var chunk = frame.Skip(start).Take(ends[i] - start).ToArray();
				var flags = (start == 0 ? WtsApi32.ChannelFlags.First : 0) | (ends[i] == frame.Length ? WtsApi32.ChannelFlags.Last : 0);
				OpenEvent(OpenHandle, WtsApi32.ChannelEvents.DataReceived, chunk, chunk.Length, (uint)frame.Length, flags);
			}
			if (ends.Length > 1) Console.WriteLine("  (delivered in " + ends.Length + " DataReceived calls: " + string.Join(", ", ends.Select((e, i) => e - (i == 0 ? 0 : ends[i - 1]))) + " bytes)");
		}

		static string Request(string method, object[] args, params int[] cuts) {
			var req = new JsonRequest { id = Guid.NewGuid().ToString(), method = method, args = args, pub = Pub };
			Console.WriteLine();
			Console.WriteLine("== " + method + " " + Short(Json.Encode(args), 200) + "  (id " + req.id + ")");
			Deliver(Transport.Encode(Transport.TYPE_JSON_REQ, req), cuts);
			// The events of this request, up to its final one.
			for (var until = DateTime.Now.AddSeconds(30); DateTime.Now < until;) {
				string line;
				if (!Events.TryTake(out line, 1000)) continue;
				var env = Json.Decode<Envelope>(line.Substring(5).Trim());
				if (env?.message?.id != req.id) continue;
				Console.WriteLine("  event " + Short(line, 200));
				if (env.message.kind == "final") break;
			}
			var dir = Path.GetFullPath(Scanning.CmdDir);
			var respFile = Path.Combine(dir, req.id + ".json");
			var resp = File.Exists(respFile) ? File.ReadAllText(respFile) : null;
			Console.WriteLine("  file " + respFile + ": " + Short(resp, 300));
			var pages = Path.Combine(dir, req.id);
			if (Directory.Exists(pages)) {
				foreach (var f in Directory.GetFiles(pages).OrderBy(f => f, StringComparer.Ordinal)) {
					var text = File.ReadAllText(f);
					var img = f.EndsWith("-final.json") || f.EndsWith("-ping.json") ? null : Json.Decode<ImageResult>(text);
					Console.WriteLine("  page file " + req.id + "/" + Path.GetFileName(f) + " (" + new FileInfo(f).Length + " B): " +
						(img == null ? text : "Key " + img.Key + ", StdDev " + img.StdDev + ", Barcodes [" + string.Join(", ", img.Barcodes ?? new List<string>()) + "], JPEG " + (img.Content?.Length ?? 0) + " B"));
				}
			}
			return resp;
		}

		static int Main(string[] args) {
			var baseUrl = (args.Length > 0 ? args[0] : "http://127.0.0.1:8800").TrimEnd('/');
			Console.WriteLine("mstsc stand-in: document service " + baseUrl + ", feeder folder " + Environment.GetEnvironmentVariable("WIA_FEEDER_DIR"));

			// The publish token and the event stream for one topic, as the Agent's TSEvents gets them.
			var topic = "dbt/" + Guid.NewGuid().ToString("N");
			Pub = Json.Decode<PubInfo>(Post(baseUrl + "/api/rpc/NewPublishToken", new { id = topic }));
			var eventsUrl = Json.Decode<string>(Post(baseUrl + "/api/rpc/NewEventsURL", new { topics = new[] { topic } }));
			Console.WriteLine("publish to " + Pub.url + " (topic " + Pub.topic + "), events from " + eventsUrl);
			var subscribed = new ManualResetEvent(false);
			new Thread(() => {
				var req = (HttpWebRequest)WebRequest.Create(eventsUrl);
				req.ReadWriteTimeout = 120000;
				using (var res = req.GetResponse())
				using (var r = new StreamReader(res.GetResponseStream(), Encoding.UTF8)) {
					for (string line; (line = r.ReadLine()) != null;) {
						if (line == "data: ok") subscribed.Set();
						else if (line.StartsWith("data: {")) Events.Add(line);
					}
				}
			}) { IsBackground = true }.Start();
			if (!subscribed.WaitOne(10000)) throw new Exception("no event stream");

			// mstsc loads the plug-in and calls its entry with the channel functions.
			var entry = new WtsApi32.ChannelEntryPoints {
				Size = Marshal.SizeOf(typeof(WtsApi32.ChannelEntryPoints)),
				ProtocolVersion = 1,
				VirtualChannelInit = (ref IntPtr handle, WtsApi32.ChannelDef[] channels, int count, int version, WtsApi32.ChannelInitEventDelegate proc) => {
					handle = InitHandle;
					InitEvent = proc;
					Console.WriteLine("VirtualChannelInit: channel " + channels[0].name + ", version " + version);
					return WtsApi32.ChannelReturnCodes.Ok;
				},
				VirtualChannelOpen = (IntPtr handle, ref int open, string name, WtsApi32.ChannelOpenEventDelegate proc) => {
					open = OpenHandle;
					OpenEvent = proc;
					Console.WriteLine("VirtualChannelOpen: channel " + name);
					return WtsApi32.ChannelReturnCodes.Ok;
				}
			};
			Console.WriteLine("VirtualChannelEntry: " + TSClient.VirtualChannelEntry(ref entry));
			InitEvent(InitHandle, WtsApi32.ChannelEvents.Initialized, null, 0);
			InitEvent(InitHandle, WtsApi32.ChannelEvents.Connected, null, 0);
			Console.WriteLine("current directory " + Environment.CurrentDirectory + ", command folder " + Path.GetFullPath(Scanning.CmdDir));

			var scanners = Json.Decode<List<Scanner>>(Request("GetScanners", null) ?? "[]");
			var device = scanners.FirstOrDefault()?.Id ?? "";
			Request("DeviceProps", new object[] { device });
			var options = Json.Encode(new ScanOptions { Barcodes = new List<string> { "Code128", "QR" }, ScanOption = new NTwainCommon.NTwainOption() });
			Request("StartScan", new object[] { "cid-1", device, options }, 3, 40); // split inside the header and the payload too
			Request("StopScan", new object[] { device });
			Request("OpenWeb", new object[] { "1", "tok-admin" });
			var log = Path.Combine(Path.GetTempPath(), "stand-ins.log");
			Thread.Sleep(500);
			if (File.Exists(log)) Console.WriteLine("  xdg-open stand-in log: " + File.ReadLines(log).LastOrDefault(l => l.Contains(" xdg-open ")));
			Request("StartScan", new object[] { "cid-1", "no-such-scanner", options });

			InitEvent(InitHandle, WtsApi32.ChannelEvents.Terminated, null, 0);
			Console.WriteLine();
			Console.WriteLine("Terminated");
			Environment.Exit(0); // the plug-in's TWAIN thread is a foreground thread: mstsc's process ends it
			return 0;
		}
	}
}
