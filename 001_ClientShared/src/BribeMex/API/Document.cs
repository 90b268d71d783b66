/*
 * A document resource with its field values, and helpers that act on it through the client it was
 * given. UpdateValues merges incoming values into the existing list by field name. AddPage and
 * Replace upload content against this document's id, and GetPages fetches its page layout. Each
 * client-calling method needs SetClient to have run first.
 */
using System;
using System.Linq;

namespace BribeMex.API
{
    public class Document : Resource
    {
        public string name;
        public long type;
        public long store;
        public long folder;
        public bool restore;
        public string ft;
        public string note;
        public bool auto_fill;
        public DateTime created;
        public DateTime modified;
        public DateTime deleted;
        public System.Collections.Generic.List<Value> values;

        /// <summary>
        /// Later values win. The current list is keyed by field, then each incoming value
        /// overwrites or adds to it. For example, existing {a=1, b=2} with incoming {b=3, c=4}
        /// gives {a=1, b=3, c=4}. The current list must not repeat a field name, since ToDictionary
        /// throws on duplicate keys.
        /// </summary>
        public void UpdateValues(System.Collections.Generic.List<Value> vals)
        {
            System.Collections.Generic.Dictionary<string, string> dict;

            if (this.values != null)
            {
                dict = this.values.ToDictionary(v => v.field, v => v.value);
            }
            else
            {
                dict = new System.Collections.Generic.Dictionary<string, string>();
            }

            foreach (var val in vals)
            {
                dict[val.field] = val.value;
            }

            this.values = dict.Select(kv => new API.Value() { field = kv.Key, value = kv.Value }).ToList();
        }

        public void AddPage(string filename, string contentType, byte[] content, int pages = 0)
        {
            // A null or empty filename falls back to the document's name.
            this.Client.UploadFile(String.IsNullOrEmpty(filename) ? this.name : filename, contentType, content, this.id, null, pages);
        }

        public void Replace(string filename, string contentType, byte[] content, int pages = 0)
        {
            // Differs from AddPage only by passing true as the last argument to UploadFile.
            this.Client.UploadFile(String.IsNullOrEmpty(filename) ? this.name : filename, contentType, content, this.id, null, pages, true);
        }

        public Pages GetPages()
        {
            return this.Client.Request<Pages>("GET", "documents/" + this.id.ToString() + "/pages");
        }
    }

    public class Value
    {
        public string field;
        public string value;
    }
}
