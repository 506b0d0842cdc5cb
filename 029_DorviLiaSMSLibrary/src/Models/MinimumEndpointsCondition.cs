/*
 * Treats a pool condition as met when enough of a meeting's participants are configured endpoints
 * that belong to the given pool.
 */
using System;
using System.Linq;
using static DorviLia.Appliance.Core.Library.ExtensionMethods.StringExtensions;

namespace DorviLia.SMS.Library.Models
{
    public class MinimumEndpointsCondition : IVMRPoolCondition
    {
        public int MinimumEndpoints { get; }

        public MinimumEndpointsCondition(int minimumEndpoints)
        {
            MinimumEndpoints = minimumEndpoints;
        }

        public bool Satisfied(ApplicationSettings appSettings, VMRPool vmrPool, ScheduledMeeting meeting)
        {
            // Aliases are matched to participant emails ignoring case, and a minimum of 0 always
            // passes.
            return appSettings.endpoints.Where(x => meeting.participants.Any(y => y.EmailAddress.EqualsIgnoreCase(x.Alias)) && x.vmrPoolId == vmrPool.Id).Count() >= MinimumEndpoints;
        }

        
    }
}
