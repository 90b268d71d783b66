using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using Aspose.BarCode.BarCodeRecognition;

namespace Tools.Common
{
    /// <summary>A page of an image file: its barcodes as "Type:Text" and the page as JPEG.</summary>
    public class Page
    {
        public string[] Barcodes;
        public byte[] Content;
    }

    public static class Barcode
    {
        /// <summary>Reads the barcodes of the named types (e.g. "Code128", "QR"); the bitmap is scaled down to maxWidth first.</summary>
        public static BarCodeResult[] DecodeBarcode(Bitmap bmp, string[] types, int? maxWidth)
        {
            // Names are matched case-insensitively against the public static fields of DecodeType.
            // Unknown names are dropped, and if none remains the result is empty rather than an
            // error.
            var decodeTypes = types
                .Select(t => typeof(DecodeType).GetField(t.Trim(), BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase)?.GetValue(null) as DecodeType)
                .Where(t => t != null).ToArray();
            if (decodeTypes.Length == 0) return new BarCodeResult[0];
            Bitmap scaled = null;
            if (maxWidth > 0 && bmp.Width > maxWidth)
            {
                // Height is scaled in long arithmetic so Height × maxWidth cannot overflow; e.g.
                // 4000×3000 with maxWidth 1000 becomes 1000×750. A null maxWidth never scales.
                bmp = scaled = new Bitmap(bmp, maxWidth.Value, (int)((long)bmp.Height * maxWidth.Value / bmp.Width));
            }
            // Only the scaled copy is disposed here (using accepts null); the caller's bitmap is
            // left alone.
            using (scaled)
            using (var reader = new BarCodeReader(bmp, decodeTypes))
            {
                return reader.ReadBarCodes();
            }
        }

        /// <summary>One Page per page of an image file (every frame of a TIFF); barcodes are read on every page, or on the first one only.</summary>
        public static List<Page> Decode(string path, bool decodeAll = true)
        {
            var pages = new List<Page>();
            using (var image = Image.FromFile(path))
            {
                var count = image.GetFrameCount(FrameDimension.Page);
                for (int i = 0; i < count; i++)
                {
                    // The frame must be selected before new Bitmap(image), which copies the active
                    // frame.
                    image.SelectActiveFrame(FrameDimension.Page, i);
                    using (var bmp = new Bitmap(image))
                    using (var jpg = new MemoryStream())
                    {
                        bmp.Save(jpg, ImageFormat.Jpeg);
                        // Barcodes is never null: when decodeAll is false, pages past the first
                        // get an empty array.
                        pages.Add(new Page
                        {
                            Barcodes = decodeAll || i == 0
                                ? DecodeBarcode(bmp, new[] { "AllSupportedTypes" }, null).Select(b => b.CodeTypeName + ":" + b.CodeText).ToArray()
                                : new string[0],
                            Content = jpg.ToArray()
                        });
                    }
                }
            }
            return pages;
        }
    }
}
