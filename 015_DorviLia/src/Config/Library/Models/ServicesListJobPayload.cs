/*
 * Both flags default to true, so a flag left out of the request stays true.
 */
namespace DorviLia.Config.Library.Models
{
    public class ServicesListJobPayload
    {
        public bool IncludeLobbyAutoAdmit { get; set; } = true;

        public bool IncludeControl { get; set; } = true;
    }
}
