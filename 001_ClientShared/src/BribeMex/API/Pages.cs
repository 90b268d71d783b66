/*
 * Describes a document's page layout as returned by Document.GetPages. It holds an ordered list of
 * pages, each pointing at a file id and a source, with start and total counts, rotation and a
 * deleted flag. Alongside are source lists and a map from file id to File.
 */
using System;

namespace BribeMex.API
{
    public class Pages : Resource
    {
        public System.Collections.Generic.List<Page> pages;
        public System.Collections.Generic.List<Source> add_sources;
        public DateTime modified;
        public System.Collections.Generic.List<Source> source;
        public System.Collections.Generic.Dictionary<long, File> files;
    }
    public class Page
    {
        public long file;
        public int source;
        public int start;
        public int total;
        public long annotation;
        public int page;
        public int rotate;
        public bool deleted;
    }

    public class Source
    {
        public int id;
        public string type;
        public int pages;
        public object source;
        public string token;
    }
}
