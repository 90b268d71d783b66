using System;
using System.Collections.Generic;
using WIA;

namespace Tools.Common
{
    public static partial class Scanning
    {
        /// <summary>WIA scanners, then the 32-bit TWAIN sources (ScanTwain.exe) and the 64-bit ones.</summary>
        public static List<Scanner> GetScanners()
        {
            var scanners = new List<Scanner>();
            try
            {
                foreach (DeviceInfo info in new DeviceManager().DeviceInfos)
                {
                    scanners.Add(new Scanner { Id = info.DeviceID, Name = info.Properties["Name"].Value.ToString() });
                }
            }
            catch (Exception e)
            {
                Util.Log("WARN", e);
            }
            var twain = RequestTwain<List<Scanner>>("Scanners", new object[0]);
            if (twain != null)
            {
                scanners.AddRange(twain);
            }
            scanners.AddRange(NTwain64.Scan.GetScanners());
            return scanners;
        }

        static Device GetDeviceById(string id)
        {
            foreach (DeviceInfo info in new DeviceManager().DeviceInfos)
            {
                if (info.DeviceID == id)
                {
                    return info.Connect();
                }
            }
            return null;
        }

        /// <summary>Sets a device property; false when the device refuses the value (warned once per device and property).</summary>
        static bool SetProperty(Device device, Property property, int value)
        {
            try
            {
                property.Value = value;
                return true;
            }
            catch (Exception e)
            {
                lock (WarnOnceSetProp)
                {
                    var key = device.DeviceID + "/" + property.PropertyID;
                    if (!WarnOnceSetProp.ContainsKey(key))
                    {
                        WarnOnceSetProp[key] = true;
                        Util.Log("WARN", "SetProperty " + property.Name + "=" + value + ": " + e.Message);
                    }
                }
                return false;
            }
        }
    }
}
