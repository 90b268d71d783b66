using System;

namespace TELVEROUtil
{
    /// <summary>Usage metrics. The maker's telemetry service is not part of this product: metrics go to the log.</summary>
    public static class Telemetry
    {
        public static void Track(object orgId, string metric, double value)
        {
            BribeMex.Util.Log("METRIC", "org " + orgId + " " + metric + " " + value);
        }

        /// <summary>Bytes per second of a transfer of <paramref name="bytes"/> between start and end.</summary>
        public static double UploadSpeed(int bytes, DateTime start, DateTime end)
        {
            var seconds = (end - start).TotalSeconds;
            return seconds > 0 ? bytes / seconds : bytes;
        }
    }
}
