/*
 * A folder record with its name, the parent folder's id and a list of folders on its path.
 */
using System.Collections.Generic;

namespace BribeMex.API
{
    public class Folder : Resource
    {
        public string name;
        public long parent;
        public System.Collections.Generic.List<Folder> path;
    }
}
