/*
 * A role with name, code, dashboard bytes and permission rules. Each Permission lists actions, a
 * deny flag and criteria matching on type, field, value and tag.
 */
namespace BribeMex.API
{
    public class Role : Resource
    {
        /// <summary>
        /// Fixed role ids, typed as long like the entries of User.role and Auth.roles.
        /// </summary>
        public const long LocalAdmin = 1;
        public const long DocAdmin = 2;
        public const long DocReader = 3;
        public const long DocEditor = 4;

        public string name;
        public string code;
        public byte[] dashboard;
        public System.Collections.Generic.List<Permission> permission;
    }

    public class Permission
    {
        public System.Collections.Generic.List<string> action;
        public bool deny;
        public System.Collections.Generic.List<Criteria> criteria;
    }

    public class Criteria
    {
        public string type;
        public string field;
        public string value;
        public string tag;
    }
}
