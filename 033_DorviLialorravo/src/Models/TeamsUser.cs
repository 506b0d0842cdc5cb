/*
 * Pairs a Teams user ID with an email address; both may be null.
 */
namespace DorviLia.lorravo.Models
{
    public class TeamsUser
    {
        public string? Id { get; set; }
        public string? EmailAddress{ get; set; }
     
    }
}
