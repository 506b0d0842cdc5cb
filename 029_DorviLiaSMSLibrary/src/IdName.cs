/*
 * Pairs a string Id with a string Name and has no behavior.
 */
namespace DorviLia.SMS.Library
{
    public class IdName
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }
}
