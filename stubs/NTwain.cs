// Stand-in for NTwain 3.x (TWAIN, a device) on a machine with no TWAIN data source manager:
// the platform is unsupported, a session never opens, lists no sources and raises no events.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;
using NTwain.Data;

namespace NTwain.Data
{
    public enum DataGroups : uint { None = 0, Control = 1, Image = 2, Audio = 4 }
    public enum ReturnCode { Success = 0, Failure = 1, CheckStatus = 2, Cancel = 3, DSEvent = 4, NotDSEvent = 5, XferDone = 6, EndOfList = 7 }
    public enum SupportedSize : ushort { None = 0, A4 = 1, JISB5 = 2, USLetter = 3, USLegal = 4, A5 = 5, BusinessCard = 53 }
    public enum BitDepthReduction : ushort { Threshold = 0, Halftone = 1, CustomHalftone = 2, Diffusion = 3, DynamicThreshold = 4 }
    public enum PixelType : ushort { BlackWhite = 0, Gray = 1, RGB = 2, Palette = 3, CMY = 4, CMYK = 5 }

    /// <summary>TWAIN's fixed-point number (whole part and 1/65536 fraction).</summary>
    public struct TWFix32
    {
        public short Whole;
        public ushort Frac;
        public static implicit operator TWFix32(float value)
        {
            var v = (int)Math.Round(value * 65536.0);
            return new TWFix32 { Whole = (short)(v >> 16), Frac = (ushort)(v & 0xFFFF) };
        }
        public static implicit operator float(TWFix32 value) => value.Whole + value.Frac / 65536f;
    }

    public class TWIdentity
    {
        public DataGroups DataGroup { get; private set; }
        public string ProductName { get; private set; }
        public Version Version { get; private set; }

        public static TWIdentity CreateFromAssembly(DataGroups supportedGroups, Assembly assembly)
        {
            var name = assembly.GetName();
            return new TWIdentity { DataGroup = supportedGroups, ProductName = name.Name, Version = name.Version };
        }
    }
}

namespace NTwain
{
    public enum SourceEnableMode { NoUI, ShowUI, ShowUIOnly }

    public class PlatformInfo
    {
        public static PlatformInfo Current { get; } = new PlatformInfo();
        /// <summary>Whether a TWAIN data source manager can be loaded: never here.</summary>
        public bool IsSupported => false;
    }

    public interface ICapWrapper<T>
    {
        bool IsSupported { get; }
        bool CanGet { get; }
        bool CanSet { get; }
        T GetCurrent();
        ReturnCode SetValue(T value);
    }

    /// <summary>A capability the source does not report: unsupported, nothing to get or set.</summary>
    class UnsupportedCap<T> : ICapWrapper<T>
    {
        public bool IsSupported => false;
        public bool CanGet => false;
        public bool CanSet => false;
        public T GetCurrent() => default(T);
        public ReturnCode SetValue(T value) => ReturnCode.Failure;
    }

    public class Capabilities
    {
        public ICapWrapper<SupportedSize> ICapSupportedSizes { get; } = new UnsupportedCap<SupportedSize>();
        public ICapWrapper<TWFix32> ICapXResolution { get; } = new UnsupportedCap<TWFix32>();
        public ICapWrapper<TWFix32> ICapYResolution { get; } = new UnsupportedCap<TWFix32>();
        public ICapWrapper<BitDepthReduction> ICapBitDepthReduction { get; } = new UnsupportedCap<BitDepthReduction>();
        public ICapWrapper<PixelType> ICapPixelType { get; } = new UnsupportedCap<PixelType>();
        public ICapWrapper<TWFix32> ICapThreshold { get; } = new UnsupportedCap<TWFix32>();
    }

    public class DataSource
    {
        public int Id { get; }
        public string Name { get; }
        public bool IsOpen { get; private set; }
        public Capabilities Capabilities { get; } = new Capabilities();
        internal DataSource(int id, string name) { Id = id; Name = name; }
        public ReturnCode Open() => ReturnCode.Failure;
        public ReturnCode Close() { var was = IsOpen; IsOpen = false; return was ? ReturnCode.Success : ReturnCode.Failure; }
        public ReturnCode Enable(SourceEnableMode mode, bool modal, IntPtr windowHandle) => IsOpen ? ReturnCode.Success : ReturnCode.Failure;
    }

    public class TransferReadyEventArgs : EventArgs
    {
        public bool CancelAll { get; set; }
    }

    public class DataTransferredEventArgs : EventArgs
    {
        public IntPtr NativeData { get; }
        internal DataTransferredEventArgs(IntPtr nativeData) { NativeData = nativeData; }

        /// <summary>The native DIB (BITMAPINFOHEADER, palette, pixels) as a .bmp file stream; null without data.</summary>
        public Stream GetNativeImageStream()
        {
            if (NativeData == IntPtr.Zero) return null;
            int header = Marshal.ReadInt32(NativeData), width = Marshal.ReadInt32(NativeData, 4), height = Marshal.ReadInt32(NativeData, 8);
            int bits = Marshal.ReadInt16(NativeData, 14), compression = Marshal.ReadInt32(NativeData, 16);
            int size = Marshal.ReadInt32(NativeData, 20), colors = Marshal.ReadInt32(NativeData, 32);
            if (colors == 0 && bits <= 8) colors = 1 << bits;
            int offset = header + colors * 4 + (compression == 3 && header == 40 ? 12 : 0);
            if (size == 0) size = ((width * bits + 31) / 32) * 4 * Math.Abs(height);
            var data = new byte[14 + offset + size];
            data[0] = (byte)'B'; data[1] = (byte)'M';
            BitConverter.GetBytes(data.Length).CopyTo(data, 2);
            BitConverter.GetBytes(14 + offset).CopyTo(data, 10);
            Marshal.Copy(NativeData, data, 14, offset + size);
            return new MemoryStream(data);
        }
    }

#pragma warning disable CS0067 // events never fire: there is no data source manager
    public class TwainSession : IEnumerable<DataSource>
    {
        readonly TWIdentity appId;
        readonly List<DataSource> sources = new List<DataSource>();

        public TwainSession(TWIdentity appId) { this.appId = appId; }

        public bool IsDsmOpen { get; private set; }
        public DataSource CurrentSource { get; private set; }

        public event EventHandler<TransferReadyEventArgs> TransferReady;
        public event EventHandler<DataTransferredEventArgs> DataTransferred;
        public event EventHandler SourceDisabled;

        /// <summary>Opens the data source manager: fails, none is installed (IsDsmOpen stays false).</summary>
        public ReturnCode Open() => ReturnCode.Failure;

        public ReturnCode Close()
        {
            if (!IsDsmOpen) return ReturnCode.Failure;
            IsDsmOpen = false;
            return ReturnCode.Success;
        }

        public void ForceStepDown(int targetState)
        {
            if (targetState < 4) { CurrentSource?.Close(); CurrentSource = null; }
            if (targetState < 3) IsDsmOpen = false;
        }

        public IEnumerator<DataSource> GetEnumerator() => sources.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
#pragma warning restore CS0067

    public static class WpfImageTools
    {
        public static BitmapSource ConvertToWpfBitmap(this Stream nativeImageStream)
        {
            var frame = BitmapFrame.Create(nativeImageStream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            frame.Freeze();
            return frame;
        }
    }
}
