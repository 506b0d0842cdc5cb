/*
 * Holds a fixed catalogue of 17 service entries and exposes it either as a list of unit names or
 * as JSON. The static constructor fills the list once, before any member is first used, and
 * nothing here changes it afterwards. The overload that takes an exclusion list drops every entry
 * whose group is listed; the service list job uses it to leave out control and lobby auto admit
 * services. Entries keep their declaration order in every output. DefaultServiceSortOrder is
 * carried only as data and is never used for sorting.
 */
namespace DorviLia.JobSystem;
using Newtonsoft.Json;

public static class SynergyContainerServiceList
{
    /// <summary>
    /// Several entries share a CommonName: seven are Operations and two are Insight. Two entries
    /// also share sort order 10, so ActualName is the only field that tells entries apart.
    /// </summary>
    static SynergyContainerServiceList()
    {

        SynergyServices = 
        [
            new SynergeService
            {
                ActualName =  "veldelor_meetingserver.service",
                CommonName = "Join Meeting service",
                DefaultServiceSortOrder = 1,
                ServiceGroup = ServiceGroups.JOIN
            },
            new SynergeService
            {
                ActualName =  "veldelor_conferencecontrol.service",
                CommonName = "Control",
                DefaultServiceSortOrder = 10,
                ServiceGroup = ServiceGroups.CONTROL
            },
            new SynergeService
            {
                ActualName = "veldelor_configtool.service",
                CommonName = "Configuration",
                DefaultServiceSortOrder = 20,
                ServiceGroup = ServiceGroups.CONFIG
            },
            new SynergeService
            {
                ActualName =  "veldelor_lobbyautoadmit.service",
                CommonName = "Lobby Auto Admit service",
                DefaultServiceSortOrder = 10,
                ServiceGroup = ServiceGroups.LOBBYAUTOADMIT
            },
            new SynergeService
            {
                ActualName = "veldelor_bifrost.service",
                CommonName = "Insight",
                DefaultServiceSortOrder = 33,
                ServiceGroup = ServiceGroups.INSIGHT
            },
            new SynergeService
            {
                ActualName =  "grafana-server.service",
                CommonName = "Insight",
                DefaultServiceSortOrder = 44,
                ServiceGroup = ServiceGroups.INSIGHT
            },
            new SynergeService
            {
                ActualName = "veldelor_donmordgudjobhandler.service",
                CommonName = "Operations",
                DefaultServiceSortOrder = 100,
                ServiceGroup = ServiceGroups.APPLIANCE
            },
            new SynergeService
            {
                ActualName = "veldelor_donmordgudnano.service",
                CommonName = "Operations",
                DefaultServiceSortOrder = 101,
                ServiceGroup = ServiceGroups.APPLIANCE
            },
            new SynergeService
            {
                ActualName =  "veldelor_endpointlogistics.service",
                CommonName = "Operations",
                DefaultServiceSortOrder = 112,
                ServiceGroup = ServiceGroups.APPLIANCE
            },
            new SynergeService
            {
                ActualName =  "veldelor_nginx.service",
                CommonName = "Operations",
                DefaultServiceSortOrder = 118,
                ServiceGroup = ServiceGroups.APPLIANCE
            },
            new SynergeService
            {
                ActualName =  "veldelor_lorravo.service",
                CommonName = "Operations",
                DefaultServiceSortOrder = 121,
                ServiceGroup = ServiceGroups.APPLIANCE
            },
            new SynergeService
            {
                ActualName = "veldelor_lorravoadapter.service",
                CommonName = "Operations",
                DefaultServiceSortOrder = 122,
                ServiceGroup = ServiceGroups.APPLIANCE
            },
            new SynergeService
            {
                ActualName = "veldelor_rootwebsite.service",
                CommonName = "Operations",
                DefaultServiceSortOrder = 123,
                ServiceGroup = ServiceGroups.APPLIANCE
            },
            new SynergeService
            {
                ActualName = "veldelor_keycloak.service",
                CommonName = "Keycloak",
                DefaultServiceSortOrder = 125,
                ServiceGroup = ServiceGroups.APPLIANCE
            },
            new SynergeService
            {
                ActualName =  "veldelor_meetingreports.service",
                CommonName = "Meeting Reports",
                DefaultServiceSortOrder = 135,
                ServiceGroup = ServiceGroups.INSIGHT
            },
            new SynergeService
            {
                ActualName =  "veldelor_joinbyid.service",
                CommonName = "Join by ID service",
                DefaultServiceSortOrder = 155,
                ServiceGroup = ServiceGroups.JOIN
            },
            new SynergeService
            {
                ActualName =   "veldelor_joinwebserver.service",
                CommonName = "Join Webserver service",
                DefaultServiceSortOrder = 165,
                ServiceGroup = ServiceGroups.JOIN
            }
        ];
    }
    /// <summary>
    /// This list is shared by all callers, and the members below only read it and never replace or
    /// modify it.
    /// </summary>
    private static List<SynergeService> SynergyServices;

    /// <summary>
    /// Builds a new list on each access, so a caller can change the returned list without affecting
    /// the catalogue.
    /// </summary>
    public static List<string> SynergyServiceNames => SynergyServices.Select(s=>s.ActualName).ToList();

    /// <summary>
    /// Serializes all 17 entries in declaration order.
    /// </summary>
    public static string SynergyServiceListAsJson()
    {        
       return JsonConvert.SerializeObject(SynergyServices);
    }
    
    /// <summary>
    /// ExcludeServices must not be null, because Contains is called on it for each entry. An empty
    /// list gives the same result as the overload without arguments. For example, excluding CONTROL
    /// and LOBBYAUTOADMIT removes the two entries with sort order 10 and leaves 15.
    /// </summary>
    public static string SynergyServiceListAsJson(List<ServiceGroups> ExcludeServices)
    {        
       return JsonConvert.SerializeObject(SynergyServices.Where(s => !ExcludeServices.Contains(s.ServiceGroup)).ToList());
    }
}
