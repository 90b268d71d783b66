/*
 * Data shape of an uploaded file: name, content type and bytes, owning document id, page count,
 * active and replace flags, and scanner, path, url and token strings.
 */
namespace BribeMex.API
{
    public class File : Resource
    {
        public string name;
        public string content_type;
        public byte[] content;
        public bool active;
        public bool replace;
        public long document;
        public int pages;
        public string scanner;
        public string path;
        public string url;
        public string token;
    }
}
