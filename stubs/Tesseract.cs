// Stand-in for the Tesseract .NET wrapper (OCR text and page orientation), over Debian's
// `tesseract` command: the image goes to a temp PNG, the command runs with --tessdata-dir.
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Tesseract
{
    public enum EngineMode { TesseractOnly, LstmOnly, TesseractAndLstm, Default }

    public class TesseractException : Exception
    {
        public TesseractException(string message) : base(message) { }
    }

    /// <summary>An image handed to tesseract: a temp PNG file, deleted on Dispose.</summary>
    public class Pix : IDisposable
    {
        internal readonly string File;
        internal readonly int Dpi;
        internal Pix(string file, int dpi) { File = file; Dpi = dpi; }
        public void Dispose() { try { System.IO.File.Delete(File); } catch (IOException) { } }
    }

    public static class PixConverter
    {
        public static Pix ToPix(Bitmap img)
        {
            var file = Path.Combine(Path.GetTempPath(), "pix-" + Guid.NewGuid().ToString("N") + ".png");
            img.Save(file, ImageFormat.Png);
            return new Pix(file, (int)Math.Round(img.HorizontalResolution));
        }
    }

    public class TesseractEngine : IDisposable
    {
        internal readonly string DataPath, Language;
        internal readonly EngineMode Mode;

        public TesseractEngine(string datapath, string language, EngineMode mode)
        {
            DataPath = Path.GetFullPath(datapath);
            foreach (var lang in language.Split('+'))
                if (!File.Exists(Path.Combine(DataPath, lang + ".traineddata")))
                    throw new TesseractException("Failed to initialise tesseract engine: no " + lang + ".traineddata in " + DataPath);
            Language = language;
            Mode = mode;
        }

        public Page Process(Pix image) => new Page(this, image);

        public void Dispose() { }

        internal string Run(Pix image, string args, out string stderr)
        {
            var psi = new ProcessStartInfo("tesseract")
            {
                Arguments = "\"" + image.File + "\" stdout --tessdata-dir \"" + DataPath + "\" --dpi " + (image.Dpi > 0 ? image.Dpi : 300) + " " + args,
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
            };
            string stdout;
            try
            {
                using (var p = System.Diagnostics.Process.Start(psi))
                {
                    var err = p.StandardError.ReadToEndAsync();
                    stdout = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    stderr = err.Result;
                    if (p.ExitCode != 0) throw new TesseractException("tesseract failed (" + p.ExitCode + "): " + stderr.Trim());
                }
            }
            catch (System.ComponentModel.Win32Exception e) { throw new TesseractException("tesseract not found: " + e.Message); }
            return stdout;
        }
    }

    public class Page : IDisposable
    {
        readonly TesseractEngine engine;
        readonly Pix image;
        string text;

        internal Page(TesseractEngine engine, Pix image) { this.engine = engine; this.image = image; }

        public string GetText()
        {
            if (text == null)
            {
                var oem = engine.Mode == EngineMode.Default ? "" : " --oem " + (int)engine.Mode;
                text = engine.Run(image, "-l " + engine.Language + oem, out _);
            }
            return text;
        }

        /// <summary>Orientation in degrees (0/90/180/270) and its confidence, from tesseract's OSD (--psm 0).</summary>
        public void DetectBestOrientation(out int orientation, out float confidence)
        {
            var output = engine.Run(image, "--psm 0 -l osd", out var stderr);
            var deg = Regex.Match(output, @"Orientation in degrees:\s*(\d+)");
            var conf = Regex.Match(output, @"Orientation confidence:\s*([\d.]+)");
            if (!deg.Success) throw new TesseractException("Orientation not detected: " + stderr.Trim());
            orientation = int.Parse(deg.Groups[1].Value, CultureInfo.InvariantCulture);
            confidence = conf.Success ? float.Parse(conf.Groups[1].Value, CultureInfo.InvariantCulture) : 0f;
        }

        public void Dispose() { }
    }
}
