/*
 * Plain holder for a user account, with lowercase property names and the password kept as a
 * string.
 */
namespace DorviLia.Config.Library.Models
{
    public class UserAccount
    {
        public string uniqueId { get; set; }
        public string name { get; set; }
        public string email { get; set; }
        public string password { get; set; }
        public string role { get; set; }
    }
}
