/*
 * Data shapes for a document type: its name and codes, the fields that documents of that type
 * carry, barcode settings, and the owning reseller id, plus each field's label, kind, allowed
 * options and its indexed, facet and visible flags.
 */
namespace BribeMex.API
{
    public class DocType : Resource
    {
        public string name;
        public string code;
        public string folder_code;
        public System.Collections.Generic.List<Field> fields;
        public System.Collections.Generic.List<Barcode> barcodes;
        public long reseller;
    }

    public class Field
    {
        public string id;
        public string label;
        public string type;
        public System.Collections.Generic.List<string> options;
        public bool indexed;
        public bool facet;
        public bool visible;
    }

    public class Barcode
    {
        public string type;
        public string format;
    }
}
