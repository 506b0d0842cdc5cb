/*
 * Declares reading a Cisco endpoint. GetConfiguration fetches its configuration as XML with a
 * nullable result, and the check methods inspect such a document for critical values and free HTTP
 * feedback slots.
 */
using System.Xml.Linq;
using DorviLia.Config.Library.Models;

namespace DorviLia.Config.Library.Endpoints
{
    public interface ICiscoEndpointReader
    {
        List<string> CheckCriticalValues(XDocument configuration, List<CiscoCriticalValues> criticalValues);
        bool CheckHttpFeedbackSlotsAvailable(XDocument configuration);
        Task<XDocument?> GetConfiguration(string endpointAddress, string endpointUsername, string endpointPassword, System.Net.WebProxy proxy);
        Task<CiscoSystemInformation> GetSystemInformation(string endpointAddress, string endpointUsername, string endpointPassword, System.Net.WebProxy proxy);
    }
}
