/*
 * An organisation record holding its name, domains, allowed IP string, active flag, reseller id,
 * storage figure and bucket settings. Nested settings carry flags for scanning, phone and
 * annotation, plus an integer for emptying the trash.
 */
using System.Collections.Generic;

namespace BribeMex.API
{
    public class Org : Resource
    {
        public string name;
        public System.Collections.Generic.List<string> domain;
        public string allowedip;
        public bool active;
        public long reseller;
        public int storage;
        public string bucket;
        public string bucket_key;
        public OrgSettings settings;
    }

    public class OrgSettings
    {
        public bool scan;
        public bool phone;
        public bool annotate;
        public int empty_trash;
    }
}
