/*
 * Scanner entry: id and display name, plus a TWAIN driver string.
 */
namespace Tools.Common
{
    public class Scanner
    {
        public string Id;
        public string Name;
        public string TwainDriver;
    }
}
