using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using BribeMex;
using Scan;
using Tools.Common;
using Win32;
using Xunit;

namespace Tests
{
    /// <summary>
    /// One TSClientHost is built for the whole collection and disposed after its last test.
    /// </summary>
    [CollectionDefinition("TSClient", DisableParallelization = true)]
    public class TSClientCollection : ICollectionFixture<TSClientHost> { }

    // Plays mstsc for the collection: feeder pages, the document service stand-in with a publish token and
    // the event stream of its topic, and the plug-in loaded through its channel entry and events.
    public class TSClientHost : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "tsclient-tests-" + Guid.NewGuid().ToString("N"));
        public readonly ApiServer.Server Server;
        public readonly PubInfo Pub;
        public readonly BlockingCollection<ApiServer.Message> Events = new BlockingCollection<ApiServer.Message>();
        public string Opened;
        /// <summary>
        /// Kept so the plug-in's init callback can be raised again, as in Dispose.
        /// </summary>
        WtsApi32.ChannelInitEventDelegate init;

        public TSClientHost()
        {
            Directory.CreateDirectory(Path.Combine(Dir, "feeder")); // two pages, the second with a barcode
            Page("1-text.png", null);
            Page("2-code.png", new ZXing.BarcodeWriter { Format = ZXing.BarcodeFormat.CODE_128, Options = new ZXing.Common.EncodingOptions { Width = 600, Height = 200 } }.Write("INV-1001"));
            Environment.SetEnvironmentVariable("WIA_FEEDER_DIR", Path.Combine(Dir, "feeder"));
            // Response files land here as <request id>.json, and page files in a folder named by
            // the id.
            Scanning.CmdDir = Path.Combine(Dir, "cmd");

            Server = AgentFixture.StartApi();
            // A fresh topic per run keeps events from other runs out of Events.
            var topic = "dbt/" + Guid.NewGuid().ToString("N");
            Pub = Json.Decode<PubInfo>(Post("rpc/NewPublishToken", new { id = topic }));
            var url = Json.Decode<string>(Post("rpc/NewEventsURL", new { topics = new[] { topic } }));
            var subscribed = new ManualResetEvent(false);
            // Runs in the background so it never keeps the process alive. Substring(6) strips the
            // "data: " prefix.
            new Thread(() =>
            {
                using (var r = new StreamReader(WebRequest.Create(url).GetResponse().GetResponseStream()))
                    for (string line; (line = r.ReadLine()) != null;)
                        if (line == "data: ok") subscribed.Set();
                        else if (line.StartsWith("data: {")) Events.Add(Json.Decode<ApiServer.Envelope>(line.Substring(6)).message);
            }) { IsBackground = true }.Start();
            // Wait for the subscription before loading the plug-in, so no event is lost.
            Assert.True(subscribed.WaitOne(10000));

            // Init hands back handle 1 and captures the callback. Open assigns handle 7, which
            // Deliver uses, and records the channel name and callback method.
            var entry = new WtsApi32.ChannelEntryPoints
            {
                VirtualChannelInit = (ref IntPtr h, WtsApi32.ChannelDef[] defs, int n, int v, WtsApi32.ChannelInitEventDelegate proc) => { h = new IntPtr(1); init = proc; return WtsApi32.ChannelReturnCodes.Ok; },
                VirtualChannelOpen = (IntPtr h, ref int open, string name, WtsApi32.ChannelOpenEventDelegate proc) => { open = 7; Opened = name + " " + proc.Method.Name; return WtsApi32.ChannelReturnCodes.Ok; }
            };
            Assert.True(TSClient.VirtualChannelEntry(ref entry));
            // Initialized must come before Connected. Connected is what opens the channel.
            init(new IntPtr(1), WtsApi32.ChannelEvents.Initialized, null, 0);
            init(new IntPtr(1), WtsApi32.ChannelEvents.Connected, null, 0);
        }

        void Page(string name, Bitmap code)
        {
            using (var b = new Bitmap(850, 1100))
            using (var g = Graphics.FromImage(b))
            {
                g.Clear(Color.White);
                g.DrawString("INVOICE 1001\nAcme Ltd", new Font(FontFamily.GenericSansSerif, 28), Brushes.Black, 60, 500);
                if (code != null) g.DrawImage(code, 100, 100);
                b.Save(Path.Combine(Dir, "feeder", name), ImageFormat.Png);
            }
        }

        string Post(string path, object body)
        {
            var wc = new WebClient();
            wc.Headers["Authorization"] = "tok-admin";
            return wc.UploadString(Server.Url + "/api/" + path, Json.Encode(body));
        }

        public void Dispose()
        {
            // ?. because the constructor may have failed before init was captured.
            init?.Invoke(new IntPtr(1), WtsApi32.ChannelEvents.Terminated, null, 0);
            Server.Stop();
            // Best effort. A file still held open must not fail the run.
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }

    [Collection("TSClient")]
    public class TSClientTests
    {
        const string Feeder = "{6BDD1FC6-810F-11D0-BEC7-08002BE2092F}\\0000";
        static readonly string opts = Json.Encode(new ScanOptions { Barcodes = new List<string> { "Code128" }, ScanOption = new NTwainCommon.NTwainOption() });
        readonly TSClientHost host;

        public TSClientTests(TSClientHost host) { this.host = host; }

        static void Deliver(byte[] data)
        {
            // Each delivery passes its own length as both the chunk length and the total length.
            TSClient.VirtualChannelOpenEvent(7, WtsApi32.ChannelEvents.DataReceived, data, data.Length, (uint)data.Length, WtsApi32.ChannelFlags.Only);
        }

        // Sends a framed request (whole or in chunks); checks its events (ack, then seq 1, 2, 3... up to the
        // final one, which carries the response) and returns the response file.
        (string resp, List<ApiServer.Message> events) Run(string method, object[] args, Func<byte[], byte[][]> split = null)
        {
            // The id ties the events and the response file to this request.
            var id = Guid.NewGuid().ToString();
            var data = Transport.Encode(Transport.TYPE_JSON_REQ, new JsonRequest { id = id, method = method, args = args, pub = host.Pub });
            foreach (var chunk in split?.Invoke(data) ?? new[] { data }) Deliver(chunk);
            var events = new List<ApiServer.Message>();
            // Waits up to 30 s in total, 1 s per take. Events for other ids are dropped.
            for (var until = DateTime.Now.AddSeconds(30); DateTime.Now < until && events.LastOrDefault()?.kind != "final";)
                if (host.Events.TryTake(out var m, 1000) && m.id == id) events.Add(m);
            var respFile = Path.Combine(Scanning.CmdDir, id + ".json");
            Assert.True(File.Exists(respFile), method + ": no response file");
            var resp = File.ReadAllText(respFile);
            Assert.Equal("ack", events[0].kind);
            // seq starts at 0 with the ack and rises without gaps.
            Assert.Equal(Enumerable.Range(0, events.Count), events.Select(e => e.seq));
            Assert.Equal("final", events.Last().kind);
            Assert.Equal(resp, events.Last().data);
            return (resp, events);
        }

        [Fact]
        public void ConnectedOpensTheChannelAndGetScannersListsTheFeeder()
        {
            Assert.Equal("DBLX VirtualChannelOpenEvent", host.Opened);
            var scanners = Json.Decode<List<Scanner>>(Run("GetScanners", null).resp);
            Assert.Contains(scanners, s => s.Id == Feeder && s.Name == "WIA Feeder Scanner");
        }

        [Fact]
        public void DevicePropsOfTheFeeder()
        {
            var props = Json.Decode<List<DeviceProperty>>(Run("DeviceProps", new object[] { Feeder }).resp);
            var select = props.Single(p => p.Name == "Document Handling Select");
            Assert.False(select.ForItem);
            Assert.Equal(new[] { 1m, 2m, 3m, 4m, 5m }, select.Options.Select(Convert.ToDecimal));
            Assert.True(props.Single(p => p.Name == "Bits Per Pixel").ForItem);
        }

        [Fact]
        public void StartScanSplitInChunksLeavesPagesAndResponse()
        {
            // Two chunks (the first inside the length field), then the empty end frame on its own.
            var (resp, events) = Run("StartScan", new object[] { "cid-1", Feeder, opts }, d => new[] { d.Take(3).ToArray(), d.Skip(3).Take(d.Length - 8).ToArray(), d.Skip(d.Length - 5).ToArray() });
            var result = Json.Decode<List<ImageResult>>(resp);
            Assert.Equal(2, result.Count);
            // The response leaves content out. Each page's image is only in its own page file.
            Assert.All(result, r => Assert.Null(r.Content));
            Assert.Empty(result[0].Barcodes);
            Assert.Equal(new[] { "Code128:INV-1001" }, result[1].Barcodes);

            // Pings may come at any point, so they are ignored in the order check.
            Assert.Equal(new[] { "ack", "page", "page", "final" }, events.Select(e => e.kind).Where(k => k != "ping"));
            var pages = events.Where(e => e.kind == "page").ToList();
            var dir = Path.Combine(Scanning.CmdDir, events[0].id);
            for (int i = 0; i < 2; i++)
            {
                var text = File.ReadAllText(Path.Combine(dir, pages[i].file));
                var page = Json.Decode<ImageResult>(text);
                // A page too large for an event goes as a stub naming its file.
                Assert.Equal(text.Length > Publisher.MaxEventData, pages[i].stub);
                Assert.Equal(pages[i].stub ? null : text, pages[i].data);
                Assert.Equal(result[i].Key, page.Key);
                // 0xFF 0xD8 is the JPEG start marker.
                Assert.Equal(new byte[] { 0xFF, 0xD8 }, page.Content.Take(2));
            }
            Assert.Single(Directory.GetFiles(dir, "*-final.json"));
        }

        [Fact]
        public void StopScanAnswersOK()
        {
            Assert.Equal("\"OK\"", Run("StopScan", new object[] { Feeder }).resp);
        }

        [Fact]
        public void OpenWebOpensTheWebAppThroughXdgOpen()
        {
            var stubs = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(stubs, "stubs", "xdg-open"))) stubs = Path.GetDirectoryName(stubs.TrimEnd('/'));
            string path = Environment.GetEnvironmentVariable("PATH"), tmp = Environment.GetEnvironmentVariable("TMPDIR");
            Environment.SetEnvironmentVariable("PATH", Path.Combine(stubs, "stubs") + ":" + path);
            Environment.SetEnvironmentVariable("TMPDIR", host.Dir); // where the stand-in logs
            try
            {
                Assert.Equal("\"OK\"", Run("OpenWeb", new object[] { "7", "tok x" }).resp);
                var log = Path.Combine(host.Dir, "stand-ins.log");
                // The opener is logged after the response, so poll for up to 5 s.
                for (int i = 0; i < 50 && !File.Exists(log); i++) Thread.Sleep(100);
                // The space in the token is escaped as %20.
                Assert.EndsWith("xdg-open https://api.bribemex.com/?org=7&token=tok%20x", File.ReadAllText(log).Trim());
            }
            finally
            {
                // Restored in finally so later tests see the original PATH and TMPDIR even when an
                // assert fails.
                Environment.SetEnvironmentVariable("PATH", path);
                Environment.SetEnvironmentVariable("TMPDIR", tmp);
            }
        }

        [Fact]
        public void StartScanOnAnUnknownDeviceAnswersItsError()
        {
            var (resp, events) = Run("StartScan", new object[] { "cid-1", "no-such-scanner", opts });
            // As the Agent reads an error response (Util.DecodeResponse).
            Assert.Equal("Scanner not found", Json.Decode<Dictionary<string, string>>(resp)["Msg"]);
            Assert.DoesNotContain(events, e => e.kind == "page");
            // A call that lacks its device id still gets a response, with Msg set.
            Assert.Contains("Msg", Json.Decode<Dictionary<string, string>>(Run("DeviceProps", new object[0]).resp).Keys); // no device id: answered too
        }
    }
}
