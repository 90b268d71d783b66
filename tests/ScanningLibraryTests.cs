using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using BribeMex;
using Scan;
using Tools.Common;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;
using ZXing;
using static Tests.ScanningDeviceTests;
using static Tests.AgentFixture;

namespace Tests
{
    // No shared state: each test has its own temp file or port.
    public class ScanningLibraryTests
    {
        /// <summary>
        /// A GUID name keeps tests that run in parallel from sharing a file.
        /// </summary>
        static string Temp(string ext) => Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ext);

        [Fact]
        public void FromPdfCountsPagesAndKeepsDistinctWords()
        {
            var pdf = new PdfDocumentBuilder();
            var font = pdf.AddStandard14Font(Standard14Font.Helvetica);
            pdf.AddPage(PageSize.A4).AddText("Invoice INV-2041 for Acme, total 1,250.00 EUR", 12, new PdfPoint(40, 700), font);
            pdf.AddPage(PageSize.A4).AddText("Invoice paid by Acme on 2024-05-01", 12, new PdfPoint(40, 700), font);
            var path = Temp(".pdf");
            File.WriteAllBytes(path, pdf.Build());
            try
            {
                var all = TextExtract.FromPdf(path, false);
                // Words are lower-cased and kept once across pages, and "for", "by" and "on" drop
                // out; "acme," keeps its comma.
                Assert.Equal("2: invoice inv-2041 acme, total 1,250.00 eur paid acme 2024-05-01", all.Pages + ": " + all.Text);
                var count = TextExtract.FromPdf(path, pageOnly: true);
                // With pageOnly only the count is read and Text stays null.
                Assert.True(count.Pages == 2 && count.Text == null);
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void TokenizerDropsStopShortAndLongWordsAndRepeats()
        {
            var words = TextExtract.Tokenizer("The INVOICE, invoice Invoice? ab abc Über [tot--al]|#42a! x\nabcdefghijklmnopqrstuvwxy abcdefghijklmnopqrstuvwxyz");
            // "the", words under 3 letters and the 26-letter word are dropped, while 25 letters
            // pass. "Über" loses its Ü, and "invoice," differs from "invoice".
            Assert.Equal(new[] { "invoice,", "invoice", "abc", "ber", "total", "42a", "abcdefghijklmnopqrstuvwxy" }, words);
        }

        // libgdiplus cannot SaveAdd frames: 8-bit grey, an IFD and a strip per frame.
        static void WriteTiff(string path, params Bitmap[] frames)
        {
            using (var w = new BinaryWriter(File.Create(path)))
            {
                // "II" marks little-endian byte order and 42 is the TIFF magic; the first IFD
                // follows at offset 8.
                w.Write((short)0x4949); w.Write((short)42); w.Write(8);
                for (int i = 0; i < frames.Length; i++)
                {
                    var f = frames[i];
                    // Pixels follow the IFD: 2-byte count, 9 entries of 12 bytes and a 4-byte next
                    // offset, so 122 for the first frame. Each pixel is one byte.
                    int data = (int)w.BaseStream.Position + 2 + 9 * 12 + 4, n = f.Width * f.Height;
                    w.Write((short)9);
                    // Width, height, 8 bits, no compression, black at zero, strip offset, one
                    // sample, one strip of all rows, and its byte count.
                    foreach (var e in new[] { new[] { 256, 4, f.Width }, new[] { 257, 4, f.Height }, new[] { 258, 3, 8 }, new[] { 259, 3, 1 },
                        new[] { 262, 3, 1 }, new[] { 273, 4, data }, new[] { 277, 3, 1 }, new[] { 278, 4, f.Height }, new[] { 279, 4, n } })
                    {
                        // Tag, type (3 short, 4 long), count 1, value. Little-endian puts a short
                        // in the first two bytes of the field, where TIFF expects it.
                        w.Write((short)e[0]); w.Write((short)e[1]); w.Write(1); w.Write(e[2]);
                    }
                    // The next IFD starts right after these pixels; 0 ends the chain.
                    w.Write(i + 1 < frames.Length ? data + n : 0);
                    for (int y = 0; y < f.Height; y++)
                        for (int x = 0; x < f.Width; x++) w.Write(f.GetPixel(x, y).G);
                }
            }
        }

        [Fact]
        public void BarcodeDecodeGivesOnePagePerTiffFrame()
        {
            var path = Temp(".tif");
            using (var first = Sheet(500, 300))
            using (var second = Sheet(500, 300))
            {
                Draw(first, BarcodeFormat.CODE_128, "DOC-1", 40, 80, 420);
                Draw(second, BarcodeFormat.QR_CODE, "DOC-2", 150, 50, 200);
                WriteTiff(path, first, second);
            }
            try
            {
                var pages = Barcode.Decode(path);
                // One page per frame; each barcode reads "Format:text".
                Assert.Equal(new[] { "Code128:DOC-1", "QR:DOC-2" }, pages.Select(p => string.Join(",", p.Barcodes)));
                // Every page's content starts with the JPEG start marker.
                Assert.All(pages, p => Assert.Equal(new byte[] { 0xFF, 0xD8 }, p.Content.Take(2)));

                pages = Barcode.Decode(path, decodeAll: false);
                // Both pages still come back, but only the first is read for barcodes.
                Assert.Equal(new[] { "Code128:DOC-1", "" }, pages.Select(p => string.Join(",", p.Barcodes)));
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void OpenWebUrlEscapesOrgAndTokenAndRejectsBadArgs()
        {
            // The decimal org prints as 42, the token is escaped, and the base URL's query is
            // replaced.
            Assert.Equal("https://app.example/web/?org=42&token=a%20b%2Bc%2F%3D%26",
                OpenWebUrl.Build(new object[] { 42m, "a b+c/=&" }, "https://app.example/web/?x=1"));

            // Null, too few, too many and a non-string token all give the same error.
            foreach (var args in new[] { null, new object[] { "1" }, new object[] { "1", "t", "x" }, new object[] { "1", new[] { "t" } } })
                Assert.Equal("OpenWeb needs [orgId, token]", Assert.Throws<Error>(() => OpenWebUrl.Build(args, "https://app.example")).Message);
            // Only web schemes are accepted.
            Assert.Equal("Not a web address: file:///etc/passwd", Assert.Throws<Error>(() => OpenWebUrl.Build(new object[] { "1", "t" }, "file:///etc/passwd")).Message);
        }

        class Event { public string topic; public Message message; }
        class Message { public string id, kind, file, data; public int seq; public bool stub; }

        static Publisher For(int port) => Publisher.For(new JsonRequest { id = "req-1", pub = new PubInfo { url = "http://127.0.0.1:" + port + "/pub/", jwt = "jwt-1", topic = "agent-7" } });

        [Fact]
        public void PublisherPostsAckThenNumberedEventsAndSurvivesFailedPosts()
        {
            Assert.Null(Publisher.For(new JsonRequest { id = "req-1" }));

            var port = FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/pub/");
            listener.Start();
            var got = new List<Event>();
            new Thread(() =>
            {
                try
                {
                    for (HttpListenerContext c; (c = listener.GetContext()) != null; c.Response.Close())
                        lock (got) got.Add(c.Request.Headers["Authorization"] == "jwt-1" ? Json.Decode<Event>(new StreamReader(c.Request.InputStream).ReadToEnd()) : null);
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
            try
            {
                var pub = For(port);
                pub.Ack();
                pub.Page("p1.json", "{\"Key\":\"k1\"}");
                pub.Ping();
                // Data over MaxEventData is sent as stub with empty data.
                pub.Page("p2.json", new string('x', Publisher.MaxEventData + 1));
                pub.Final("[]");
                pub.Dispose();
                // After Dispose nothing is sent: five events, numbered 0 to 4.
                pub.Final("[]");
                lock (got)
                {
                    Assert.All(got, e => Assert.True(e.topic == "agent-7" && e.message.id == "req-1"));
                    Assert.Equal(new[] { "ack 0  ", "page 1 p1.json {\"Key\":\"k1\"}", "ping 2  ", "page 3 p2.json stub", "final 4 req-1.json []" },
                        got.Select(e => e.message.kind + " " + e.message.seq + " " + e.message.file + " " + (e.message.stub ? "stub" + e.message.data : e.message.data)));
                }
            }
            finally { listener.Close(); }
            For(FreePort()).Ping(); // nobody listens: logged, not thrown
        }

        [Fact]
        public void TransportFramesAndCryptRoundTrip()
        {
            // Frame: type byte, 4-byte little-endian length, payload, then an empty frame of the
            // same type that closes it.
            Assert.Equal(new byte[] { (byte)'B', 3, 0, 0, 0, 7, 8, 9, (byte)'B', 0, 0, 0, 0 }, Transport.Encode(Transport.TYPE_BINARY, new byte[] { 7, 8, 9 }));
            var open = Transport.Encode(Transport.TYPE_JSON, new byte[258], false);
            // 258 is 0x0102, written 2, 1, 0, 0. Passing false leaves out the closing frame: 5 +
            // 258 = 263 bytes.
            Assert.Equal(new byte[] { (byte)'J', 2, 1, 0, 0 }, open.Take(5));
            Assert.Equal(263, open.Length);
            // An object is sent as its JSON, here 7 bytes.
            Assert.Equal("Q\u0007\0\0\0{\"a\":1}Q\0\0\0\0", Encoding.UTF8.GetString(Transport.Encode(Transport.TYPE_JSON_REQ, new { a = 1 })));

            var secret = "pässwörd 42";
            Assert.NotEqual(secret, secret.Crypt());
            // Non-ASCII text survives the round trip.
            Assert.Equal(secret, secret.Crypt().Decrypt());
        }
    }
}
