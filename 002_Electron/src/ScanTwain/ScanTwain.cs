/*
 * Runs a helper process that drives TWAIN scanners for a parent process over a message-mode named
 * pipe, whose name combines the process bitness and the parent's id. A background thread serves
 * one client connection at a time: it reads one whole JSON Request, acts on its Cmd ("Scanners",
 * "Settings", "Scan" or "Stop"), writes at most one JSON reply and disconnects. Apart from a Stop
 * that can be honoured, every request closes any current TWAIN session and opens a fresh one.
 * Scanned pages are saved as JPEG files in a temp folder by the session's DataTransferred handler.
 * When the session closes after a scan, a "done.jpg" marker file is written there. The main thread
 * watches the parent process and ends the helper once the parent is gone.
 */
using BribeMex;
using NTwain;
using NTwain.Data;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;

namespace ScanTwain
{
    public class Scanner
    {
        public string Id;
        public string Name;
    }

    public class Request
    {
        public String Cmd;
        public Object[] Args;
    }

    class Program
    {
        /// <summary>
        /// Puts "64-" into the pipe and mutex name, so 32-bit and 64-bit helpers for the same
        /// parent do not collide.
        /// </summary>
        private static String Arch = (Environment.Is64BitProcess ? "64-" : "");
        /// <summary>
        /// Each bitness has its own folder; a Scan request deletes and recreates it.
        /// </summary>
        private static String ScansDir = Path.Combine(Path.GetTempPath(), "twscans" + (Environment.Is64BitProcess ? "64" : ""));

        /// <summary>
        /// Shared by the pipe thread and the TWAIN event handlers; CloseSession sets it to null and
        /// InitTwain replaces it.
        /// </summary>
        private static NTwain.TwainSession Session;
        /// <summary>
        /// Set by an honoured Stop and read by TransferReady to cancel further pages; cleared at
        /// scan start and by CloseSession.
        /// </summary>
        private static bool IsStopScan = false;
        /// <summary>
        /// True while an enabled scan may still deliver pages, so that CloseSession knows to write
        /// the done marker.
        /// </summary>
        private static bool ScanActive = false;

        static void Main(string[] args)
        {
            if (args.Length > 0 && args[0] == "--install-update")
            {
                Scan.InstallerUpdate.RunHelper(args);
                return;
            }
            // With parent id 1234 on a 64-bit process the pipe is "ScanTwain64-1234"; with no
            // argument the id is 0, the watch loop below never runs and the process exits at once.
            int parentProcessId = int.Parse(args.Length > 0 ? args[0] : "0");
            string pipeName = "ScanTwain" + Arch + parentProcessId.ToString();
            bool createdNew;
            // The initially owned mutex, named like the pipe, lets only one helper exist per
            // parent and bitness; a second copy returns here.
            var mutex = new Mutex(true, pipeName, out createdNew);
            if (!createdNew) return;
            Console.WriteLine("Initializing[" + parentProcessId.ToString() + "]...");
            new Thread(delegate ()
            {
                // Message mode lets ReadMessage detect where a request ends; this one server
                // stream is reused for every client in turn.
                var stream = new NamedPipeServerStream(pipeName, PipeDirection.InOut, -1, PipeTransmissionMode.Message);
                while (stream != null)
                {
                    try
                    {
                        stream.WaitForConnection();
                        var message = Encoding.UTF8.GetString(ReadMessage(stream));
                        Console.WriteLine("Request: " + message);
                        Request request = Json.Decode<Request>(message);

                        String result = null;
                        // Stop is acknowledged here only when a session is open and no stop is
                        // pending; the flag makes the next TransferReady cancel the remaining
                        // pages.
                        if (request.Cmd == "Stop" && !IsStopScan && Session != null && Session.IsDsmOpen)
                        {
                            IsStopScan = true;
                            result = Json.Encode(true);
                        }
                        else
                        {
                            // Any other request resets TWAIN; an InitTwain failure throws into the
                            // catch below, so the client gets no reply.
                            CloseSession();
                            Session = InitTwain();
                        }
                        if (request.Cmd == "Scanners")
                        {
                            List<Scanner> list = new List<Scanner>();
                            foreach (var ds in Session)
                            {
                                bool isPaperStream = ds.Name.ToLower().Contains("paperstream");
                                // Source id 3 named "Foo" becomes Id "tw-3" and Name "TW Foo";
                                // names containing "paperstream" get no "TW " prefix.
                                list.Add(new Scanner { Id = "tw-" + ds.Id.ToString(), Name = (isPaperStream ? "" : "TW ") + ds.Name });
                            }

                            result = Json.Encode(list);
                            // Listing needs no open session, so it is closed straight away.
                            CloseSession();
                        }
                        else if (request.Cmd == "Settings" || request.Cmd == "Scan")
                        {
                            if (Session != null && !Session.IsDsmOpen)
                            {
                                if (NTwainCommon.Scanner.OpenSession(Session) != ReturnCode.Success)
                                    throw new Exception("Failed to open twain session");
                            }

                            // "tw-3" yields 3; an argument without a dash or a numeric part throws
                            // and is caught, with no reply.
                            int idArg = int.Parse(request.Args[0].ToString().Split('-')[1]); // expects 'tw-' prefix
                            // A different source that is still open is closed first, so the
                            // requested one can be opened; the same id is reused.
                            if (Session.CurrentSource != null && Session.CurrentSource.Id != idArg)
                            {
                                Session.CurrentSource.Close();
                            }
                            if (Session.CurrentSource == null && Session.OpenSource(idArg) != ReturnCode.Success)
                            {
                                throw new Exception("Failed to open source: " + idArg);
                            }

                            if (request.Cmd == "Settings")
                            {
                                // Shows the driver's own settings dialog and then returns the
                                // source's options as JSON.
                                Session.CurrentSource.Enable(SourceEnableMode.ShowUIOnly, true, IntPtr.Zero);
                                result = Json.Encode(NTwainCommon.Scanner.GetOptions(Session.CurrentSource));
                            }
                            else if (request.Cmd == "Scan")
                            {
                                if (request.Args.Count() > 1)
                                {
                                    // The optional second argument is NTwainOption JSON;
                                    // GetScanOption falls back to defaults if it does not parse.
                                    NTwainCommon.Scanner.SetOption(Session.CurrentSource, GetScanOption(request.Args[1].ToString()));
                                }
                                IsStopScan = false;
                                // Clears old pages, so the folder holds only this scan's images.
                                if (Directory.Exists(ScansDir))
                                    Directory.Delete(ScansDir, true);
                                Directory.CreateDirectory(ScansDir);
                                // Set before Enable, so that a SourceDisabled during the scan
                                // still produces the done marker.
                                ScanActive = true;
                                // Pages then arrive through DataTransferred; the client gets the
                                // folder to watch, or "" if enabling failed.
                                bool isScan = Session.CurrentSource.Enable(SourceEnableMode.NoUI, false, IntPtr.Zero) == ReturnCode.Success;
                                if (!isScan)
                                    ScanActive = false;
                                result = Json.Encode(isScan ? ScansDir : "");
                            }
                        }
                        // A Stop that was not honoured is still answered with true.
                        if (request.Cmd == "Stop" && result == null)
                        {
                            result = Json.Encode(true);
                        }
                        // An unknown Cmd leaves result null, so the client only sees the
                        // disconnect.
                        if (result != null)
                        {
                            Console.WriteLine("Response: " + result);
                            byte[] bytes = Encoding.UTF8.GetBytes(result);
                            stream.Write(bytes, 0, bytes.Length);
                            // Waits until the client has read the reply before the finally block
                            // disconnects.
                            stream.WaitForPipeDrain();
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("ScanTwain Exception: " + e.Message);
                    }
                    finally
                    {
                        // Disconnecting lets the same server stream accept the next client.
                        stream.Disconnect();
                    }
                    continue;
                }
            }).Start();

            NTwainCommon.Scanner.DebugLog = DebugLog;
            NTwainCommon.Scanner.LoopError = (e) => Console.WriteLine("ScanTwain Loop Exception: " + e);

            Console.WriteLine("Ready");
            // Checks every 5 seconds; GetProcessById throws ArgumentException once the parent no
            // longer runs.
            while (parentProcessId > 0)
            {
                try
                {
                    Process.GetProcessById(parentProcessId);
                    Thread.Sleep(5000);
                }
                catch (ArgumentException)
                {
                    break;
                }
            }
            // Keeps the mutex reachable until exit, so the collector cannot free it and release
            // the name early.
            GC.KeepAlive(mutex);
            // Also ends the pipe thread, which would otherwise keep the process alive.
            Environment.Exit(0);
        }

        public static void DebugLog(Func<string> log)
        {
            Console.WriteLine(log());
        }

        /// <summary>
        /// A parse error is logged and a default NTwainOption is returned instead.
        /// </summary>
        private static NTwainCommon.NTwainOption GetScanOption(String opt)
        {
            NTwainCommon.NTwainOption option = new NTwainCommon.NTwainOption();
            try
            {
                option = Json.Decode<NTwainCommon.NTwainOption>(opt);
            }
            catch (Exception e)
            {
                Console.WriteLine("ScanTwain Exception: GetScanOption " + e.Message);
            }
            return option;
        }

        /// <summary>
        /// Called with done set to true by SourceDisabled; a scan that is still active also causes
        /// the marker to be written, so the client always learns the scan ended.
        /// </summary>
        private static void CloseSession(bool done = false)
        {
            IsStopScan = false;
            bool wasScanActive = ScanActive;
            ScanActive = false;
            try
            {
                if (done || wasScanActive)
                    File.WriteAllText(Path.Combine(ScansDir, "done.jpg"), "DONE");
                // Session is set to null before closing, and only if the DSM is open; errors are
                // logged and swallowed.
                var session = Session;
                if (session != null && session.IsDsmOpen)
                {
                    Session = null;
                    NTwainCommon.Scanner.CloseSession(session);
                    Console.WriteLine("ScanTwain: Session Closed");
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("ScanTwain Exception: " + e.Message);
            }
        }

        /// <summary>
        /// Gathers 1024-byte reads until the message is complete; a 2500-byte request arrives as
        /// 1024 + 1024 + 452 bytes.
        /// </summary>
        private static byte[] ReadMessage(PipeStream pipe)
        {
            byte[] bytes = new byte[1024];
            using (var ms = new MemoryStream())
            {
                do
                {
                    var count = pipe.Read(bytes, 0, bytes.Length);
                    ms.Write(bytes, 0, count);
                } while (!pipe.IsMessageComplete);

                return ms.ToArray();
            }
        }

        private static NTwain.TwainSession InitTwain()
        {
            // Identifies the app to TWAIN from the executing assembly, requesting image data.
            NTwain.TwainSession session = new NTwain.TwainSession(NTwain.Data.TWIdentity.CreateFromAssembly(DataGroups.Image, Assembly.GetExecutingAssembly()));
            session.TransferReady += (s, e) =>
            {
                // Honours a pending Stop by cancelling all remaining transfers.
                if (IsStopScan)
                    e.CancelAll = true;
            };
            session.DataTransferred += (s, e) =>
            {
                try
                {
                    if (e.NativeData != IntPtr.Zero)
                    {
                        using (var stream = e.GetNativeImageStream())
                        {
                            if (stream != null)
                            {

                                System.Windows.Media.Imaging.BitmapSource img = NTwain.WpfImageTools.ConvertToWpfBitmap(stream);

                                // UTC tick file names keep the pages sortable in scan order.
                                long ticks = DateTime.UtcNow.Ticks;
                                using (var file = new FileStream(Path.Combine(ScansDir, ticks + ".jpg"), FileMode.Create))
                                {
                                    System.Windows.Media.Imaging.JpegBitmapEncoder encoder = new System.Windows.Media.Imaging.JpegBitmapEncoder();
                                    encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(img));
                                    encoder.Save(file);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("ScanTwain DataTransferred Error: " + ex.Message);
                }
            };
            // The source disabling marks the scan as finished: the done marker is written and the
            // session is closed.
            session.SourceDisabled += (s, e) => { CloseSession(true); };
            // An open failure throws to the caller, whose catch skips the reply.
            if (NTwainCommon.Scanner.OpenSession(session) != ReturnCode.Success)
                throw new Exception("Failed to open twain session");
            return session;
        }
    }
}
