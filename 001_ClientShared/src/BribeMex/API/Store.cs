/*
 * A store record with a name, a code and a string-to-string map of variables.
 */
using System.Collections.Generic;

namespace BribeMex.API
{
    public class Store : Resource
    {
        public string name;
        public string code;
        public Dictionary<string, string> vars;
    }
}
