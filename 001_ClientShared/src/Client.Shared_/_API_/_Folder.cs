using System.Collections.Generic;

namespace BribeMex.API
{
    public class Folder : Resource
    {
        public string name;
        public long parent;
        public List<Folder> path;
    }
}
