/*
 * One Basic-auth user entry; Role becomes the role claim on success.
 */
namespace DorviLia.JOIN.Webserver.Auth
{
    public class EWSEmulatorUser
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string Role { get; set; }
    }
}
