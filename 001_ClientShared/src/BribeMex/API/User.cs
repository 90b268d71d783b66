/*
 * A user account: name, email, password and role ids, reseller and org, two-step settings with a
 * totp string, allowed IP, a proxy flag and explicit permissions.
 */
using System.Collections.Generic;

namespace BribeMex.API
{
    public class User : Resource
    {

        public string name;
        public string email;
        public string password;
        public System.Collections.Generic.List<long> role;
        public bool active;
        public long reseller;
        public string totp;
        public string allowedip;
        public bool twostep_active;
        public bool proxy;
        public System.Collections.Generic.List<API.Permission> permissions;
        public API.Org org;
    }
}
