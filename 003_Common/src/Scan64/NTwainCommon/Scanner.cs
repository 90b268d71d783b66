/*
 * Opens, closes and configures NTwain sessions. OpenSession and CloseSession use reflection to
 * reach the session's private message-loop hook and get its WPF Dispatcher. After a successful
 * open, unhandled loop exceptions go to OnLoopException, which reports them through the
 * host-supplied LoopError or DebugLog delegates; after a failed open, or on close, that dispatcher
 * is shut down. SetOption writes an NTwainOption onto an open DataSource's capabilities, and
 * GetOptions reads some of them back as dictionaries. The delegates and the error counter are
 * static and shared by all sessions.
 */
using NTwain;
using NTwain.Data;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Windows.Threading;

namespace NTwainCommon
{
    public static class Scanner
    {
        /// <summary>
        /// Takes a Func so the message string is built only if the host's logger invokes it; the
        /// default discards it.
        /// </summary>
        public static Action<Func<string>> DebugLog = (Func<string> fn) => { };
        /// <summary>Called on an unhandled exception in the dispatcher of the TWAIN message loop.
        /// The host decides where it's logged.</summary>
        public static Action<Exception> LoopError = (Exception e) => { };
        /// <summary>
        /// Process-wide count that is never reset, so once more than MaxLoopErrors exceptions have
        /// occurred across all sessions, later ones go only to DebugLog.
        /// </summary>
        private static int LoopErrors = 0;
        private const int MaxLoopErrors = 5;

        // NTwain's msg-loop implementation keeps its Dispatcher in a private field
        // ("_dispatcher") that is never exposed.
        private static readonly FieldInfo MsgLoopHookField = typeof(TwainSession).GetField("_msgLoopHook", BindingFlags.NonPublic | BindingFlags.Instance);
        private static Dispatcher LoopDispatcher(TwainSession session)
        {
            object hook = MsgLoopHookField?.GetValue(session);
            return hook?.GetType().GetField("_dispatcher", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(hook) as Dispatcher;
        }

        public static ReturnCode OpenSession(TwainSession session)
        {
            // Starts as Failure, so if Open throws, the finally block treats it as a failed open
            // and shuts the loop down while the exception still propagates.
            ReturnCode ret = ReturnCode.Failure;
            try
            {
                ret = session.Open();
            }
            finally
            {
                // On success, exceptions escaping the message loop are handled here;
                // on failure, the loop's dispatcher is shut down.
                if (MsgLoopHookField != null)
                {
                    var dispatcher = LoopDispatcher(session);
                    if (dispatcher != null)
                    {
                        // Success attaches the handler once for this session; any other return
                        // code queues a shutdown at Send priority, so the dispatcher does not keep
                        // running behind a session that failed to open.
                        if (ret == ReturnCode.Success) dispatcher.UnhandledException += OnLoopException;
                        else dispatcher.BeginInvokeShutdown(DispatcherPriority.Send);
                    }
                }
            }
            return ret;
        }

        public static void CloseSession(TwainSession session)
        {
            try
            {
                // The open source is closed before the session itself.
                if (session.CurrentSource != null) session.CurrentSource.Close();
                // If Close reports anything but Success, ForceStepDown(2) is used instead of
                // leaving the session open.
                if (session.Close() != ReturnCode.Success) session.ForceStepDown(2);
            }
            finally
            {
                // Shut down the message loop's dispatcher while the DSM is still open.
                if (session.IsDsmOpen && MsgLoopHookField != null)
                {
                    // IsDsmOpen is read after the close attempts, so this shutdown is queued only
                    // when the DSM still reports open at this point, for example when a call above
                    // threw.
                    LoopDispatcher(session)
                        ?.BeginInvokeShutdown(DispatcherPriority.Send);
                }
            }
        }

        private static void OnLoopException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // Keep the process alive.
            e.Handled = true;
            // Interlocked keeps the count exact if several sessions' handlers fire at once. Counts
            // 1 to 5 pass the full exception to LoopError; from the sixth on, only the message is
            // sent to DebugLog.
            if (Interlocked.Increment(ref LoopErrors) <= MaxLoopErrors)
            {
                LoopError(e.Exception);
            }
            else
                DebugLog(() => $"NTwain loop error: {e.Exception.Message}");
        }

        # region Set Scan Options

        /// <summary>
        /// Applies fields in a fixed order: paper size, DPI, bit-depth reduction, pixel type,
        /// threshold. Each field is tried only if the source reports that capability as supported.
        /// Any exception stops the remaining steps and is only logged, so the caller gets no
        /// failure signal.
        /// </summary>
        public static void SetOption(DataSource dataSource, NTwainOption option)
        {
            ReturnCode ret;
            try
            {
                if (dataSource == null || !dataSource.IsOpen || option == null) return;

                #region ADF Paper Size
                if (!string.IsNullOrEmpty(option.Size))
                {
                    var ICapSupportedSizes = dataSource.Capabilities.ICapSupportedSizes;
                    if (ICapSupportedSizes.IsSupported)
                    {
                        // Enum.IsDefined with a string matches member names exactly and
                        // case-sensitively. Example: "A4" is applied only if SupportedSize has a
                        // member named A4; "a4" or a numeric string is skipped with no log.
                        if (Enum.IsDefined(typeof(SupportedSize), option.Size))
                        {
                            var sizeValue = (SupportedSize)Enum.Parse(typeof(SupportedSize), option.Size);
                            ret = ICapSupportedSizes.SetValue(sizeValue);
                            DebugLog(() => $"SetSize: {option.Size} -> {(ret == ReturnCode.Success ? "OK" : "Failed")}");
                        }
                    }
                }
                #endregion
                #region DPI
                if (option.DPI != null)
                {
                    var ICapXResolution = dataSource.Capabilities.ICapXResolution;
                    var ICapYResolution = dataSource.Capabilities.ICapYResolution;
                    // Both axes get the same value, and only when both resolution capabilities are
                    // supported; the return codes of these two calls are not logged.
                    if (ICapXResolution.IsSupported && ICapYResolution.IsSupported)
                    {
                        ICapXResolution.SetValue((float)option.DPI.Value);
                        ICapYResolution.SetValue((float)option.DPI.Value);
                    }
                }
                #endregion
                #region BitDepthReduction (Black and White)
                if (!string.IsNullOrEmpty(option.BitDepthReduction))
                {
                    var capBitDepthReduction = dataSource.Capabilities.ICapBitDepthReduction;
                    if (capBitDepthReduction.IsSupported)
                    {
                        if (Enum.IsDefined(typeof(BitDepthReduction), option.BitDepthReduction))
                        {
                            var capBitDepthReductionValue = (BitDepthReduction)Enum.Parse(typeof(BitDepthReduction), option.BitDepthReduction);
                            ret = capBitDepthReduction.SetValue(capBitDepthReductionValue);
                            DebugLog(() => $"SetcapBitDepthReduction: {option.BitDepthReduction} -> {(ret == ReturnCode.Success ? "OK" : "Failed")}");
                        }
                    }
                }
                #endregion
                #region  PixelType
                if (!string.IsNullOrEmpty(option.PixelType))
                {
                    var capPixelType = dataSource.Capabilities.ICapPixelType;
                    if (capPixelType.IsSupported)
                    {
                        if (Enum.IsDefined(typeof(PixelType), option.PixelType))
                        {
                            var capPixelTypeValue = (PixelType)Enum.Parse(typeof(PixelType), option.PixelType);
                            ret = capPixelType.SetValue(capPixelTypeValue);
                            DebugLog(() => $"SetPixelType: {option.PixelType} -> {(ret == ReturnCode.Success ? "OK" : "Failed")}");
                        }
                    }
                }
                #endregion
                #region Threshold

                if (option.Threshold != null)
                {
                    var capThreshold = dataSource.Capabilities.ICapThreshold;
                    if (capThreshold.IsSupported)
                    {
                        // The value is passed through without a range check, so the source's own
                        // limits decide whether it is accepted.
                        ret = capThreshold.SetValue(option.Threshold.Value);
                        DebugLog(() => $"SetThreshold: {option.Threshold} -> {(ret == ReturnCode.Success ? "OK" : "Failed")}");
                    }
                }
                #endregion
            }
            catch (Exception ee)
            {
                DebugLog(() => "NTwain.SetOption Error " + ee.Message);
            }
        }

        /// <summary>
        /// Returns one dictionary each for Size, BitDepthReduction and PixelType, leaving out any
        /// the source does not support. Name and Id hold the same label. Value is present only if
        /// the capability can be read. ReadOnly is "1" when it can't be set. Options lists every
        /// name in the library enum, not only the ones the source accepts. On an exception, the
        /// entries gathered so far are returned.
        /// </summary>
        public static List<Dictionary<string, object>> GetOptions(DataSource dataSource)
        {
            var items = new List<Dictionary<string, object>>();
            try
            {
                // A null or closed source yields an empty list rather than null.
                if (dataSource == null || !dataSource.IsOpen) return items;

                { // ADF Paper Size
                    Dictionary<String, Object> item = new Dictionary<string, object>();
                    var ICapSupportedSizes = dataSource.Capabilities.ICapSupportedSizes;
                    if (ICapSupportedSizes.IsSupported)
                    {
                        item["Name"] = item["Id"] = "Size";
                        if (ICapSupportedSizes.CanGet) item["Value"] = ICapSupportedSizes.GetCurrent();
                        item["ReadOnly"] = ICapSupportedSizes.CanSet ? "" : "1";
                        item["Options"] = Enum.GetNames(typeof(SupportedSize));
                        items.Add(item);
                    }
                }
                { // BitDepthReduction (Black and White)
                    Dictionary<String, Object> item = new Dictionary<string, object>();
                    var capBitDepthReduction = dataSource.Capabilities.ICapBitDepthReduction;
                    if (capBitDepthReduction.IsSupported)
                    {
                        item["Name"] = item["Id"] = "BitDepthReduction";
                        if (capBitDepthReduction.CanGet) item["Value"] = capBitDepthReduction.GetCurrent();
                        item["ReadOnly"] = capBitDepthReduction.CanSet ? "" : "1";
                        item["Options"] = Enum.GetNames(typeof(BitDepthReduction));
                        items.Add(item);
                    }
                }
                {
                    Dictionary<String, Object> item = new Dictionary<string, object>();
                    var capPixelType = dataSource.Capabilities.ICapPixelType;
                    if (capPixelType.IsSupported)
                    {
                        item["Name"] = item["Id"] = "PixelType";
                        if (capPixelType.CanGet) item["Value"] = capPixelType.GetCurrent();
                        item["ReadOnly"] = capPixelType.CanSet ? "" : "1";
                        item["Options"] = Enum.GetNames(typeof(PixelType));
                        items.Add(item);
                    }
                }
            }
            catch (Exception ee)
            {
                DebugLog(() => "NTwain.GetOption Error " + ee.Message);
            }
            return (items);
        }
        #endregion
    }
}
