using System;
using BribeMex;
using Tools.Common;

namespace Agent {
    /// <summary>
    /// A method name with its string arguments.
    /// </summary>
    public class TSTP {
        public String Method;
        public String[] Args;
    }
}
