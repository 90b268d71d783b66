/*
 * A reseller record that adds only a name and a contact string to the inherited id.
 */
namespace BribeMex.API
{
    public class Reseller : Resource
    {
        public string name;
        public string contact;
    }
}
