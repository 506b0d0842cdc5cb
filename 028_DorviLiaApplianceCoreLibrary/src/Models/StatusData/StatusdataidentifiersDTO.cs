/*
 * Attaches one identifier key and value to a status data record by statusdataid.
 */
namespace DorviLia.Appliance.Core.Library.Models.StatusData
{
    public class StatusdataidentifiersDTO
    {
        public int statusdataid { get; set; }
        public string identifierkey { get; set; }
        public string identifiervalue { get; set; }
    }
}
