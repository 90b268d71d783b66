/*
 * Lists and drives TWAIN sources through NTwain with one static session shared by every method.
 * GetScanners opens a short-lived session to list sources as ids of the form tw64-<source id>.
 * Settings and StartScan pass such an id to InitDevice, which rebuilds the session and opens that
 * source. StartScan enables the source without UI and returns a BlockingCollection that the
 * DataTransferred handler fills with one JPEG per page. When the source is disabled,
 * CloseSession(true) completes the collection and closes the session.
 */
using Tools.Common;
using NTwain;
using NTwain.Data;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using BribeMex;
using Util = Tools.Common.Util;

namespace NTwain64
{
    /// <summary>
    /// NTwain-based TWAIN scanner for x64 processes.
    /// </summary>
    public static class Scan
    {
        static string ScansDir = Path.Combine(Path.GetTempPath(), "twscans");
        /// <summary>
        /// Set by StopScan and read by the TransferReady handler; cleared by StartScan and by every
        /// CloseSession.
        /// </summary>
        static bool IsStopScan = false;
        internal static List<Scanner> GetScanners()
        {
            List<Scanner> scanners = new List<Scanner>();
            try
            {
                CloseSession();
                Session = InitTwain();
                foreach (var source in Session)
                {
                    // Example: source id 3 named Foo gives Id tw64-3 and Name "TW Foo (x64)";
                    // names that match the lower-case check get no TW prefix.
                    scanners.Add(new Scanner()
                    {
                        Id = $"tw64-{source.Id}",
                        Name = (source.Name.ToLower().Contains("paperstream") ? "" : "TW ") + source.Name + " (x64)",
                    });
                }
                CloseSession();
                Util.DebugLog(() => "NTwain64.GetScanners: " + Json.Encode(scanners));
            }
            catch (Exception ee)
            {
                Util.DebugLog(() => $"ScanTwain64 Exception: {ee.Message}");
            }
            return scanners;
        }
        /// <summary>
        /// deviceId is ignored. The flag applies to whatever the shared session is scanning, and it
        /// is set only while a session is open.
        /// </summary>
        internal static void StopScan(string deviceId)
        {
            if (!IsStopScan)
            {
                if (Session != null && Session.IsDsmOpen)
                {
                    IsStopScan = true;
                }
            }
        }
        private static void InitDevice(string deviceId)
        {
            CloseSession();
            // Reinitialize session
            Session = InitTwain();

            if (Session != null)
            {
                if (!Session.IsDsmOpen) // Open DSM if not open
                {
                    var rc = NTwainCommon.Scanner.OpenSession(Session);
                    if (rc != ReturnCode.Success) throw new Exception("Failed to open twain session");
                }
                // Takes the text after the first hyphen, so tw64-3 gives 3. An id with no hyphen
                // throws IndexOutOfRangeException and a non-numeric part throws FormatException;
                // the callers' catch blocks log both.
                var sourceId = Int32.Parse(deviceId.Split('-')[1]);
                if (Session.CurrentSource != null && Session.CurrentSource.Id != sourceId)
                {
                    Session.CurrentSource.Close();
                }
                if (Session.CurrentSource == null) // Open Source if not open
                {
                    var rc = Session.OpenSource(sourceId);
                    if (rc != ReturnCode.Success)
                        throw new Exception("Failed to open source: " + sourceId);
                }
            }
        }
        /// <summary>
        /// Shows only the source's settings dialog, then reads the options back with GetOptions
        /// once Enable returns. The session stays open, and null is returned if opening the device
        /// throws.
        /// </summary>
        internal static object Settings(string deviceId)
        {
            try
            {
                InitDevice(deviceId);
                // Show the source's own settings UI only
                Session.CurrentSource.Enable(SourceEnableMode.ShowUIOnly, true, IntPtr.Zero);
                return NTwainCommon.Scanner.GetOptions(Session.CurrentSource);
            }
            catch (Exception ee)
            {
                Util.DebugLog(() => $"ScanTwain64 Exception: {ee.Message}");
            }
            return null;
        }
        /// <summary>
        /// Opens the device, applies any options, recreates an empty ScansDir, then enables the
        /// source without UI. A new collection is created and returned only if Enable succeeds, so
        /// null means nothing was started.
        /// </summary>
        internal static BlockingCollection<byte[]> StartScan(string deviceId, ScanOptions option)
        {
            try
            {
                InitDevice(deviceId);
                if (option != null && option.ScanOption != null)
                {
                    NTwainCommon.Scanner.SetOption(Session.CurrentSource, option.ScanOption);
                }
                IsStopScan = false;
                if (Directory.Exists(ScansDir)) Directory.Delete(ScansDir, true);
                Directory.CreateDirectory(ScansDir);
                if (Session.CurrentSource.Enable(SourceEnableMode.NoUI, false, IntPtr.Zero) == ReturnCode.Success)
                {
                    ScannedImage = new BlockingCollection<byte[]>();
                    return ScannedImage;
                }
            }
            catch (Exception ee)
            {
                Util.DebugLog(() => $"ScanTwain64 Exception: {ee.Message}");
            }
            return null;
        }
        /// <summary>
        /// done marks the end of a scan: completing the collection lets consumers blocked on it
        /// finish. Session is nulled before closing, so a nested call made during the close finds
        /// nothing to close.
        /// </summary>
        static private void CloseSession(bool done = false)
        {
            IsStopScan = false;
            try
            {
                if (done) ScannedImage?.CompleteAdding();
                var session = Session;
                if (session != null && session.IsDsmOpen)
                {
                    Session = null;
                    NTwainCommon.Scanner.CloseSession(session);
                    Util.DebugLog(() => $"ScanTwain64: Session Closed");
                }
            }
            catch (Exception ee)
            {
                Util.DebugLog(() => $"ScanTwain64 Exception: {ee.Message}");
            }
        }
        static TwainSession Session;
        static BlockingCollection<byte[]> ScannedImage = null;
        static TwainSession InitTwain()
        {
            if (!PlatformInfo.Current.IsSupported) throw new Exception("NTwain64: TWAIN DSM not found");
            // Replaces the shared NTwainCommon hook on each call, so loop errors from any session
            // are logged as WARN.
            NTwainCommon.Scanner.LoopError = e => { Util.Log("WARN", e); };
            var twain = new TwainSession(TWIdentity.CreateFromAssembly(DataGroups.Image, Assembly.GetExecutingAssembly()));
            { // Event Added to the Session
                twain.TransferReady += (s, e) =>
                {
                    // This is how StopScan takes effect: all pending transfers are cancelled at
                    // the next ready point, and pages already added stay in the collection.
                    if (IsStopScan) e.CancelAll = true;
                };
                twain.DataTransferred += (s, e) =>
                {
                    try
                    {
                        // Each page's native stream is converted to a WPF bitmap and re-encoded as
                        // JPEG with default encoder settings. A page that fails is logged and
                        // skipped, and the scan goes on.
                        if (e.NativeData != IntPtr.Zero)
                        {
                            using (var nativeStream = e.GetNativeImageStream())
                            {
                                if (nativeStream != null)
                                {
                                    // NTwain WpfImageTools.ConvertToWpfBitmap
                                    var bitmap = nativeStream.ConvertToWpfBitmap();

                                    using (MemoryStream jpgStream = new MemoryStream())
                                    {
                                        JpegBitmapEncoder encoder = new JpegBitmapEncoder();
                                        encoder.Frames.Add(BitmapFrame.Create(bitmap));

                                        encoder.Save(jpgStream);
                                        // Pages arriving while no collection exists are dropped;
                                        // an Add after CompleteAdding throws and is logged by the
                                        // catch below.
                                        ScannedImage?.Add(jpgStream.ToArray());
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ee)
                    {
                        Util.DebugLog(() => "ScanTwain64 DataTransferred Error: " + ee.Message);
                    }
                };
                twain.SourceDisabled += (s, e) => // Event All image received (or cancelled/error)
                {
                    // Ends the scan and the session, so each new scan needs another StartScan.
                    CloseSession(true);
                };
            }
            if (NTwainCommon.Scanner.OpenSession(twain) != ReturnCode.Success)
                throw new Exception("NTwain64: Failed to open twain session");
            return twain;
        }
    }
}
