using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using Tools.Common;
using Xunit;
using ZXing;
using ZXing.Common;

namespace Tests
{
    /// <summary>
    /// Tests in this collection never run in parallel with other collections.
    /// </summary>
    [CollectionDefinition("Scanning", DisableParallelization = true)]
    public class ScanningCollection { }

    // Scanning's statics, WIA_FEEDER_DIR and the current directory (tessdata) are process-wide: run alone.
    [Collection("Scanning")]
    public class ScanningDeviceTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own directory and its own
        /// constructor and Dispose run.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "scan-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Saved for Dispose. The variable may be unset (null), and setting it back to null removes
        /// it again.
        /// </summary>
        readonly string cwd = Directory.GetCurrentDirectory(), env = Environment.GetEnvironmentVariable("WIA_FEEDER_DIR");

        public ScanningDeviceTests()
        {
            // Ends in "/" because the page names are appended with +.
            var feed = Directory.CreateDirectory(Path.Combine(dir, "feed")).FullName + "/";
            using (var p = Sheet(900, 500)) { Write(p, "INVOICE 2041", 60, 24); Write(p, "Acme Supplies Ltd", 160, 16); p.Save(feed + "p1.png"); }
            // Blank sheet. The scan is expected to drop it.
            using (var p = Sheet(900, 500)) p.Save(feed + "p2.png");
            using (var p = Sheet(900, 500)) { Draw(p, BarcodeFormat.CODE_128, "DOC-1001", 150, 150, 600); p.Save(feed + "p3.png"); }
            // Drawn upright on a 500×900 portrait sheet, then turned to 900×500. The scan must
            // turn it back by the QR code's angle.
            using (var p = Sheet(500, 900))
            {
                Write(p, "Scan this code", 40, 20); Draw(p, BarcodeFormat.QR_CODE, "https://docs.example/d/55", 100, 500, 300);
                p.RotateFlip(RotateFlipType.Rotate90FlipNone);
                p.Save(feed + "p4.png");
            }
            var tess = "/usr/share/tesseract-ocr/5/tessdata/";
            var link = Directory.CreateDirectory(Path.Combine(dir, "tessdata")).FullName;
            // ln with several sources and a directory target links each file into it. WaitForExit
            // makes sure the links exist before any scan runs OCR.
            Process.Start("ln", "-s " + tess + "eng.traineddata " + tess + "osd.traineddata " + link).WaitForExit();
            Environment.SetEnvironmentVariable("WIA_FEEDER_DIR", feed);
            // tessdata is looked up under the current directory, so this points it at the linked
            // copy.
            Directory.SetCurrentDirectory(dir);
            Scanning.StartTwainProcess(); // as the callers do; without st/ScanTwain.exe TWAIN fails fast
        }

        public void Dispose()
        {
            // Leave the directory before deleting it.
            Directory.SetCurrentDirectory(cwd);
            Environment.SetEnvironmentVariable("WIA_FEEDER_DIR", env);
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// White w×h page. The caller disposes it.
        /// </summary>
        internal static Bitmap Sheet(int w, int h)
        {
            var b = new Bitmap(w, h);
            using (var g = Graphics.FromImage(b)) g.Clear(Color.White);
            return b;
        }

        static void Write(Bitmap b, string text, int y, float pt)
        {
            // Needs the DejaVu Serif font installed. Text always starts at x 40.
            using (var g = Graphics.FromImage(b)) using (var f = new Font("DejaVu Serif", pt)) g.DrawString(text, f, Brushes.Black, 40, y);
        }

        internal static void Draw(Bitmap b, BarcodeFormat format, string text, int x, int y, int w)
        {
            // QR codes are square. Linear codes are a third as tall, e.g. w 600 gives 600×200.
            var opt = new EncodingOptions { Width = w, Height = format == BarcodeFormat.QR_CODE ? w : w / 3, Margin = 2 };
            using (var z = new BarcodeWriter { Format = format, Options = opt }.Write(text))
            using (var code = new Bitmap(z))
            using (var g = Graphics.FromImage(b)) g.DrawImage(code, x, y, code.Width, code.Height);
        }

        static ScanOptions Options(bool ocr, string mode = null) =>
            new ScanOptions { Barcodes = new List<string> { "Code128", "QR" }, WithOCR = ocr, Mode = mode }; // no ScanOption, as RpcHandler.Scan builds them

        [Fact]
        public void FeederScanGivesPagesInOrderWithTextAndBarcodes()
        {
            // Only the WIA feeder is listed. TWAIN contributes no device here.
            var feeder = Assert.Single(Scanning.GetScanners());
            Assert.Equal("WIA Feeder Scanner", feeder.Name);
            var seen = new List<ImageResult>();
            var pages = Scanning.Scan(feeder.Id, Options(true), seen.Add);

            // The callback gets the same pages, in the same order, as the returned list.
            Assert.Equal(pages, seen);
            // Blank sheet 2 crops to nothing (WIA sets AutoCrop) and is dropped; a key ends with the sheet number.
            Assert.Equal(new[] { "1", "3", "4" }, pages.Select(p => p.Key.Substring(14)));
            // Each kept page has content that starts with 0xFF (the first byte of a JPEG).
            Assert.All(pages, p => Assert.True(p.StdDev > 150 && p.FileID == 0 && p.Content[0] == 0xFF));
            // OCR text comes back lowercased, with the lines joined by single spaces.
            Assert.Contains("invoice 2041 acme supplies ltd", pages[0].Text);
            Assert.Empty(pages[0].Barcodes);
            Assert.Equal(new[] { "Code128:DOC-1001" }, pages[1].Barcodes);
            Assert.Equal(new[] { "QR:https://docs.example/d/55" }, pages[2].Barcodes);
            using (var upright = new Bitmap(new MemoryStream(pages[2].Content)))
                Assert.True(upright.Height > upright.Width, "the sideways page is turned by its code's angle");

            // Mode "first": barcodes of the first sheet only; without WithOCR no text.
            pages = Scanning.Scan(feeder.Id, Options(false, "first"));
            // Mode "first" still returns every non-blank sheet.
            Assert.Equal(3, pages.Count);
            Assert.All(pages, p => Assert.True(p.Text == null && p.Barcodes.Count == 0));

            Assert.Equal("Scanner not found", Assert.Throws<Error>(() => Scanning.Scan("no-such-device", Options(false))).Message);
            // An id of the TWAIN form is unknown too, since TWAIN lists nothing.
            Assert.Equal("Scanner not found", Assert.Throws<Error>(() => Scanning.Scan("tw-1", Options(false))).Message);
        }

        [Fact]
        public void DevicePropsListDeviceThenItemPropertiesWithOptions()
        {
            var props = Assert.IsType<List<DeviceProperty>>(Scanning.DeviceProps(Scanning.GetScanners()[0].Id));

            // Device properties come first, then item properties.
            Assert.Equal(new[] { 2, 7, 3086, 3088, 3096, 4098, 4104, 6147, 6151 }, props.Select(p => p.Id));
            Assert.Equal(new[] { 4098, 4104, 6147, 6151 }, props.Where(p => p.ForItem).Select(p => p.Id));
            Assert.Equal(new[] { 2, 7, 3086, 4098, 6151 }, props.Where(p => p.ReadOnly).Select(p => p.Id));
            // By the order above, props[3] is id 3088 and props[6] is id 4104.
            Assert.Equal(new object[] { 1, 2, 3, 4, 5 }, props[3].Options);
            Assert.Equal(new object[] { 1, 8, 24, 32 }, props[6].Options);
            Assert.Equal(24, props[6].Value);
        }
    }
}
