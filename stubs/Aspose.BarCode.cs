// Stand-in for Aspose.BarCode (barcode reading), over the ZXing.Net package: multiple decode with
// TryHarder (1D codes are also tried turned by 90°); Angle from ZXing's result points or its ORIENTATION.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using ZXing;

namespace Aspose.BarCode.BarCodeRecognition
{
    public class DecodeType
    {
        public static readonly DecodeType Code128 = new DecodeType("Code128", BarcodeFormat.CODE_128);
        public static readonly DecodeType Code39Standard = new DecodeType("Code39Standard", BarcodeFormat.CODE_39);
        public static readonly DecodeType Code39Extended = new DecodeType("Code39Extended", BarcodeFormat.CODE_39);
        public static readonly DecodeType Code93Standard = new DecodeType("Code93Standard", BarcodeFormat.CODE_93);
        public static readonly DecodeType EAN13 = new DecodeType("EAN13", BarcodeFormat.EAN_13);
        public static readonly DecodeType EAN8 = new DecodeType("EAN8", BarcodeFormat.EAN_8);
        public static readonly DecodeType UPCA = new DecodeType("UPCA", BarcodeFormat.UPC_A);
        public static readonly DecodeType UPCE = new DecodeType("UPCE", BarcodeFormat.UPC_E);
        public static readonly DecodeType Codabar = new DecodeType("Codabar", BarcodeFormat.CODABAR);
        public static readonly DecodeType Interleaved2of5 = new DecodeType("Interleaved2of5", BarcodeFormat.ITF);
        public static readonly DecodeType QR = new DecodeType("QR", BarcodeFormat.QR_CODE);
        public static readonly DecodeType DataMatrix = new DecodeType("DataMatrix", BarcodeFormat.DATA_MATRIX);
        public static readonly DecodeType Pdf417 = new DecodeType("Pdf417", BarcodeFormat.PDF_417);
        public static readonly DecodeType Aztec = new DecodeType("Aztec", BarcodeFormat.AZTEC);
        public static readonly DecodeType AllSupportedTypes = new DecodeType("AllSupportedTypes", 0);

        internal static readonly DecodeType[] Each = { Code128, Code39Standard, Code39Extended, Code93Standard, EAN13, EAN8,
            UPCA, UPCE, Codabar, Interleaved2of5, QR, DataMatrix, Pdf417, Aztec };

        internal readonly string Name;
        internal readonly BarcodeFormat Format;
        DecodeType(string name, BarcodeFormat format) { Name = name; Format = format; }
        public override string ToString() => Name;
    }

    public class BarCodeRegionParameters
    {
        /// <summary>Rotation in degrees, 0..360, counter-clockwise positive as seen on screen.</summary>
        public double Angle;
    }

    public class BarCodeResult
    {
        public string CodeTypeName;
        public string CodeText;
        public BarCodeRegionParameters Region;
    }

    public class BarCodeReader : IDisposable
    {
        readonly Bitmap image;
        readonly List<DecodeType> types;

        public BarCodeReader(Bitmap image, params DecodeType[] types)
        {
            this.image = image;
            this.types = types == null || types.Length == 0 || types.Contains(DecodeType.AllSupportedTypes)
                ? DecodeType.Each.ToList() : types.Distinct().ToList();
        }

        public BarCodeResult[] ReadBarCodes()
        {
            var found = Reader(types).DecodeMultiple(new BitmapLuminanceSource(image)) ?? new Result[0];
            return found.Select(r => new BarCodeResult
            {
                CodeTypeName = types.First(t => t.Format == r.BarcodeFormat).Name,
                CodeText = r.Text,
                Region = new BarCodeRegionParameters { Angle = AngleOf(r) }
            }).ToArray();
        }

        static BarcodeReader Reader(List<DecodeType> types)
        {
            var reader = new BarcodeReader();
            reader.Options.TryHarder = true;
            reader.Options.PossibleFormats = types.Select(t => t.Format).Distinct().ToList();
            reader.Options.UseCode39ExtendedMode = types.Contains(DecodeType.Code39Extended) && !types.Contains(DecodeType.Code39Standard);
            return reader;
        }

        /// <summary>Counter-clockwise angle of the code's reading direction (screen y grows downwards):
        /// from its result points for 1D, QR and DataMatrix, else from ZXing's ORIENTATION (clockwise).</summary>
        static double AngleOf(Result r)
        {
            var p = r.ResultPoints;
            ResultPoint from, to;
            if (r.BarcodeFormat == BarcodeFormat.QR_CODE || r.BarcodeFormat == BarcodeFormat.DATA_MATRIX)
            {
                from = p[1]; to = p[2];   // QR: top-left -> top-right finder; DataMatrix: along the L's bottom edge
            }
            else if ((r.BarcodeFormat & BarcodeFormat.All_1D) != 0 && p != null && p.Length >= 2)
            {
                from = p[0]; to = p[p.Length - 1];   // start -> end of the scanned row
            }
            else
            {
                var cw = r.ResultMetadata != null && r.ResultMetadata.TryGetValue(ResultMetadataType.ORIENTATION, out var o) ? Convert.ToDouble(o) : 0;
                return (360 - cw % 360) % 360;
            }
            var a = Math.Atan2(from.Y - to.Y, to.X - from.X) * 180 / Math.PI;
            return Math.Round(a < 0 ? a + 360 : a, 1) % 360;
        }

        public void Dispose() { }
    }
}
