// Stand-in for WIA (Windows Image Acquisition 2.0 automation): one sheet-feeder scanner whose
// "paper" is the image files of the folder named by WIA_FEEDER_DIR, one file per Transfer.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace WIA
{
    public class DeviceManager
    {
        public DeviceInfos DeviceInfos => new DeviceInfos(Feeder.Folder);
    }

    public class DeviceInfos : IEnumerable
    {
        readonly List<DeviceInfo> list = new List<DeviceInfo>();
        internal DeviceInfos(string folder) { if (folder != null && Directory.Exists(folder)) list.Add(new DeviceInfo(folder)); }
        public IEnumerator GetEnumerator() => list.GetEnumerator();
    }

    public class DeviceInfo
    {
        readonly string folder;
        public string DeviceID => Feeder.Id;
        public Properties Properties { get; } = new Properties(
            new Property(2, "Unique Device ID", Feeder.Id, true),
            new Property(7, "Name", Feeder.Name, true));
        internal DeviceInfo(string folder) { this.folder = folder; }
        public Device Connect() => new Device(folder);
    }

    public class Device
    {
        public string DeviceID => Feeder.Id;
        public Properties Properties { get; } = new Properties(
            new Property(2, "Unique Device ID", Feeder.Id, true),
            new Property(7, "Name", Feeder.Name, true),
            new Property(3086, "Document Handling Capabilities", 1, true),
            new Property(3088, "Document Handling Select", 1, false, 1, 2, 3, 4, 5),
            new Property(3096, "Pages", 1, false));
        public Items Items { get; }

        internal Device(string folder)
        {
            if (!Directory.Exists(folder)) throw new COMException("The device is offline", unchecked((int)0x80210005));
            var pages = new Queue<string>(Directory.GetFiles(folder)
                .Where(f => Feeder.Extensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
                .OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal));
            Items = new Items(new Item(pages));
        }
    }

    public class Items
    {
        readonly Item[] items;
        internal Items(params Item[] items) { this.items = items; }
        public Item this[int index] => items[index - 1];
    }

    public class Item
    {
        readonly Queue<string> pages;
        public Properties Properties { get; } = new Properties(
            new Property(4098, "Item Name", "Feeder", true),
            new Property(4104, "Bits Per Pixel", 24, false, 1, 8, 24, 32),
            new Property(6147, "Horizontal Resolution", 300, false, 150, 300, 600),
            new Property(6151, "Horizontal Extent", 2550, true));
        internal Item(Queue<string> pages) { this.pages = pages; }

        /// <summary>The next sheet's file bytes, as they are on disk.</summary>
        public object Transfer(string formatId)
        {
            lock (pages)
            {
                if (pages.Count == 0) throw new COMException("Feeder is empty", unchecked((int)0x80210003));
                return new ImageFile(File.ReadAllBytes(pages.Dequeue()));
            }
        }
    }

    public class ImageFile
    {
        public Vector FileData { get; }
        internal ImageFile(byte[] data) { FileData = new Vector { BinaryData = data }; }
    }

    public class Vector : IEnumerable
    {
        readonly List<object> values;
        internal Vector(params object[] values) { this.values = values.ToList(); }
        public object BinaryData { get; set; }
        public IEnumerator GetEnumerator() => values.GetEnumerator();
    }

    public class Properties : IEnumerable
    {
        readonly List<Property> list;
        internal Properties(params Property[] list) { this.list = list.ToList(); }
        public Property this[object nameOrId] =>
            list.FirstOrDefault(p => nameOrId is int id ? p.PropertyID == id : p.Name == nameOrId as string || p.PropertyID.ToString() == nameOrId as string)
            ?? throw new COMException("Property not found: " + nameOrId, unchecked((int)0x80070057));
        public IEnumerator GetEnumerator() => list.GetEnumerator();
    }

    public class Property
    {
        object value;
        readonly object[] allowed;
        public int PropertyID { get; }
        public string Name { get; }
        public bool IsReadOnly { get; }
        public Vector SubTypeValues => new Vector(allowed);

        internal Property(int id, string name, object value, bool readOnly, params object[] allowed)
        {
            PropertyID = id; Name = name; this.value = value; IsReadOnly = readOnly; this.allowed = allowed;
        }

        public object Value
        {
            get => value;
            set
            {
                if (IsReadOnly) throw new COMException(Name + " is read-only", unchecked((int)0x80070005));
                if (allowed.Length > 0 && !allowed.Any(a => Same(a, value)))
                    throw new COMException(value + " is not a valid " + Name, unchecked((int)0x80070057));
                this.value = value;
            }
        }

        static bool Same(object allowed, object value)
        {
            try { return Equals(allowed, Convert.ChangeType(value, allowed.GetType())); }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException) { return false; }
        }
    }

    static class Feeder
    {
        internal const string Id = "{6BDD1FC6-810F-11D0-BEC7-08002BE2092F}\\0000";
        internal const string Name = "WIA Feeder Scanner";
        internal static readonly string[] Extensions = { ".jpg", ".jpeg", ".png", ".bmp", ".tif", ".tiff", ".gif" };
        internal static string Folder => Environment.GetEnvironmentVariable("WIA_FEEDER_DIR");
    }
}
