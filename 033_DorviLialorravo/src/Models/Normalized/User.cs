/*
 * One call participant in a normalized call record, with a flag marking the organizer.
 */
namespace DorviLia.lorravo.Models.Normalized
{
    public class User
    {
        public bool Organizer { get; set; }
        public string ID { get; set; }
        public string DisplayName { get; set; }
    }
}
