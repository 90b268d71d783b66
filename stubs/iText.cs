// Stand-in for iText 7 (PDF page count and text), over the PdfPig package.
// Text of a page: PdfPig's words grouped into lines by baseline (top to bottom),
// each line's words left to right joined by ' ', lines joined by '\n'.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Pig = UglyToad.PdfPig;

namespace iText.Kernel.Pdf
{
    public class PdfReader
    {
        internal readonly string Path;
        public PdfReader(string path)
        {
            if (!File.Exists(path)) throw new FileNotFoundException("PDF not found", path);
            Path = path;
        }
    }

    public class PdfDocument
    {
        readonly Pig.PdfDocument doc;
        public PdfDocument(PdfReader reader) { doc = Pig.PdfDocument.Open(reader.Path); }
        public int GetNumberOfPages() => doc.NumberOfPages;
        public PdfPage GetPage(int pageNumber) => new PdfPage(doc.GetPage(pageNumber));
        public void Close() => doc.Dispose();
    }

    public class PdfPage
    {
        internal readonly Pig.Content.Page Page;
        internal PdfPage(Pig.Content.Page page) { Page = page; }

        internal string Text()
        {
            var lines = new List<List<Pig.Content.Word>>();
            foreach (var w in Page.GetWords().Where(w => !string.IsNullOrWhiteSpace(w.Text))
                                             .OrderByDescending(w => w.BoundingBox.Bottom))
            {
                var last = lines.LastOrDefault();
                var tol = Math.Max(1.0, w.BoundingBox.Height / 2);
                if (last != null && Math.Abs(last[0].BoundingBox.Bottom - w.BoundingBox.Bottom) <= tol) last.Add(w);
                else lines.Add(new List<Pig.Content.Word> { w });
            }
            var sb = new StringBuilder();
            foreach (var line in lines)
            {
                if (sb.Length > 0) sb.Append('\n');
                sb.Append(string.Join(" ", line.OrderBy(w => w.BoundingBox.Left).Select(w => w.Text)));
            }
            return sb.ToString();
        }
    }
}

namespace iText.Kernel.Pdf.Canvas.Parser
{
    public static class PdfTextExtractor
    {
        public static string GetTextFromPage(PdfPage page, Listener.ITextExtractionStrategy strategy)
        {
            var text = page.Text();
            if (strategy is Listener.SimpleTextExtractionStrategy simple) simple.Result = text;
            return text;
        }
    }
}

namespace iText.Kernel.Pdf.Canvas.Parser.Listener
{
    public interface ITextExtractionStrategy
    {
        string GetResultantText();
    }

    /// <summary>Holds the text of the last page extracted with it.</summary>
    public class SimpleTextExtractionStrategy : ITextExtractionStrategy
    {
        internal string Result = "";
        public string GetResultantText() => Result;
    }
}
