/*
 * Scan settings for SetOption, which skips fields left null or empty.
 */
namespace NTwainCommon
{
    public class NTwainOption
    {
        public float? Threshold;
        public int? MaxWidth;
        public int? DPI;
        public string Size;
        public string PixelType;
        public string BitDepthReduction;
    }
}
