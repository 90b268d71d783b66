/*
 * Response shapes for authentication: a bare token, a user session with role ids and an expiry in
 * hours, and a reseller token tied to an org id.
 */
namespace BribeMex.API
{
    public class Login : Resource
    {
        public string token;
    }

    public class Auth : Resource
    {
        public long user;
        public int expire_hour;
        public long[] roles;
        public string token;
    }

    public class AuthReseller : Resource
    {
        public string token;
        public long org;
    }
}
