/*
 * Holds a plain name and address pair for an email party.
 */
namespace DorviLia.SMS.Library.Models
{
    public class SkyEmailAddress
    {
        public string Name;
        public string Address;
    }
}
