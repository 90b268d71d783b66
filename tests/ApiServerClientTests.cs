using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using BribeMex;
using Xunit;
using API = BribeMex.API;

namespace Tests
{
    // The library's jobs against the document service stand-in (stubs/ApiServer), run in-process on a free port.
    public class ApiServerClientTests : IDisposable
    {
        readonly ApiServer.Server server;
        readonly Client client;

        public ApiServerClientTests()
        {
            server = AgentFixture.StartApi();
            // xUnit builds a new instance for every test, so each test gets its own server with
            // fresh data, and Dispose stops it.
            client = new Client(server.Url, 1, "tok-admin");
        }

        public void Dispose() { server.Stop(); }

        /// <summary>
        /// Returns the exception so a test can check its HTTP code and the decoded error body.
        /// </summary>
        static API.Exception Fails(Action call)
        {
            return Assert.Throws<API.Exception>(call);
        }

        API.Document NewInvoice(string name, string custId)
        {
            return client.CreateDocument(new API.Document { name = name, type = 1, store = 1, note = "n", values = new List<API.Value> { new API.Value { field = "custId", value = custId } } });
        }

        [Fact]
        public void CurrentUserAndResellerLogin()
        {
            var me = client.CurrentUser();
            Assert.Equal("admin@acme.example", me.email);
            Assert.Equal(1, me.org.id);
            // The current user comes back without a password even for the admin token.
            Assert.Null(me.password);

            // Org 0 and no token: InitResellerToken fills in both, and OrgId then reads 1 from the
            // login.
            var reseller = new Client(server.Url, 0, null);
            Assert.True(reseller.InitResellerToken("RSL", "ACME", "reader@acme.example", "reader-pass"));
            Assert.Equal(1, reseller.OrgId);
            Assert.Equal("Rita Reader", reseller.CurrentUser().name);

            // A wrong password throws with 401 rather than returning false.
            var e = Fails(() => new Client(server.Url, 0, null).InitResellerToken("RSL", "ACME", "reader@acme.example", "wrong"));
            Assert.Equal(HttpStatusCode.Unauthorized, e.Code);
        }

        [Fact]
        public void BadTokenIs401AndUnknownIdIs404()
        {
            var e = Fails(() => new Client(server.Url, 1, "tok-nobody").CurrentUser());
            Assert.Equal(HttpStatusCode.Unauthorized, e.Code);
            Assert.Equal("Unauthorized", e.Error.message);

            e = Fails(() => client.GetDocument(424242));
            Assert.Equal(HttpStatusCode.NotFound, e.Code);
            Assert.Equal("not_found", e.Error.type);
            Assert.Contains("424242", e.Error.message);
        }

        [Fact]
        public void DocTypesStoresAndRolesFromTheData()
        {
            // Filters are "field:kind:value"; s compares strings, and limit 1 is enough for a
            // unique code.
            var inv = client.GetDocTypes(new API.ListRequest { filter = "code:s:INV", limit = 1 }).result.Single();
            Assert.True(inv.fields.Single(f => f.id == "custId").indexed);
            Assert.Equal("Invoices", inv.folder_code);
            Assert.Equal("^INV-(?<custId>\\d+)$", inv.barcodes[0].format);
            // With no request every type comes back, INV before ORD.
            Assert.Equal(new[] { "INV", "ORD" }, client.GetDocTypes().result.Select(t => t.code));

            var store = client.GetStores(new API.ListRequest { filter = "code:s:001" }).result.Single();
            Assert.Equal("^1\\d*$", store.vars["custId"]);
            // "s" is an exact string match, so "1" does not find the store coded "001".
            Assert.Empty(client.GetStores(new API.ListRequest { filter = "code:s:1" }).result);

            Assert.Contains("Document Reader", client.GetRoles().result.Select(r => r.name));
        }

        [Fact]
        public void GetOrCreateFolderCreatesAPathOnceAndFindsItAgain()
        {
            var q1 = client.GetOrCreateFolder("Archive/2024 Q1");
            // "i" matches without case, "parent:n:0" keeps top-level folders only, and "|"
            // requires both.
            var archive = client.GetFolders(new API.ListRequest { filter = "name:i:archive|parent:n:0" }).result.Single();
            Assert.Equal(archive.id, q1.parent);
            Assert.Equal("2024 Q1", q1.name);

            // Path parts match without case, so this returns the folder made above instead of a
            // new one.
            Assert.Equal(q1.id, client.GetOrCreateFolder("archive/2024 q1").id);
            Assert.Equal(1, client.GetOrCreateFolder("Invoices", "Invoices").id);
            // Invoices, Archive and its child: the two lookups above created nothing.
            Assert.Equal(3, client.GetFolders().result.Count);
            var acme = client.GetOrCreateFolder("Clients/Acme", "C-ACME");
            Assert.Equal(acme.id, client.GetFolders(new API.ListRequest { filter = "code:s:C-ACME" }).result.Single().id); // the leaf only has the code
        }

        [Fact]
        public void UploadedFilesBecomeTheDocumentsPages()
        {
            var doc = NewInvoice("INV-1.pdf", "1001");
            Assert.True(doc.id > 0);
            // The bytes hold two "/Type /Page" objects and one "/Type /Pages"; the expected count
            // of 2 shows that only the first kind counts.
            var pdf = Encoding.ASCII.GetBytes("%PDF-1.4 << /Type /Page >> << /Type /Page >> << /Type /Pages >>");
            var file = client.UploadFile("INV-1.pdf", "application/pdf", pdf, doc.id);
            Assert.Equal(2, file.pages);
            // A separate file becomes page 3.
            doc.AddPage("back.jpg", "image/jpeg", new byte[] { 1, 2, 3 }, 1);

            var pages = client.GetDocument(doc.id).GetPages();
            // Pages 1 and 2 both point at the PDF; page 3 points at the JPEG.
            Assert.Equal(new long[] { file.id, file.id, pages.pages[2].file }, pages.pages.Select(p => p.file));
            Assert.Equal("back.jpg", pages.files[pages.pages[2].file].name);
            // The file URL serves the uploaded bytes unchanged.
            using (var web = new WebClient())
                Assert.Equal(pdf, web.DownloadData(pages.files[file.id].url));

            // Replace leaves a single file behind the document.
            doc.Replace("new.png", "image/png", new byte[] { 9 });
            Assert.Equal("new.png", doc.GetPages().files.Values.Single().name);
        }

        [Fact]
        public void GetDocumentsFiltersPagesAndSearches()
        {
            // Odd scans get custId 1000 and even scans 2000, so 1, 3 and 5 match the filter below.
            for (var i = 1; i <= 5; i++)
                NewInvoice("Scan " + i + ".pdf", i % 2 == 0 ? "2000" : "1000");
            client.CreateDocument(new API.Document { name = "Order 7", type = 2, store = 2, values = new List<API.Value> { new API.Value { field = "ordNo", value = "7" } } });

            var odd = client.GetDocuments(new API.ListRequest { filter = "type:n:1|active:b:true|custId:s:1000" }).result;
            Assert.Equal(new[] { "Scan 1.pdf", "Scan 3.pdf", "Scan 5.pdf" }, odd.Select(d => d.name));
            // The case-insensitive name match covers the extension as well.
            Assert.Single(client.GetDocuments(new API.ListRequest { filter = "name:i:scan 2.PDF" }).result);

            var names = new List<string>();
            var req = new API.ListRequest { filter = "type:n:1", limit = 2 };
            // At most five rounds, so a cursor that never ends cannot hang the test; five
            // documents at two per page need three.
            for (var n = 0; n < 5; n++)
            {
                var page = client.GetDocuments(req);
                names.AddRange(page.result.Select(d => d.name));
                // The answer's cursor feeds the next request, and an empty one ends paging.
                if (string.IsNullOrEmpty(req.cursor = page.cursor)) break;
            }
            Assert.Equal(5, names.Distinct().Count());
            Assert.Null(req.cursor);

            // All words must match across name and values: only Scan 4 has both 2000 and 4.
            Assert.Equal("Scan 4.pdf", client.GetDocuments(new API.ListRequest { query = "type_id:1 and store_id:1 and (scan 2000 4)" }).result.Single().name);
            Assert.Empty(client.GetDocuments(new API.ListRequest { query = "type_id:2 and (scan)" }).result);
        }

        [Fact]
        public void SaveUpdatesTheFieldsSentAndDeleteRemoves()
        {
            var doc = client.GetDocument(NewInvoice("Draft.pdf", "1000").id);
            doc.name = "Final.pdf";
            // A null field is not sent, so the saved note keeps "n".
            doc.note = null;
            // custId stays and custName is added.
            doc.UpdateValues(new List<API.Value> { new API.Value { field = "custName", value = "Acme" } });
            doc.Save();

            var saved = client.GetDocument(doc.id);
            Assert.Equal("Final.pdf", saved.name);
            Assert.Equal("n", saved.note);
            Assert.Equal("custId=1000 custName=Acme", string.Join(" ", saved.values.Select(v => v.field + "=" + v.value)));

            client.DeleteDocument(doc.id);
            Assert.Equal(HttpStatusCode.NotFound, Fails(() => client.GetDocument(doc.id)).Code);
            Assert.Empty(client.GetDocuments().result);
        }

        [Fact]
        public void TelveroUploadsADocumentWithItsFieldsAndListsIt()
        {
            var dir = AgentFixture.TempDir();
            var telvero = new ZalveTec.TELVERO
            {
                APIUrl = server.Url, Token = "tok-admin", OrgId = "1", StoreCode = "001", FormCode = "INV", Fields = "custId=2001|custName=Gamma Ltd",
                ServerPath = Path.Combine(dir, "DBTServer.exe") // no Agent here: Init sets the session, then reports the start that failed
            };
            // With no program at ServerPath, Init returns a message naming that path.
            Assert.Contains("DBTServer.exe", telvero.Init());
            telvero.ServerPath = "/bin/true"; // ends at once, without taking the session
            string ended = null;
            // Init runs on its own thread, so a hang fails the test after 20 s instead of blocking
            // it.
            var init = new Thread(() => ended = telvero.Init());
            init.Start();
            Assert.True(init.Join(20000), "Init returns");
            Assert.StartsWith("DBTServer ended", ended);
            telvero.Path = Path.Combine(dir, "INV-2001.pdf");
            File.WriteAllBytes(telvero.Path, Encoding.ASCII.GetBytes("%PDF-1.4 << /Type /Page >>"));
            // Null means the upload worked.
            Assert.Null(telvero.UploadDocument());
            Assert.False(File.Exists(telvero.Path)); // deleted: DoNotDelete is off

            // The listing is JSON: one map per document, with lower-case keys.
            var listed = Json.Decode<List<Dictionary<string, string>>>(telvero.GetDocuments()).Single();
            Assert.Equal("2001 Gamma Ltd INV-2001.pdf 001 INV", string.Join(" ", new[] { "custid", "custname", "docname", "storecode", "formcode" }.Select(k => listed[k])));
            Assert.Equal("INV-2001.pdf", client.GetDocument(long.Parse(listed["docid"])).GetPages().files.Values.Single().name);

            File.WriteAllBytes(telvero.Path, new byte[] { 1 });
            telvero.Fields = null;
            // Fields are required: this fails although the file exists.
            Assert.Contains("Need Fields", telvero.UploadDocument());
            telvero.Path = Path.Combine(dir, "none.pdf");
            Assert.Equal("File not found: \"" + telvero.Path + "\"", telvero.UploadDocument());
            // Neither failed upload created a document.
            Assert.Single(client.GetDocuments().result);
            Directory.Delete(dir, true);
        }

        [Fact]
        public void RequestRetriesOn500()
        {
            var port = AgentFixture.FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            var calls = 0;
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var ctx = listener.GetContext();
                        // Every third request succeeds. The counter is bumped atomically because
                        // the test thread reads it too.
                        var ok = Interlocked.Increment(ref calls) % 3 == 0;
                        var body = Encoding.UTF8.GetBytes(ok ? "{\"id\":5,\"name\":\"Back\"}" : "{\"type\":\"server_error\",\"message\":\"busy\"}");
                        ctx.Response.StatusCode = ok ? 200 : 500;
                        ctx.Response.OutputStream.Write(body, 0, body.Length);
                        ctx.Response.Close();
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
            try
            {
                Assert.Equal("Back", new Client("http://127.0.0.1:" + port, 1, "t").CurrentUser().name);
                // Two 500s, then the third try succeeds.
                Assert.Equal(3, calls);

                var e = Fails(() => new Client("http://127.0.0.1:" + port, 1, "t") { MaxRetry = 1 }.CurrentUser());
                Assert.Equal(HttpStatusCode.InternalServerError, e.Code);
                Assert.Equal("busy", e.Error.message);
                // MaxRetry = 1 means two attempts, calls 4 and 5. Both get 500, and the last error
                // body ends up in e.Error.
                Assert.Equal(5, calls);
            }
            finally { listener.Close(); }
        }
    }
}
