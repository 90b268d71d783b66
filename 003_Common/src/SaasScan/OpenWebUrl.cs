using System;
using System.Linq;
using Tools.Common;

namespace Scan
{
    public static class OpenWebUrl
    {
        /// <summary>The web app address for args [orgId, token], both as escaped query values of baseUrl.</summary>
        public static string Build(object[] args, string baseUrl)
        {
            if (args == null || args.Length != 2 || args.Any(a => !(a is string || a is decimal || a is long || a is int)))
            {
                throw new Error("OpenWeb needs [orgId, token]");
            }
            var uri = new Uri(baseUrl);
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            {
                throw new Error("Not a web address: " + baseUrl);
            }
            return uri.GetLeftPart(UriPartial.Path).TrimEnd('/') + "/?org=" + Uri.EscapeDataString(args[0].ToString()) + "&token=" + Uri.EscapeDataString(args[1].ToString());
        }
    }
}
