/*
 * Plain data holder for a calendar room: its name, its address and whether it is a group.
 */
using Newtonsoft.Json;

namespace DorviLia.Core.Integrations
{
    public class CalendarRoom
    {
        public string Name { get; set; }
        public string Address { get; set; }
        public bool IsGroup { get; set; }
    }
}
