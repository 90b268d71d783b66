/*
 * Turns PDFs and scanned bitmaps into short lists of search words. Tokenizer and CleanToken strip
 * non-ASCII runs, split on a few separators, and keep letters, digits and a little punctuation.
 * They lower-case each word, then drop words under 3 or over 25 characters, stop words, and
 * repeats. FromPdf applies the same rules page by page under a size cap, or only counts pages.
 * FromBitmap runs Tesseract OCR and tokenizes the text, and AutoRotate uses Tesseract orientation
 * detection to turn a bitmap upright.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Text.RegularExpressions;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Canvas.Parser;
using iText.Kernel.Pdf.Canvas.Parser.Listener;
using BribeMex;
using WIA;
namespace Tools.Common
{
    class ScanImage
    {
        public byte[] Image;
        public ImageResult Result;
        public int Page;
        public ImageFile ImageFile;
        public string ImagePath;
    }
    public class DeviceProperty
    {
        public int Id;
        public string Name;
        public bool ForItem;
        public bool ReadOnly;
        public object Value;
        public List<object> Options;
    }
    #region Extractor
    /// <summary>
    /// Pages is set only by FromPdf; Text stays null when FromPdf counts pages only.
    /// </summary>
    public class Extracted
    {
        public int Pages;
        public string Text;
    }
    public static class TextExtract
    {
        /// <summary>
        /// Example: "Hello!" becomes "hello" and is kept; "The" becomes the stop word "the", and
        /// "1." has length 2, so both return empty. Each doubled-punctuation Replace runs once, so
        /// "---x" becomes "-x".
        /// </summary>
        public static string CleanToken(string t)
        {
            t = TokenRe.Replace(t, string.Empty).ToLower();
            t = t.Replace("--", string.Empty).Replace("..", string.Empty).Replace(",,", string.Empty).Replace("**", string.Empty);
            if (t.Length > 25 || t.Length <= 2 || StopWords.ContainsKey(t)) return ""; // Remove long, short and stop words
            return t;
        }
        /// <summary>
        /// Non-ASCII runs are deleted before splitting, so "café" becomes "caf". Tabs and carriage
        /// returns are not separators, so "word\tother" cleans to "wordother". Returns distinct
        /// tokens in first-seen order.
        /// </summary>
        public static List<string> Tokenizer(string text)
        {
            var tokens = Regex.Replace(text, @"[^\u0000-\u007F]+", string.Empty).Split(new char[] { ' ', '?', '\n', '|', '[', ']' }, StringSplitOptions.RemoveEmptyEntries);
            var words = new List<string>();
            var seen = new Dictionary<string, bool>();
            foreach (var w in tokens)
            {
                var token = CleanToken(w);
                if (token.Length > 0 && !seen.ContainsKey(token))
                {
                    words.Add(token);
                    seen[token] = true; // Distinct
                }
            }
            return (words);
        }
        /// <summary>
        /// With pageOnly, the PDF is opened only to count pages. Otherwise each page's words are
        /// cleaned inline with the same rules as CleanToken, then collected distinct across all
        /// pages and joined with spaces. Once opened, the document is closed in every case; if
        /// opening throws, the exception reaches the caller.
        /// </summary>
        public static Extracted FromPdf(string path, bool pageOnly)
        {
            Extracted extracted = new Extracted { };
            var pdfdocument = new iText.Kernel.Pdf.PdfDocument(new PdfReader(path));
            try
            {
                extracted.Pages = pdfdocument.GetNumberOfPages();
                if (pageOnly) return extracted; // We are not extracting text...
                // Extract text from document...
                var strategy = new SimpleTextExtractionStrategy();
                var trimText = new Dictionary<string, bool>();
                Regex texRe = new Regex(@"[^a-zA-Z0-9,:/\\\.\(\)-]");
                var pageLen = 0;
                // iText numbers pages from 1, so the loop runs 1 to N inclusive.
                for (var p = 1; p <= pdfdocument.GetNumberOfPages(); p++)
                {
                    string currentText = PdfTextExtractor.GetTextFromPage(pdfdocument.GetPage(p), strategy);
                    var found = Regex.Replace(currentText, @"[^\u0000-\u007F]+", string.Empty).Split(new char[] { ' ', '?', '\n', '|', '[', ']' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var f in found)
                    {
                        var w = texRe.Replace(f, string.Empty).ToLower();
                        w = w.Replace("--", string.Empty).Replace("..", string.Empty).Replace(",,", string.Empty).Replace("**", string.Empty);
                        if (w.Length > 25 || w.Length <= 2 || StopWords.ContainsKey(w)) continue; // Remove long, short and stop words
                        if (trimText.ContainsKey(w) == false)
                        {
                            // Counts characters of distinct words only, not the joining spaces.
                            // When the count passes 500 * 1600 = 800,000, the word loop stops and
                            // the check below stops the page loop; the word that crossed the limit
                            // is still kept.
                            pageLen += w.Length;
                            trimText[w] = true; // Distinc
                            if (pageLen > 500 * 1600) break;
                        }
                    }
                    // should have filled the buffer by now so breal all pages...
                    if (pageLen > 500 * 1600) break;
                }
                extracted.Text = string.Join(" ", trimText.Keys);
            }
            finally
            {
                pdfdocument.Close();
            }
            return extracted;
        }
        /// <summary>Orientation-only OCR over the image as given; rotates the image upright.
        /// Returns false if the orientation could not be detected.</summary>
        public static bool AutoRotate(Bitmap image)
        {
            using (var pixImage = Tesseract.PixConverter.ToPix(image))
            {
                using (var ocrEngine = new Tesseract.TesseractEngine("tessdata", "osd", Tesseract.EngineMode.Default))
                {
                    using (Tesseract.Page page = ocrEngine.Process(pixImage))
                    {
                        try
                        {
                            int rotation;
                            float confidence;
                            page.DetectBestOrientation(out rotation, out confidence);
                            // RotateFlipType angles are clockwise, so each detected angle is
                            // undone by the opposite turn: 90 gets Rotate270 and 270 gets
                            // Rotate90. A 0 or any other value leaves the image unchanged and
                            // still returns true.
                            if (rotation == 90) image.RotateFlip(RotateFlipType.Rotate270FlipNone);
                            else if (rotation == 180) image.RotateFlip(RotateFlipType.Rotate180FlipNone);
                            else if (rotation == 270) image.RotateFlip(RotateFlipType.Rotate90FlipNone);
                            return (true);
                        }
                        catch (Tesseract.TesseractException ee)
                        {
                            // Only a TesseractException here yields false; failures loading the
                            // engine or converting the bitmap propagate to the caller.
                            Console.WriteLine("Error: " + ee.Message);
                        }
                    }
                }
            }
            return (false);
        }
        public static Extracted FromBitmap(Bitmap image)
        {
            // Times the whole OCR, engine creation included, and reports the milliseconds as
            // ocr_speed; Pages stays 0.
            var startTime = DateTime.UtcNow;
            Extracted extracted = new Extracted { };
            using (var pixImage = Tesseract.PixConverter.ToPix(image))
            {
                using (var ocrEngine = new Tesseract.TesseractEngine("tessdata", "eng", Tesseract.EngineMode.Default))
                {
                    using (var page = ocrEngine.Process(pixImage))
                    {
                        extracted.Text = string.Join(" ", Tokenizer(page.GetText()));
                    }
                }
            }

            TELVEROUtil.Telemetry.Track(Util.OrgId, "ocr_speed", (DateTime.UtcNow - startTime).TotalMilliseconds);
            return (extracted);
        }
        /// <summary>
        /// Matches every character other than letters, digits and , : / \ . ( ) -; FromPdf builds
        /// the same pattern locally.
        /// </summary>
        static Regex TokenRe = new Regex(@"[^a-zA-Z0-9,:/\\\.\(\)-]");
        /// <summary>
        /// Distinct is needed because the list repeats high, new, right, still and down, and
        /// ToDictionary throws on duplicate keys. Lookups are case-sensitive, which works because
        /// tokens are lower-cased first.
        /// </summary>
        public static Dictionary<string, bool> StopWords = "a,about,above,across,after,again,against,all,almost,alone,along,already,also,although,always,among,an,and,another,any,anybody,anyone,anything,anywhere,are,area,areas,around,as,ask,asked,asking,asks,at,away,b,back,backed,backing,backs,be,became,because,become,becomes,been,before,began,behind,being,beings,best,better,between,big,both,but,by,c,came,can,cannot,case,cases,certain,certainly,clear,clearly,come,could,d,did,differ,different,differently,do,does,done,down,down,downed,downing,downs,during,e,each,early,either,end,ended,ending,ends,enough,even,evenly,ever,every,everybody,everyone,everything,everywhere,f,face,faces,fact,facts,far,felt,few,find,finds,first,for,four,from,full,fully,further,furthered,furthering,furthers,g,gave,general,generally,get,gets,give,given,gives,go,going,good,goods,got,great,greater,greatest,group,grouped,grouping,groups,h,had,has,have,having,he,her,here,herself,high,high,high,higher,highest,him,himself,his,how,however,i,if,important,in,interest,interested,interesting,interests,into,is,it,its,itself,j,just,k,keep,keeps,kind,knew,know,known,knows,l,large,largely,last,later,latest,least,less,let,lets,like,likely,long,longer,longest,m,made,make,making,man,many,may,me,member,members,men,might,more,most,mostly,mr,mrs,much,must,my,myself,n,necessary,need,needed,needing,needs,never,new,new,newer,newest,next,no,nobody,non,noone,not,nothing,now,nowhere,number,numbers,o,of,off,often,old,older,oldest,on,once,one,only,open,opened,opening,opens,or,order,ordered,ordering,orders,other,others,our,out,over,p,part,parted,parting,parts,per,perhaps,place,places,point,pointed,pointing,points,possible,present,presented,presenting,presents,problem,problems,put,puts,q,quite,r,rather,really,right,right,room,rooms,s,said,same,saw,say,says,second,seconds,see,seem,seemed,seeming,seems,sees,several,shall,she,should,show,showed,showing,shows,side,sides,since,small,smaller,smallest,so,some,somebody,someone,something,somewhere,state,states,still,still,such,sure,t,take,taken,than,that,the,their,them,then,there,therefore,these,they,thing,things,think,thinks,this,those,though,thought,thoughts,three,through,thus,to,today,together,too,took,toward,turn,turned,turning,turns,two,u,under,until,up,upon,us,use,used,uses,v,very,w,want,wanted,wanting,wants,was,way,ways,we,well,wells,went,were,what,when,where,whether,which,while,who,whole,whose,why,will,with,within,without,work,worked,working,works,would,x,y,year,years,yet,you,young,younger,youngest,your,yours,z".Split(new char[] { ',' }).Distinct().ToDictionary(s => s, s => true);
    }
    #endregion
}
