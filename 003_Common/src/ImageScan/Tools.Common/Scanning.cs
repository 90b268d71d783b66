/*
 * Acquires pages from one of three scanner backends, processes each page in parallel, and returns
 * the results in page order. A device ID starting with "tw-" is handled by an external
 * ScanTwain.exe helper, "tw64-" by the NTwain64 backend, and any other ID by WIA. Whatever the
 * backend, the producer loop in Scan fills imageQueue, worker tasks run ServeImage (crop, blank
 * measure, optional rotate and OCR, barcodes, optional upload) and fill outputQueue, and one task
 * reorders the results by page. The helper is reached only through TwainCmd, which the thread
 * started by StartTwainProcess drains over a named pipe. Until that thread runs, every
 * RequestTwain call waits 30 seconds and returns the default value. The static IsStopScan flag is
 * shared between StopScan and any scan in progress.
 */
using Aspose.BarCode.BarCodeRecognition;
using BribeMex;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using WIA;

namespace Tools.Common
{
    public static partial class Scanning
    {
        /// <summary>
        /// WIA image format identifiers for Item.Transfer; the WIA loop in Scan requests the JPEG
        /// one.
        /// </summary>
        const string wiaFormatPNG = "{B96B3CAF-0728-11D3-9D7B-0000F81EF32E}";
        const string wiaFormatBMP = "{B96B3CAB-0728-11D3-9D7B-0000F81EF32E}";
        const string wiaFormatJPEG = "{B96B3CAE-0728-11D3-9D7B-0000F81EF32E}";

        /// <summary>
        /// Maps a WIA device ID to the Document Handling Select value that SetProperty last
        /// accepted, so later scans of that device skip the probing loop in Scan. It is static and
        /// lives for the process.
        /// </summary>
        static Dictionary<string, int> ScannerTypeCache = new Dictionary<string, int>();
        static Dictionary<string, bool> WarnOnceSetProp = new Dictionary<string, bool>();
        /// <summary>
        /// Commands waiting for the pipe thread in StartTwainProcess. RequestTwain adds each one
        /// and blocks on its CmdWait until the thread fills in Response.
        /// </summary>
        static BlockingCollection<TwainCommand> TwainCmd = new BlockingCollection<TwainCommand>();
        /// <summary>
        /// Set once by StartTwainProcess; a non-null value means the pipe thread already exists and
        /// no second one is started.
        /// </summary>
        static Thread TwainThread;
        static string TwainRequest = null;
        static string TwainResponse = null;
        /// <summary>
        /// Set by StopScan and cleared at the start of Scan. The WIA transfer loop and the TWAIN
        /// folder wait loop read it, so a stop affects whichever scan is running.
        /// </summary>
        static bool IsStopScan = false;

        public static string CmdDir = "C:\\dbxcmd";

        /// <summary>
        /// For "tw-" devices this sends a "Stop" command through the helper pipe and can block for
        /// up to 30 seconds waiting for the reply. For "tw64-" devices it calls the backend
        /// directly. WIA devices rely on the flag alone.
        /// </summary>
        public static void StopScan(string deviceId)
        {
            // The flag is set before the helper request. That way the running scan's loops react
            // even while the request below is still blocked.
            IsStopScan = true;
            if (IsTwainDevice(deviceId))
            {
                RequestTwain<bool>("Stop", new object[] { deviceId });
            }
            else if (IsTwain64Device(deviceId))
            {
                NTwain64.Scan.StopScan(deviceId);
            }
        }

        public static List<ImageResult> Scan(
            string deviceId,
            ScanOptions options,
            Action<ImageResult> onImage = null)
        {
            // Stores these in static Util fields. ServeImage later reads Util.OrgId for telemetry
            // and as a fallback organization for uploads.
            if (!string.IsNullOrEmpty(options.BaseUrl))
            {
                Util.BaseUrl = options.BaseUrl;
            }
            if (!string.IsNullOrEmpty(options.OrgId))
            {
                Util.OrgId = options.OrgId;
            }

            // The OCR data is installed before any page arrives because ServeImage only
            // auto-rotates or runs OCR when a "tessdata" folder exists.
            if (options.AutoRotate || options.WithOCR)
            {
                BribeMex.Util.InstallDep("tessdata/eng.traineddata", "tess.zip", ".\\");
            }

            // Clears a stop request left over from an earlier scan.
            IsStopScan = false;

            var barcodeTypes = options.Barcodes.ToArray();
            var images = new List<ImageResult>();
            Device device = null;
            string twainFolder = null;

            // Each page key is this 14-digit timestamp followed by the page number, so page 3 gets
            // the timestamp plus "3".
            var scanTime = DateTime.Now.ToString("yyyyMMddHHmmss");

            BlockingCollection<byte[]> nt64queue = null;
            // "tw-" plus digits: the helper starts the scan and returns a folder path. It later
            // writes one JPEG per page into that folder. "tw64-": the backend returns a queue of
            // encoded page bytes. Anything else is looked up as a WIA device.
            if (IsTwainDevice(deviceId))
            {
                twainFolder = RequestTwain<string>("Scan", new object[] {
                    deviceId,
                    Json.Encode(options.ScanOption)
                });

                // RequestTwain returns null when the helper reported an exception, timed out, or
                // sent a reply that could not be decoded.
                if (twainFolder == null)
                {
                    throw new Error("Scanner not found");
                }
            }
            else if (IsTwain64Device(deviceId))
            {
                nt64queue = NTwain64.Scan.StartScan(deviceId, options);
            }
            else
            {
                device = GetDeviceById(deviceId);
                if (device == null)
                {
                    throw new Error("Scanner not found");
                }

                // For Document Handling Select, a device ID containing that marker is forced to 2.
                // Otherwise the cached value is used, or values 5 down to 1 are tried and the
                // first one SetProperty accepts is cached. If none is accepted, nothing is cached
                // and the probing repeats on the next scan.
                foreach (Property p in device.Properties)
                {
                    switch (p.PropertyID)
                    {
                        case 3088: //Document Handling Select
                            if (device.DeviceID.Contains("HP006F20"))
                            {
                                SetProperty(device, p, 2);
                            }
                            else if (ScannerTypeCache.ContainsKey(device.DeviceID))
                            {
                                SetProperty(device, p, ScannerTypeCache[device.DeviceID]);
                            }
                            else
                            {
                                for (int j = 5; j > 0; j--)
                                {
                                    if (SetProperty(device, p, j))
                                    {
                                        ScannerTypeCache[device.DeviceID] = j;
                                        break;
                                    }
                                }
                            }
                            break;
                        case 3096: //Pages
                            SetProperty(device, p, 1);
                            break;
                    }
                }

                // WIA item collections are indexed from 1. Items[1] is the item whose Transfer
                // call later produces the pages, and its bit depth is set to 32.
                foreach (Property p in device.Items[1].Properties)
                {
                    if (p.PropertyID == 4104) // Bits Per Pixel
                    {
                        SetProperty(device, p, 32);
                    }
                }

                if (device.Items == null)
                {
                    return images;
                }
            }

            // imageQueue carries raw pages from the producer loop below to the workers.
            // outputQueue carries processed results to sendOutputTask, which puts them back in
            // page order.
            var imageQueue = new BlockingCollection<ScanImage>();
            var outputQueue = new BlockingCollection<ScanImage>();

            // One core is left for the producer and the reordering task. For example, 8 cores give
            // 7 workers. On a single-core machine 0 becomes 1, so there is always at least one
            // worker.
            int cpuCount = Environment.ProcessorCount - 1;
            if (cpuCount <= 0) cpuCount++;

            var sendOutputTask = new Task(() =>
            {
                try
                {
                    // Workers finish out of order, so results wait in a dictionary until the page
                    // numbered nextPage arrives. Example: pages 2 and 3 finish first and wait;
                    // when page 1 arrives, pages 1, 2 and 3 are released and nextPage becomes 4. A
                    // page with a null Result still advances nextPage but is not emitted. If a
                    // page number shows up twice, the first entry is kept.
                    int nextPage = 1;
                    var queue = new Dictionary<int, ImageResult>();
                    // This runs only on this one task, so the onImage callback and images.Add
                    // happen one at a time and in page order.
                    var onOutImage = new Action<ImageResult>(img =>
                    {
                        if (img != null)
                        {
                            if (onImage != null)
                            {
                                onImage(img);
                            }
                            images.Add(img);
                        }
                    });
                    foreach (var scanImg in outputQueue.GetConsumingEnumerable())
                    {
                        if (!queue.ContainsKey(scanImg.Page))
                        {
                            queue.Add(scanImg.Page, scanImg.Result);
                        }
                        if (queue.ContainsKey(nextPage))
                        {
                            for (; queue.ContainsKey(nextPage); nextPage++)
                            {
                                if (queue[nextPage] != null)
                                {
                                    onOutImage.Invoke(queue[nextPage]);
                                }
                                queue.Remove(nextPage);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // Errors are logged and swallowed here. Scan still returns the images
                    // collected up to that point.
                    Util.Log(e);
                    if (e.InnerException != null)
                    {
                        Util.Log(e.InnerException);
                    }
                }
            });
            sendOutputTask.Start();

            var imageWorkers = new Task[cpuCount];
            var imageWorker = new Action(() =>
            {
                try
                {
                    // A page's bytes come from one of three places: a WIA ImageFile, a JPEG file
                    // written by the helper (read and then deleted), or bytes already set by the
                    // tw64 path.
                    foreach (var i in imageQueue.GetConsumingEnumerable())
                    {
                        if (i != null)
                        {
                            if (i.ImageFile != null && i.ImageFile.FileData != null)
                            {
                                i.Image = (byte[])i.ImageFile.FileData.BinaryData;
                                // This sets AutoCrop on the shared options object for WIA pages,
                                // so ServeImage crops them and every later page of this call.
                                options.AutoCrop = true;
                            }
                            else if (i.ImagePath != null)
                            {
                                i.Image = File.ReadAllBytes(i.ImagePath);
                                File.Delete(i.ImagePath);
                            }
                            if (i.Image != null)
                            {
                                try
                                {
                                    // In "first" mode only page 1 gets the barcode types. Other
                                    // pages get an empty array, which makes ServeImage skip
                                    // decoding.
                                    var scanResult = Scanning.ServeImage(
                                        i.Image,
                                        options.Mode != "first" || i.Page == 1 ? barcodeTypes : new string[0],
                                        scanTime + i.Page,
                                        options);
                                    outputQueue.Add(new ScanImage
                                    {
                                        Page = i.Page,
                                        Result = scanResult
                                    });
                                    continue;
                                }
                                catch (Exception e)
                                {
                                    Util.Log(e);
                                    // Every non-null page taken from imageQueue produces exactly
                                    // one outputQueue entry, including failed or empty pages. This
                                    // keeps the reordering task from waiting forever on a missing
                                    // page number.
                                    outputQueue.Add(new ScanImage { Page = i.Page });
                                    continue;
                                }
                            }
                            outputQueue.Add(new ScanImage { Page = i.Page });
                        }
                    }
                }
                catch (Exception e)
                {
                    Util.Log(e);
                    if (e.InnerException != null)
                    {
                        Util.Log(e.InnerException);
                    }
                }
            });
            for (int i = 0; i < cpuCount; i++)
            {
                imageWorkers[i] = new Task(() =>
                {
                    imageWorker();
                });
                imageWorkers[i].Start();
            }
            // Page numbering starts at 1 to match nextPage in the reordering task.
            var pageCtr = 0;
            if (device != null)
            {
                var item = device.Items[1];
                // One Transfer call per page. The loop only ends through an exception, or once a
                // stop was requested and the page count is even. Example: a stop requested after
                // page 3 still transfers page 4, then the loop exits.
                do
                {
                    try
                    {

                        ImageFile image = (ImageFile)item.Transfer(wiaFormatJPEG);
                        if (image != null && image.FileData != null)
                        {
                            imageQueue.Add(new ScanImage
                            {
                                ImageFile = image,
                                Page = ++pageCtr
                            });
                        }
                    }
                    catch (Exception e)
                    {
                        // A failed Transfer ends acquisition. Pages already queued are still
                        // processed and returned.
                        Util.DebugLog(() => "ScanEx: " + e.ToString());
                        break;
                    }
                } while (!IsStopScan || pageCtr % 2 != 0);
            }
            else if (!string.IsNullOrEmpty(twainFolder))
            {
                // The helper writes each page as a .jpg in twainFolder and then writes done.jpg as
                // its end marker. Any other .jpg change is queued as the next page.
                var doneEvent = new ManualResetEvent(false);
                var doneFile = Path.Combine(twainFolder, "done.jpg");
                using (var watcher = new FileSystemWatcher())
                {
                    watcher.Path = twainFolder;
                    watcher.NotifyFilter = NotifyFilters.LastWrite;
                    watcher.Filter = "*.jpg";

                    watcher.Changed += new FileSystemEventHandler((source, e) =>
                    {
                        try
                        {
                            if (e.Name == "done.jpg")
                            {
                                File.Delete(e.FullPath);
                                doneEvent.Set();
                            }
                            else
                            {
                                imageQueue.Add(new ScanImage
                                {
                                    ImagePath = e.FullPath,
                                    Page = ++pageCtr
                                });
                            }
                        }
                        catch (Exception ex)
                        {
                            Util.DebugLog(() => "TwainWatcherEx: " + ex.Message);
                        }
                    });
                    watcher.EnableRaisingEvents = true;
                    DateTime? StopScanTime = null;
                    // Checks once a second. A done.jpg seen on disk without an event also ends the
                    // wait. After a stop, the first check records the time, and the loop breaks
                    // once more than 10 seconds have passed since then.
                    while (!doneEvent.WaitOne(1000))
                    {
                        if (File.Exists(doneFile))
                        {
                            Util.DebugLog(() => "TwainDoneWithoutEvent");
                            break;
                        }
                        if (IsStopScan)
                        {
                            if (StopScanTime == null)
                            {
                                StopScanTime = DateTime.UtcNow;
                            }
                            else if ((DateTime.UtcNow - (DateTime)StopScanTime).TotalSeconds > 10)
                            {
                                Util.DebugLog(() => "TwainStopTimeout");
                                break;
                            }
                        }
                    }
                    // Events are turned off before the watcher is disposed and before imageQueue
                    // is completed below, so no page is added after that point.
                    watcher.EnableRaisingEvents = false;
                }
            }
            else if (nt64queue != null)
            {
                // This blocks until the backend completes its queue. Null entries are skipped and
                // do not use up a page number.
                foreach (var image in nt64queue.GetConsumingEnumerable())
                {
                    if (image != null)
                    {
                        imageQueue.Add(new ScanImage
                        {
                            Image = image,
                            Page = ++pageCtr
                        });
                    }
                }
            }
            // The order matters. Completing imageQueue ends the workers' loops. Only after every
            // worker has finished is outputQueue completed, because adding to a completed
            // collection throws. Waiting for sendOutputTask then ensures images is complete before
            // it is returned.
            imageQueue.CompleteAdding();
            Task.WaitAll(imageWorkers);
            outputQueue.CompleteAdding();
            sendOutputTask.Wait();
            return images;
        }

        /// <summary>
        /// TWAIN backends return their own settings object. For WIA, device-level and item-level
        /// properties are flattened into one list, and ForItem tells them apart.
        /// </summary>
        public static object DeviceProps(string deviceId)
        {
            if (IsTwainDevice(deviceId))
            {
                return RequestTwain<object>("Settings", new object[] {
                    deviceId
                });
            }
            else if (IsTwain64Device(deviceId))
            {
                return NTwain64.Scan.Settings(deviceId);
            }
            var props = new List<DeviceProperty>();
            var device = GetDeviceById(deviceId);
            var addProps = new Action<Properties, bool>((properties, isItem) =>
            {
                foreach (Property p in properties)
                {
                    var property = new DeviceProperty
                    {
                        Id = p.PropertyID,
                        Name = p.Name,
                        Value = p.Value,
                        Options = new List<object>(),
                        ForItem = isItem,
                        ReadOnly = p.IsReadOnly
                    };
                    // Enumerating SubTypeValues can throw; when it does, the property is still
                    // listed, with Options left empty.
                    try
                    {
                        foreach (var opt in p.SubTypeValues)
                        {
                            property.Options.Add(opt);
                        }
                    }
                    catch
                    {
                    }
                    props.Add(property);
                }
            });
            addProps(device.Properties, false);
            addProps(device.Items[1].Properties, true);
            return props;
        }

        static ImageResult ServeImage(byte[] imageBytes, string[] barcodeTypes, string scanKey, ScanOptions options)
        {
            // Each elapsed call logs the milliseconds since the previous call and then resets st,
            // so each label times a single step.
            var st = DateTime.UtcNow;
            var elapsed = new Action<string>(label =>
            {
                Util.DebugLog(() => label + "Time(" + scanKey + "): " + (DateTime.UtcNow - st).TotalMilliseconds);
                st = DateTime.UtcNow;
            });
            var result = new ImageResult { Key = scanKey, Barcodes = new List<string>() };
            Bitmap bmp;
            using (var inStream = new MemoryStream(imageBytes))
            {
                // AutoCropBitmap returns null when cropping finds no pixel other than opaque
                // white. The null result reaches Scan as a page with no output.
                bmp = new Bitmap(inStream).AutoCropBitmap(options.AutoCrop);
                elapsed("AutoCropBitmap");
                if (bmp == null) return null;

                var stdSt = DateTime.UtcNow;
                // Shrinks the page to 3x3 pixels and measures the spread of their packed RGB
                // values. The cast applies before the division, so a deviation of 151999.7 becomes
                // 151999 and then 151. A plain white page scores 0.
                using (var sample = new Bitmap(bmp, new Size(3, 3)))
                    result.StdDev = (int)GetStdDev(sample) / 1000;
                if (!string.IsNullOrEmpty(Util.OrgId))
                {
                    TELVEROUtil.Telemetry.Track(Util.OrgId, "blank_speed", (DateTime.UtcNow - stdSt).TotalMilliseconds);
                }
                elapsed("GetStdDev");

                // The folder is looked up relative to the current directory, which is where Scan
                // installs the OCR data.
                if (Directory.Exists("tessdata"))
                {
                    if (options.AutoRotate || options.WithOCR)
                    {
                        TextExtract.AutoRotate(bmp);
                        elapsed("AutoRotate");
                    }
                    if (options.WithOCR)
                    {
                        var r = TextExtract.FromBitmap(bmp);
                        elapsed("FromBitmap");
                        if (!string.IsNullOrEmpty(r.Text))
                        {
                            result.Text = r.Text;
                        }
                    }
                }
            }
            // Barcode decoding only runs on pages whose StdDev exceeds 150, so a near-uniform page
            // is skipped even if types were requested.
            if (barcodeTypes.Length > 0 && result.StdDev > 150)
            {
                try
                {
                    var barCodeResult = Barcode.DecodeBarcode(bmp, barcodeTypes, options.ScanOption?.MaxWidth);
                    elapsed("DecodeBarcode");
                    if (barCodeResult != null && barCodeResult.Length > 0)
                    {
                        result.Barcodes.AddRange(barCodeResult.Select(bc => bc.CodeTypeName + ":" + bc.CodeText));
                        // Only the first barcode's region angle is used to turn the page, which is
                        // done in place through RotateImage.
                        var br = barCodeResult[0];
                        if (br != null)
                        {
                            RotateImage(br.Region.Angle, bmp);
                            elapsed("RotateImage");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Util.Log(ex);
                }
            }
            // The possibly cropped and rotated bitmap is re-encoded as JPEG and replaces the
            // incoming bytes for upload or inline return.
            using (MemoryStream jpgStream = new MemoryStream())
            {
                bmp.Save(jpgStream, ImageFormat.Jpeg);
                imageBytes = jpgStream.ToArray();
            }
            bmp.Dispose();

            // Up to three upload attempts, with a random 100 to 499 ms pause between them. After
            // the third failure the error is logged and FileID stays 0.
            if (options.DirectUpload && !string.IsNullOrEmpty(options.Token))
            {
                for (int i = 0; ; )
                {
                    try
                    {
                        // The token is replaced with "***" before the options are logged.
                        Util.DebugLog(() => "ScanOptions: " + Json.Encode(options).Replace(options.Token, "***"));
                        var client = new Client();
                        client.Token = options.Token;
                        if (!string.IsNullOrEmpty(options.BaseUrl))
                        {
                            client.APIUrl = options.BaseUrl;
                        }
                        // The organization comes from options.OrgId first, then from the static
                        // Util.OrgId, then from the server's current user. That last value is
                        // stored in Util.OrgId so later pages skip the lookup. A non-numeric ID
                        // makes long.Parse throw, which counts as a failed attempt.
                        if (string.IsNullOrEmpty(options.OrgId))
                        {
                            if (!string.IsNullOrEmpty(Util.OrgId))
                            {
                                client.OrgId = long.Parse(Util.OrgId);
                            }
                            else
                            {
                                var user = client.CurrentUser();
                                client.OrgId = user.org.id;
                                Util.OrgId = client.OrgId.ToString();
                                Util.DebugLog(() => "OrgID: " + client.OrgId.ToString());
                            }
                        }
                        else
                        {
                            client.OrgId = long.Parse(options.OrgId);
                        }
                        var file = client.UploadFile(scanKey, "image/jpeg", imageBytes,
                            scanner: options.Scanner);
                        result.FileID = file.id;
                        result.Url = file.url;
                        result.Token = file.token;
                        elapsed("Upload");
                    }
                    catch (Exception e)
                    {
                        Util.DebugLog(() => "UploadFailed: " + e.Message);
                        if (++i < 3)
                        {
                            Thread.Sleep(new Random().Next(100, 500));
                            continue;
                        }
                        Util.Log(e);
                    }
                    break;
                }
            }
            // When no upload happened or every attempt failed, the JPEG bytes are returned inline
            // instead of a file reference.
            if (result.FileID == 0)
            {
                result.Content = imageBytes;
            }
            return result;
        }

        /// <summary>
        /// Angles are bucketed into quarter turns: 50 to below 150 turns 90 degrees, 150 to below
        /// 250 turns 180, and 250 to below 350 turns 270. Anything below 50 or from 350 up is left
        /// alone. Example: 265 falls in the 270 band.
        /// </summary>
        static void RotateImage(double angle, Bitmap bmp)
        {
            if (angle < 350)
            {
                if (angle >= 250)
                    bmp.RotateFlip(RotateFlipType.Rotate270FlipNone);
                else if (angle >= 150)
                    bmp.RotateFlip(RotateFlipType.Rotate180FlipNone);
                else if (angle >= 50)
                    bmp.RotateFlip(RotateFlipType.Rotate90FlipNone);
            }
        }

        /// <summary>
        /// Takes ownership of bmp. A non-32-bit input is redrawn onto a new 32bpp bitmap and the
        /// input is disposed, so callers must use only the returned bitmap. That returned bitmap is
        /// null when the page has no content.
        /// </summary>
        static unsafe Bitmap AutoCropBitmap(this Bitmap bmp, bool autoCrop)
        {
            if (Image.GetPixelFormatSize(bmp.PixelFormat) != 32)
            {
                Bitmap bmp32Bit = new Bitmap(bmp.Width, bmp.Height,
                    PixelFormat.Format32bppRgb);
                using (Graphics gfx = Graphics.FromImage(bmp32Bit))
                {
                    gfx.DrawImage(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height));
                }
                bmp.Dispose();
                bmp = bmp32Bit;
            }
            if (!autoCrop)
            {
                return bmp;
            }

            // The background is opaque white, so a pixel counts as content when any of its four
            // bytes differs from 255.
            Color background = Color.White;
            int bottom = 0;
            int left = bmp.Width;
            int right = 0;
            int top = bmp.Height;

            BitmapData bitmapData = bmp.LockBits(new Rectangle(0, 0,
                        bmp.Width, bmp.Height), ImageLockMode.ReadOnly, bmp.PixelFormat);

            // Rows are walked by Stride, and 4 bytes per pixel are read, which holds because the
            // bitmap was made 32-bit above.
            byte* curpos = (byte*)bitmapData.Scan0;
            for (int y = 0; y < bmp.Height; ++y)
            {
                for (int x = 0; x < bmp.Width; ++x)
                {
                    byte* ptr = curpos + x * 4;
                    byte b = ptr[0];
                    byte g = ptr[1];
                    byte r = ptr[2];
                    byte a = ptr[3];
                    if ((background.A > 0 && (b != background.B || g != background.G || r != background.R || a != background.A))
                        || (background.A == 0 && a != 0))
                    {
                        // right and bottom are exclusive edges. Content in columns 10 through 19
                        // gives left 10 and right 20, a width of 10.
                        if (x < left)
                        {
                            left = x;
                        }
                        if (x >= right)
                        {
                            right = x + 1;
                        }
                        if (y < top)
                        {
                            top = y;
                        }
                        if (y >= bottom)
                        {
                            bottom = y + 1;
                        }
                    }
                }
                curpos += bitmapData.Stride;
            }

            bmp.UnlockBits(bitmapData);

            // If no content pixel was found, left stays at Width and right at 0, this test fails,
            // and the bitmap is disposed before null is returned.
            if (left < right && top < bottom)
            {
                using (var uncropped = bmp)
                    bmp = uncropped.Clone(new Rectangle(left, top, right - left, bottom - top), uncropped.PixelFormat);
                // Cropped pages wider than 1275 pixels are scaled down with their aspect ratio
                // kept.
                var maxSz = MaxWidth(new Size(bmp.Width, bmp.Height), 1275 /* 8.5i 150dpi*/);
                if (bmp.Width > maxSz.Width)
                {
                    using (var unresized = bmp)
                        bmp = new Bitmap(unresized, maxSz);
                }
                return bmp;
            }

            bmp.Dispose();
            return null;
        }
        /// <summary>
        /// maxHeight equals the source height, so the ratio is at most 1 and the size never grows.
        /// Example: 2550x3300 with a limit of 1275 gives ratio 0.5 and a size of 1275x1650.
        /// </summary>
        static Size MaxWidth(Size src, int maxWidth)
        {
            maxWidth = Math.Min(maxWidth, src.Width);
            var maxHeight = src.Height;
            var ratio = Math.Min((decimal)maxWidth / src.Width, (decimal)maxHeight / src.Height);
            return new Size((int)Math.Round((decimal)src.Width * ratio), (int)Math.Round((decimal)src.Height * ratio));
        }
        /// <summary>
        /// Each pixel's colour is packed into one integer, and squared deviations are summed
        /// against the mean of the pixels read so far. The result is the square root of that sum
        /// over the count.
        /// </summary>
        public static unsafe double GetStdDev(Bitmap b)
        {
            double rgbTotal = 0;
            double rgbSqSum = 0;
            int count = 0;
            double stdDev = 0;

            // Locking as 24bpp gives 3 bytes per pixel. nOffset skips the padding at the end of
            // each row.
            BitmapData bdata = b.LockBits(new Rectangle(0, 0, b.Width, b.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb); // read as 3 bytes a pixel
            int stride = bdata.Stride;
            byte* p = (byte*)bdata.Scan0;
            int nOffset = stride - b.Width * 3;
            for (int y = 0; y < b.Height; ++y)
            {
                for (int x = 0; x < b.Width; ++x)
                {
                    count++;
                    byte blue = p[0];
                    byte green = p[1];
                    byte red = p[2];
                    // An alpha of 0 leaves the packed value as R*65536 + G*256 + B, from 0 to
                    // 16777215.
                    var rgb = Color.FromArgb(0, red, green, blue).ToArgb();
                    rgbTotal += rgb;

                    var rgbMean = rgbTotal / count;
                    rgbSqSum += Math.Pow(rgb - rgbMean, 2);

                    stdDev = Math.Sqrt(rgbSqSum / count);

                    p += 3;
                }
                p += nOffset;
            }

            b.UnlockBits(bdata);

            return stdDev;
        }

        /// <summary>
        /// "tw64-1" does not match here, since "tw" is followed by "6" rather than "-". That means
        /// the two checks never both match.
        /// </summary>
        static bool IsTwainDevice(string deviceId)
        {
            return Regex.IsMatch(deviceId, "^tw-\\d+");
        }
        static bool IsTwain64Device(string deviceId)
        {
            return Regex.IsMatch(deviceId, "^tw64-\\d+");
        }
        /// <summary>
        /// Each attempt queues a fresh JSON command with Cmd and Args and waits up to 30 seconds
        /// for the pipe thread. A reply starting with "Exception:" is logged without that
        /// 10-character prefix, and the default value is returned.
        /// </summary>
        static T RequestTwain<T>(string cmd, object[] args)
        {
            for (int retry = 0; ; )
            {
                var twainCmd = new TwainCommand
                {
                    Command = Json.Encode(new { Cmd = cmd, Args = args }),
                    CmdWait = new AutoResetEvent(false)
                };
                TwainCmd.Add(twainCmd);

                var waitResult = twainCmd.CmdWait.WaitOne(30000);
                var cmdResult = waitResult ? twainCmd.Response : "Exception: Timeout";

                if (cmdResult.StartsWith("Exception:"))
                {
                    Util.Log("ERROR", "RequestTwainEx: " + cmdResult.Substring(10));
                    return default(T);
                }

                try
                {
                    // If the reply can't be decoded, the whole command is sent again, up to three
                    // attempts in total, before the default value is returned.
                    return Json.Decode<T>(cmdResult, default(T), false);
                }
                catch (Exception ex)
                {
                    if (++retry < 3) continue;
                    Util.Log("WARN", ex);
                }
                return default(T);
            }
        }
        /// <summary>
        /// Must run before any RequestTwain call is answered. The thread launches the helper on
        /// demand and sends each queued command over the pipe. Each command gets up to three
        /// attempts, and a final failure still sets CmdWait so the waiting caller wakes up.
        /// </summary>
        public static void StartTwainProcess()
        {
            if (TwainThread != null)
            {
                return;
            }
            TwainThread = new Thread(() =>
            {
                for (; ; )
                {
                    try
                    {
                        // The helper is expected under an "st" folder beside this assembly, and
                        // InstallDep is called before each command.
                        string startFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                        string scantw = Path.Combine(startFolder, "st", "ScanTwain.exe");
                        string pipeName = "ScanTwain0";
                        Process twainProcess = null;
                        foreach (var cmd in TwainCmd.GetConsumingEnumerable())
                        {
                            for (int retry = 0; ; )
                            {
                                try
                                {
                                    if (cmd == null)
                                    {
                                        break;
                                    }
                                    BribeMex.Util.InstallDep(scantw, "scantw.zip", Path.Combine(startFolder, "st"));
                                    if (twainProcess != null)
                                    {
                                        try
                                        {
                                            // Looks the process up again by ID. If the process is
                                            // gone the lookup throws, the reference is cleared,
                                            // and a new helper is launched below.
                                            twainProcess = Process.GetProcessById(twainProcess.Id);
                                        }
                                        catch
                                        {
                                            twainProcess = null;
                                        }
                                    }
                                    // The helper gets this process's ID as its argument, and the
                                    // pipe name becomes "ScanTwain" plus that ID. The launch
                                    // counts as failed unless the helper prints "Ready" on stdout
                                    // within 10 seconds.
                                    if (twainProcess == null)
                                    {
                                        var waitReady = new AutoResetEvent(false);
                                        var stPid = Process.GetCurrentProcess().Id;
                                        Util.DebugLog(() => "ScanTwainStart(" + stPid + ")");
                                        pipeName = "ScanTwain" + stPid;
                                        twainProcess = new Process
                                        {
                                            StartInfo = new ProcessStartInfo
                                            {
                                                FileName = scantw,
                                                Arguments = stPid + "",
                                                UseShellExecute = false,
                                                CreateNoWindow = true,
                                                RedirectStandardOutput = true,
                                                RedirectStandardError = true
                                            }
                                        };
                                        twainProcess.OutputDataReceived += new DataReceivedEventHandler((sender, line) =>
                                        {
                                            if (line.Data != null)
                                            {
                                                Util.DebugLog(() => "ScanTwainStdOut: " + line.Data);
                                                if (line.Data == "Ready")
                                                {
                                                    waitReady.Set();
                                                }
                                            }
                                        });
                                        twainProcess.ErrorDataReceived += new DataReceivedEventHandler((sender, line) =>
                                        {
                                            if (line.Data != null)
                                            {
                                                Util.DebugLog(() => "ScanTwainStdErr: " + line.Data);
                                            }
                                        });
                                        twainProcess.Start();
                                        twainProcess.BeginOutputReadLine();
                                        twainProcess.BeginErrorReadLine();
                                        if (!waitReady.WaitOne(10000))
                                        {
                                            throw new Exception("Failed to init twain");
                                        }
                                    }
                                    // If the helper has exited, the attempt is repeated without
                                    // counting as a retry, which relaunches it.
                                    if (twainProcess.HasExited)
                                    {
                                        twainProcess = null;
                                        continue;
                                    }
                                    Util.DebugLog(() => "ScanTwainRequest(" + cmd + ")");
                                    using (var clientPipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut))
                                    {
                                        clientPipe.Connect(5000);
                                        // Message mode lets ReadMessage use IsMessageComplete to
                                        // find the end of one reply.
                                        clientPipe.ReadMode = PipeTransmissionMode.Message;
                                        // The command is encoded with the system default code
                                        // page, while the reply is decoded as UTF-8.
                                        byte[] cmdBytes = Encoding.Default.GetBytes(cmd.Command);
                                        clientPipe.Write(cmdBytes, 0, cmdBytes.Length);
                                        byte[] resBytes = ReadMessage(clientPipe);
                                        cmd.Response = Encoding.UTF8.GetString(resBytes);
                                        clientPipe.Close();
                                        cmd.CmdWait.Set();
                                    }
                                    Util.DebugLog(() => "ScanTwainResponse(" + cmd.Response + ")");
                                    break;
                                }
                                catch (Exception ex)
                                {
                                    if (++retry < 3) continue;

                                    cmd.Response = "Exception:" + ex.Message;
                                    cmd.CmdWait.Set();

                                    Util.Log(ex);
                                    break;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception that escapes the command loop is logged, and the loop
                        // starts again with the pipe name reset. The thread only ends if TwainCmd
                        // is completed.
                        Util.Log(ex);
                        continue;
                    }
                    break;
                }
            });
            TwainThread.Start();
        }
        /// <summary>
        /// Reads in 1 KB chunks until the pipe marks the message complete. A 2500-byte reply takes
        /// three reads: 1024, 1024 and 452 bytes.
        /// </summary>
        static byte[] ReadMessage(PipeStream pipe)
        {
            byte[] buffer = new byte[1024];
            using (var ms = new MemoryStream())
            {
                do
                {
                    var readBytes = pipe.Read(buffer, 0, buffer.Length);
                    ms.Write(buffer, 0, readBytes);
                }
                while (!pipe.IsMessageComplete);

                return ms.ToArray();
            }
        }
    }
}
