using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Agent;
using BribeMex;
using Tools.Common;
using Xunit;
using static Tests.AgentFixture;
using API = BribeMex.API;
using Settings = Agent.Properties.Settings;

namespace Tests;

// Agent.exe's jobs through its own joins: Program.Server started once, as Main starts it, and called over HTTP as the web app
// calls it, on its default port (BribeMex.Util calls it there), against the document service stand-in (stubs/ApiServer) and the WIA feeder stand-in (stubs/WIA.cs).
public class AgentFixture : IDisposable
{
    public readonly ApiServer.Server Api;
    public readonly Client Admin;
    public readonly string Url;
    static readonly string[] Keys = { "TELVEROHost", "Session", "Config", "WatchConfig" };
    readonly object[] saved = new object[Keys.Length];
    readonly string path = Environment.GetEnvironmentVariable("PATH"), cwd = Environment.CurrentDirectory, log = Tools.Common.Util.LogPath;

    public AgentFixture()
    {
        var bin = AppDomain.CurrentDomain.BaseDirectory;
        Environment.SetEnvironmentVariable("PATH", Path.GetFullPath(Path.Combine(bin, "../../../../stubs")) + Path.PathSeparator + path); // netsh, xdg-open
        Environment.CurrentDirectory = bin; // as Main does
        Tools.Common.Util.LogPath = Path.Combine(bin, "agent-tests.log");
        // Each key's value is kept and then blanked, so the agent starts with no saved session,
        // host or config. Dispose writes the kept values back and saves them.
        for (int i = 0; i < Keys.Length; i++) { saved[i] = Settings.Default[Keys[i]]; Settings.Default[Keys[i]] = ""; }
        Api = StartApi();
        Admin = new Client(Api.Url, 1, "tok-admin");
        Url = "http://127.0.0.1:" + Program.Port;
        Importer.ResumeJobs();
        Agent.Util.UpdateWatcher();
        Program.Server.Start();
        // A refused connection throws, and Try counts that as not yet, so this polls until the
        // listener answers.
        Until(() => Http("OPTIONS", "/rpc").Status == 200, "the agent listens");
        // The last argument is false, so this session is not remembered and the blanked Session
        // setting stays blank.
        Assert.Equal("true", Rpc("SetSession", Api.Url, "tok-admin", "1", "tests", false));
    }

    public void Dispose()
    {
        // Restore and save come before UpdateWatcher, so the watcher follows the restored config
        // rather than a test's.
        for (int i = 0; i < Keys.Length; i++) Settings.Default[Keys[i]] = saved[i];
        Settings.Default.Save();
        Agent.Util.UpdateWatcher();
        Program.Server.Stop();
        Api.Stop();
        Tools.Common.Util.LogPath = log;
        Environment.CurrentDirectory = cwd;
        Environment.SetEnvironmentVariable("PATH", path);
    }

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        try { return ((IPEndPoint)l.LocalEndpoint).Port; } finally { l.Stop(); }
    }

    /// <summary>The document service stand-in on a free loopback port, with its data.json.</summary>
    public static ApiServer.Server StartApi() => ApiServer.Server.Start(FreePort(), Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json"));

    public static void Until(Func<bool> done, string what)
    {
        // Polls every 100 ms for up to 20 s. An exception from done counts as not done, and the
        // timeout message names what was awaited.
        for (var end = DateTime.UtcNow.AddSeconds(20); !Try(done); Thread.Sleep(100))
            if (DateTime.UtcNow > end) throw new TimeoutException("Timed out waiting until " + what);
    }

    static bool Try(Func<bool> f) { try { return f(); } catch (Exception) { return false; } }

    public Answer Http(string method, string pathAndQuery, byte[] body = null, string type = null, string origin = null)
    {
        var req = (HttpWebRequest)WebRequest.Create(Url + pathAndQuery);
        req.Method = method;
        if (origin != null) req.Headers["Origin"] = origin; // as a web page's call
        if (body != null)
        {
            req.ContentType = type;
            using (var s = req.GetRequestStream()) s.Write(body, 0, body.Length);
        }
        HttpWebResponse res;
        try { res = (HttpWebResponse)req.GetResponse(); }
        catch (WebException e) when (e.Response != null) { res = (HttpWebResponse)e.Response; }
        using (res)
        using (var ms = new MemoryStream())
        {
            res.GetResponseStream().CopyTo(ms);
            return new Answer { Status = (int)res.StatusCode, Headers = res.Headers, Bytes = ms.ToArray() };
        }
    }

    public Answer Post(JsonRequest req, string origin = null) => Http("POST", "/rpc", Encoding.UTF8.GetBytes(Json.Encode(req)), "application/json", origin);

    /// <summary>POST /rpc {id, method, args}: the JSON of the Result, null when answered 202.</summary>
    public string Rpc(string method, params object[] args)
    {
        // The fixed id r1 must come back in the reply. A request with no id is answered 202 with
        // no result, as the ListDir test shows.
        var a = Post(new JsonRequest { id = "r1", method = method, args = args });
        Assert.True(a.Status == 200 || a.Status == 202, method + ": " + a.Status);
        if (a.Status == 202) return null;
        var reply = Json.Decode<Ev<object>>(a.Text);
        Assert.Equal("r1", reply.Id);
        // The Result is encoded again so callers compare JSON text, for example "true" for a
        // boolean.
        return Json.Encode(reply.Result);
    }

    public T Rpc<T>(string method, params object[] args) => Json.Decode<T>(Rpc(method, args));

    /// <summary>
    /// An exact name match. SingleOrDefault gives null for none and throws for two, and documents
    /// outlive each test in the shared fixture, so each test uses its own names.
    /// </summary>
    public API.Document Doc(string name) => Admin.GetDocuments(new API.ListRequest { filter = "name:s:" + name }).result.SingleOrDefault();

    public Dictionary<long, API.File> Files(long docId) => Admin.Request<API.Pages>("GET", "documents/" + docId + "/pages").files;

    public static string Content(API.File file) => new WebClient().DownloadString(file.url);

    public static string TempDir() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "agent-tests-" + Guid.NewGuid())).FullName;
}

public class Answer
{
    public int Status; public WebHeaderCollection Headers; public byte[] Bytes;
    public string Text => Encoding.UTF8.GetString(Bytes);
}

public class Ev<T> { public string Id, Broadcast; public T Result; }

/// <summary>A request body that comes in a few bytes a read.</summary>
public class Trickle : MemoryStream
{
    public Trickle(byte[] bytes) : base(bytes) { }
    /// <summary>
    /// At most seven bytes, fewer than the 11 of the closing "\r\n--XyZ--\r\n", so the end marker
    /// always spans at least two reads.
    /// </summary>
    public override int Read(byte[] buffer, int offset, int count) => base.Read(buffer, offset, Math.Min(count, 7));
}

/// <summary>A subscriber of /events?cid=: the data lines of the stream, read in the background.</summary>
public class Sse : IDisposable
{
    readonly BlockingCollection<string> data = new BlockingCollection<string>();
    readonly HttpWebRequest req;

    public Sse(AgentFixture f, string cid)
    {
        req = (HttpWebRequest)WebRequest.Create(f.Url + "/events?cid=" + cid);
        // Infinite timeouts, so the long-lived event stream is not cut off while the test waits.
        req.Timeout = req.ReadWriteTimeout = Timeout.Infinite;
        new Thread(() =>
        {
            try
            {
                using (var r = new StreamReader(req.GetResponse().GetResponseStream()))
                    for (string l; (l = r.ReadLine()) != null;)
                        if (l.StartsWith("data: ")) data.Add(l.Substring(6));
            }
            catch (Exception) { }
        }) { IsBackground = true }.Start();
        // That first data line is taken and dropped here, so Next sees only the events that
        // follow.
        Assert.True(data.TryTake(out _, 20000), "subscribed"); // a PING on subscribing
    }

    /// <summary>The next event with this Broadcast, skipping others (PING, console).</summary>
    public Ev<T> Next<T>(string broadcast)
    {
        var end = DateTime.UtcNow.AddSeconds(30);
        // The wait is recomputed from the deadline each time. It is clamped at 0, since a negative
        // count is invalid (or infinite at -1), while 0 returns at once. Lines with another
        // Broadcast are consumed and lost.
        for (string line; data.TryTake(out line, Math.Max(0, (int)(end - DateTime.UtcNow).TotalMilliseconds));)
            if (Json.Decode<Ev<object>>(line).Broadcast == broadcast) return Json.Decode<Ev<T>>(line);
        throw new TimeoutException("no " + broadcast + " event");
    }

    /// <summary>
    /// Aborting ends the blocking read; the reader thread swallows the resulting exception.
    /// </summary>
    public void Dispose() { req.Abort(); }
}

/// <summary>
/// Every class in this collection shares one AgentFixture, and xUnit runs them one after another,
/// which they need since they share the agent's statics and port.
/// </summary>
[CollectionDefinition("Agent")]
public class AgentCollection : ICollectionFixture<AgentFixture> { }

[Collection("Agent")]
public class AgentTests
{
    readonly AgentFixture f;
    public AgentTests(AgentFixture f) { this.f = f; }

    [Fact]
    public void RpcRunsListDirAndAnswersByTheProtocol()
    {
        var dir = TempDir();
        Directory.CreateDirectory(Path.Combine(dir, "sub"));
        File.WriteAllText(Path.Combine(dir, "a.txt"), "a");
        var list = f.Rpc<List<Dictionary<string, string>>>("ListDir", dir);
        // "sub" comes before "a.txt", so folders are listed ahead of files rather than in name
        // order.
        Assert.Equal(new[] { "sub:folder", "a.txt:file" }, list.Select(e => e["name"] + ":" + e["type"]));
        Assert.Equal(Path.Combine(dir, "a.txt"), list[1]["path"]);
        var home = f.Rpc<List<Dictionary<string, string>>>("ListDir", "%HOME%");
        Assert.NotEmpty(home);
        Assert.All(home, e => Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), Path.GetDirectoryName(e["path"])));

        Assert.Equal(202, f.Post(new JsonRequest { method = "ListDir", args = new object[] { dir } }).Status);
        var bad = f.Post(new JsonRequest { id = "x", method = "StartScan", args = new object[] { "c", "no-such-scanner", "{\"Barcodes\":[]}" } });
        Assert.Equal(400, bad.Status);
        Assert.Equal("Scanner not found", Json.Decode<Dictionary<string, string>>(bad.Text)["message"]);
        Assert.Equal(405, f.Http("GET", "/rpc").Status);
        var cors = f.Http("OPTIONS", "/rpc");
        Assert.Equal(new[] { "200", "*", "*", "true" }, new[] { "" + cors.Status, cors.Headers["Access-Control-Allow-Origin"],
            cors.Headers["Access-Control-Allow-Methods"], cors.Headers["Access-Control-Allow-Private-Network"] });
        Assert.Contains("Content-Type", cors.Headers["Access-Control-Allow-Headers"]);

        // A web page calls from the web app's origin (the session's host) only; before one is known, only to log in.
        var call = new JsonRequest { id = "o", method = "ListDir", args = new object[] { dir } };
        Assert.Equal(403, f.Post(call, "http://other.example").Status);
        var own = f.Post(call, f.Api.Url);
        Assert.Equal("200 " + f.Api.Url, own.Status + " " + own.Headers["Access-Control-Allow-Origin"]);
        // The session and host are cleared so no web app origin is known, and finally puts both
        // back whatever SetSession did.
        var (session, host) = (Program.Session, Settings.Default.TELVEROHost);
        (Program.Session, Settings.Default.TELVEROHost) = (null, "");
        try
        {
            Assert.Equal(403, f.Post(call, "http://app.example").Status);
            Assert.Equal(200, f.Post(new JsonRequest { id = "s", method = "SetSession", args = new object[] { f.Api.Url, "tok-admin", "1", "tests", false } }, "http://app.example").Status);
        }
        finally { (Program.Session, Settings.Default.TELVEROHost) = (session, host); }
        Directory.Delete(dir, true);
    }

    [Fact]
    public void SetSessionLogsInWithAGoodTokenOnly()
    {
        var doc = f.Admin.CreateDocument(new API.Document { name = "session-doc", type = 1 });
        ToolStripItem dashboard = null; // the tray menu, made and run on a UI thread as Main does
        var ui = new Thread(() => { dashboard = Program.Ctrl.CreateMenu().Items.Cast<ToolStripItem>().Single(i => i.Text == "Dashboard"); Application.Run(); }) { IsBackground = true };
        // The apartment state must be set before Start; WinForms needs an STA thread for its
        // controls.
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        Until(() => dashboard != null, "the tray menu");
        Assert.False(dashboard.Available);
        Assert.Equal("true", f.Rpc("SetSession", f.Api.Url, "tok-admin", "1", "tests", true));
        Assert.True(dashboard.Available); // shown once logged in
        Assert.Equal("session-doc", f.Rpc<API.Document>("TestClient", doc.id).name);
        Assert.Equal("tok-admin", Json.Decode<Session>(f.Rpc<Dictionary<string, string>>("GetUserConfig", "Session")["Session"]).Token);
        Assert.Equal(f.Api.Url, f.Rpc<Dictionary<string, string>>("GetUserConfig", "TELVEROHost")["TELVEROHost"]);

        Assert.Equal("false", f.Rpc("SetSession", f.Api.Url, "tok-nobody", "1", "tests", true));
        Assert.Equal("true", f.Rpc("SetSession", f.Api.Url, "tok-nobody", "1", "tests", false)); // not remembered: the saved session stands
        // The rejected token left the remembered session in place.
        Assert.Equal("tok-admin", Program.Session.Token);
    }

    [Fact]
    public void ClientLibrarySetsTheSessionOfTheAgent()
    {
        var saved = Settings.Default["Session"];
        Settings.Default["Session"] = ""; // SetAuthToken does not remember its session: a remembered one would stand
        try
        {
            BribeMex.Util.SetAuthToken(f.Api.Url, "tok-reader", 1);
            Assert.Equal("tok-reader", Program.Session.Token);
        }
        finally
        {
            // The admin session is set again so the tests after this one still have it.
            Assert.Equal("true", f.Rpc("SetSession", f.Api.Url, "tok-admin", "1", "tests", false));
            Settings.Default["Session"] = saved;
        }
    }

    [Fact]
    public void UserConfigIsSavedAndRead()
    {
        Assert.Null(f.Rpc("SetUserConfig", "WatchConfig", "{\"setForm\":2}"));
        Assert.Equal("{\"setForm\":2}", new Settings().WatchConfig); // saved: a fresh instance reads it back
        var all = f.Rpc<Dictionary<string, string>>("GetUserConfig", "");
        // "" asks for every setting: exactly the four keys the fixture blanks.
        Assert.Equal(new[] { "Config", "Session", "TELVEROHost", "WatchConfig" }, all.Keys.OrderBy(k => k));
        Assert.Equal("{\"setForm\":2}", all["WatchConfig"]);
    }

    [Fact]
    public void UploadGoesThroughTheQueueToTheDocumentAndIsPublished()
    {
        var doc = f.Admin.CreateDocument(new API.Document { name = "upload-doc", type = 1 });
        // The cast wraps, for example i = 37 gives 259, which becomes 3. The bytes vary, so a
        // misplaced or dropped chunk would show in the comparison.
        var content = Enumerable.Range(0, 5000).Select(i => (byte)(i * 7)).ToArray(); // more than GetFile's 1 KB buffer
        var cid = Guid.NewGuid().ToString("N");
        using (var sse = new Sse(f, cid))
        {
            Func<byte[], byte[]> multipart = c => Encoding.ASCII.GetBytes("--XyZ\r\nContent-Disposition: form-data; name=\"file\"; filename=\"scan.jpg\"\r\nContent-Type: image/jpeg\r\n\r\n")
                .Concat(c).Concat(Encoding.ASCII.GetBytes("\r\n--XyZ--\r\n")).ToArray();
            var body = multipart(content);
            // The cid ties the upload's event to this subscriber. The answer's text is the
            // Broadcast name of that event.
            var a = f.Http("POST", "/upload?cid=" + cid + "&docid=" + doc.id + "&scanner=S1", body, "multipart/form-data; boundary=XyZ");
            Assert.Equal(200, a.Status);

            var ev = sse.Next<API.File>(a.Text);
            var file = f.Files(doc.id).Values.Single();
            Assert.Equal(ev.Result.id, file.id);
            Assert.Equal(new[] { "scan.jpg", "image/jpeg", "S1" }, new[] { file.name, file.content_type, file.scanner });
            Assert.Equal(content, new WebClient().DownloadData(file.url));

            // As a client's writes may come in: a few bytes a read (header lines and the end split), or the line break before the end at a read's end.
            Assert.Equal(content, Agent.Util.GetFile(Encoding.ASCII, "--XyZ", new Trickle(body)).Content);
            Assert.Equal(new byte[917], Agent.Util.GetFile(Encoding.ASCII, "--XyZ", new MemoryStream(multipart(new byte[917]))).Content);
        }
    }

    [Fact]
    public void ImportCsvCreatesDocumentsAndWritesFailedRows()
    {
        var dir = TempDir();
        File.WriteAllText(Path.Combine(dir, "a.png"), "invoice a");
        var csv = Path.Combine(dir, "import.csv");
        File.WriteAllLines(csv, new[] {
            "Path,DocType,DocTitle,custId,custName",
            "a.png,INV,Imported A,123,\"Acme, Ltd\"",
            "missing.png,INV,Imported B,124,Bob",
            "", // a short row: no file
            "a.png,XXX,Imported C,125,Cat" });
        // Null means answered 202: the import runs as a job, polled below until its byte count is
        // reached.
        Assert.Null(f.Rpc("ImportCSV", csv));

        string jobId = null;
        Until(() =>
        {
            // The CSV's path is unique to this test's temp folder, so Single finds just this job.
            var job = f.Rpc<Dictionary<string, ImportJob>>("ListImportJobs").Single(j => j.Value.Path == csv);
            jobId = job.Key;
            return job.Value.CurrentBytes >= job.Value.TotalBytes;
        }, "the import job is done");
        var doc = f.Doc("Imported A");
        Assert.Equal(1, doc.type);
        Assert.Equal(new[] { "custId=123", "custName=Acme, Ltd" }, doc.values.Select(v => v.field + "=" + v.value).OrderBy(v => v));
        Assert.Equal("invoice a", Content(f.Files(doc.id).Values.Single()));
        Assert.Null(f.Doc("Imported B"));
        // Every field is quoted and a Reason column added. The empty row keeps one empty field,
        // and the file is named after the job id, beside the CSV.
        Assert.Equal(new[] {
            "\"Path\",\"DocType\",\"DocTitle\",\"custId\",\"custName\",\"Reason\"",
            "\"missing.png\",\"INV\",\"Imported B\",\"124\",\"Bob\",\"File not found\"",
            "\"\",\"File not found\"",
            "\"a.png\",\"XXX\",\"Imported C\",\"125\",\"Cat\",\"DocType not found\"" },
            File.ReadAllLines(Path.Combine(dir, "import-" + jobId + "-failed.csv")));

        f.Rpc("DeleteImportJob", jobId);
        // Deleting the job removes it from the list.
        Assert.False(f.Rpc<Dictionary<string, ImportJob>>("ListImportJobs").ContainsKey(jobId));
        Directory.Delete(dir, true);
    }

    [Fact]
    public void WatchedFolderFilesBecomeDocuments()
    {
        var dir = TempDir();
        Directory.CreateDirectory(Path.Combine(dir, "Sub"));
        f.Rpc("SetUserConfig", "Config", Json.Encode(new Config { WatchConfigs = new List<WatchConfig> { new WatchConfig {
            path = dir, setForm = 1, setStore = 2, syncDir = true, createShortcut = true, deleteOnSync = true, openOnSync = true } } }));
        try
        {
            File.WriteAllText(Path.Combine(dir, "top.txt"), "top file");
            File.WriteAllText(Path.Combine(dir, "Sub", "inner.txt"), "inner file");
            File.WriteAllText(Path.Combine(dir, "broken.pdf"), "not a pdf");

            Until(() => f.Doc("top.txt") != null && f.Doc("inner.txt") != null, "the documents are created");
            var top = f.Doc("top.txt");
            // A file at the top of the watched folder gets folder 0. One in Sub gets a folder
            // named Sub, checked below.
            Assert.Equal(new long[] { 1, 2, 0 }, new[] { top.type, top.store, top.folder });
            var inner = f.Doc("inner.txt");
            Assert.Equal("Sub", f.Admin.GetFolders(new API.ListRequest { filter = "id:n:" + inner.folder }).result.Single().name);
            Until(() => f.Files(top.id).Count == 1 && f.Files(inner.id).Count == 1, "the files are uploaded");
            Assert.Equal("top file", Content(f.Files(top.id).Values.Single()));

            Until(() => File.Exists(Path.Combine(dir, "top.url")) && File.Exists(Path.Combine(dir, "Sub", "inner.url")), "the shortcuts are written");
            Assert.Contains("URL=" + f.Api.Url + "/documents?doc=" + top.id + "\r\n", File.ReadAllText(Path.Combine(dir, "top.url")));
            // deleteOnSync removed the original once it was uploaded.
            Assert.False(File.Exists(Path.Combine(dir, "top.txt")));
            Until(() => File.ReadAllText(Path.Combine(Path.GetTempPath(), "stand-ins.log")).Contains("xdg-open " + f.Api.Url + "/documents?doc=" + top.id + "\n"), "the document is opened"); // stubs/xdg-open

            Until(() => File.Exists(Path.Combine(dir, "broken.url")), "the error shortcut is written");
            Assert.Contains("URL=" + f.Api.Url + "/error?msg=", File.ReadAllText(Path.Combine(dir, "broken.url")));
            // A file that fails is left in place, with a shortcut to the error page beside it and
            // no document.
            Assert.True(File.Exists(Path.Combine(dir, "broken.pdf")));
            Assert.Null(f.Doc("broken.pdf"));
        }
        finally
        {
            // Config is blanked before the folder is deleted.
            f.Rpc("SetUserConfig", "Config", "");
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void ScanOnTheFeederPublishesPagesServedFromTheScanCache()
    {
        var feeder = TempDir();
        var old = Environment.GetEnvironmentVariable("WIA_FEEDER_DIR");
        Environment.SetEnvironmentVariable("WIA_FEEDER_DIR", feeder);
        try
        {
            using (var b = new ZXing.BarcodeWriter { Format = ZXing.BarcodeFormat.CODE_128, Options = { Width = 600, Height = 160 } }.Write("INV-123"))
                Page(feeder, "p1.png", g => g.DrawImage(b, 100, 100));
            Page(feeder, "p2.png", g => g.FillEllipse(Brushes.DarkBlue, 200, 300, 400, 500));

            var scanner = f.Rpc<List<Scanner>>("GetScanners").Single(s => s.Name == "WIA Feeder Scanner");
            var cid = Guid.NewGuid().ToString("N");
            using (var sse = new Sse(f, cid))
            {
                var options = Json.Encode(new ScanOptions { Barcodes = new List<string> { "Code128" }, ScanOption = new NTwainCommon.NTwainOption() });
                // The feeder holds two pages, and both are returned and each published as a "scan"
                // event.
                Assert.Equal(2, f.Rpc<List<ImageResult>>("StartScan", cid, scanner.Id, options).Count);
                var pages = new[] { sse.Next<ImageResult>("scan"), sse.Next<ImageResult>("scan") };
                // Barcodes come as type:text, and only the first page carries one.
                Assert.Equal(new[] { "Code128:INV-123" }, pages[0].Result.Barcodes);
                Assert.Empty(pages[1].Result.Barcodes);
                foreach (var ev in pages)
                {
                    Assert.Equal(cid, ev.Id);
                    Assert.StartsWith(f.Url + "/Scan-", ev.Result.Url);
                    var url = new Uri(ev.Result.Url).AbsolutePath;
                    var img = f.Http("GET", url);
                    Assert.Equal(200, img.Status);
                    using (var bmp = new Bitmap(new MemoryStream(img.Bytes))) Assert.Equal(ImageFormat.Jpeg.Guid, bmp.RawFormat.Guid);
                    // The page's URL path, without its slash, is the file's name in the scan cache
                    // under the temp folder.
                    File.Delete(Path.Combine(Path.GetTempPath(), "scancache", url.Substring(1)));
                }
                // Only files in the scan cache are served; any other path gives 404.
                Assert.Equal(404, f.Http("GET", "/" + Path.Combine(feeder, "p1.png")).Status); // a file outside the scan cache
            }
        }
        finally
        {
            Environment.SetEnvironmentVariable("WIA_FEEDER_DIR", old);
            Directory.Delete(feeder, true);
        }
    }

    static void Page(string dir, string name, Action<Graphics> draw)
    {
        using (var page = new Bitmap(850, 1100))
        {
            using (var g = Graphics.FromImage(page))
            {
                g.Clear(Color.White);
                g.DrawString(name, new Font(FontFamily.GenericSansSerif, 30), Brushes.Black, 100, 900);
                draw(g);
            }
            page.Save(Path.Combine(dir, name), ImageFormat.Png);
        }
    }

    [Fact]
    public void PayloadThroughTheArgsPipeRunsTheCall()
    {
        // UploadDocument, not SetUserConfig: under Mono, reading user.config while the pipe's call saves it empties the file.
        var doc = f.Admin.CreateDocument(new API.Document { name = "payload-doc", type = 1 });
        var dir = TempDir();
        var file = Path.Combine(dir, "page.png");
        File.WriteAllText(file, "payload page");
        // A fresh pipe name per run, so it cannot meet a pipe of the same name.
        var name = "AgentTests~" + Guid.NewGuid().ToString("N");
        Program.ArgsPipe = new NamedPipeServerStream(name, PipeDirection.In);
        Agent.Util.ProcessCommands();
        var payload = new JsonRequest { method = "UploadDocument", args = new object[] { doc.id.ToString(), file, "False", "False" } }.ToPayloadString();
        Send(name, Encoding.UTF8.GetString(Convert.FromBase64String(payload))); // as Main's sendArgs
        Until(() => f.Files(doc.id).Count == 1, "the payload's file reaches the document");
        Assert.Equal("payload page", Content(f.Files(doc.id).Values.Single()));
        // The uploaded file is removed from disk.
        Assert.False(File.Exists(file));
        var pipe = Program.ArgsPipe;
        Program.ArgsPipe = null; // as Main ends it
        Send(name, "--EXIT--");
        Thread.Sleep(200);
        pipe.Dispose();
        Directory.Delete(dir, true);
    }

    static void Send(string pipeName, string text)
    {
        using (var ps = new NamedPipeClientStream(".", pipeName, PipeDirection.Out))
        using (var sw = new StreamWriter(ps))
        {
            // Waits up to 5 s for the server end and throws TimeoutException if none is there.
            ps.Connect(5000);
            sw.Write(text);
        }
    }

    [Fact]
    public void CommandFileGetsAResponseFile()
    {
        f.Rpc("SetUserConfig", "TELVEROHost", "http://host.example");
        // A millisecond stamp keeps this request and response pair apart from others in the
        // command folder.
        var n = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var response = Path.Combine(Agent.Util.CommandPath, "response-" + n + ".json");
        File.WriteAllText(Path.Combine(Agent.Util.CommandPath, "request-" + n + ".json"),
            Json.Encode(new JsonRequest { id = "c", method = "GetUserConfig", args = new object[] { "TELVEROHost" } }));
        // The response file may exist before it is written, so this also waits until it has
        // content.
        Until(() => File.Exists(response) && File.ReadAllText(response).Length > 0, "the response file is written");
        Assert.Equal("{\"TELVEROHost\":\"http://host.example\"}", File.ReadAllText(response));
        File.Delete(response);
    }
}
