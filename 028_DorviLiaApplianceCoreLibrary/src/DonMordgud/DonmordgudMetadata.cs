/*
 * Plain data describing one appliance: its roles, state, debug flag, performance samples, host
 * details and cloud details. The types hold data and have no behavior of their own.
 */
using DorviLia.Appliance.Core.Library.Models.Appliances;
using DorviLia.Appliance.Core.Library.Models.Appliances.Applianceroles;
using DorviLia.Appliance.Core.Library.Models.Appliances.Donmordgudstates;
using DorviLia.Appliance.Core.Library.SystemDiagnostics;
using System.Collections.Generic;
using System.Diagnostics;

namespace DorviLia.Appliance.Core.Library.DonMordgud;

/// <summary>
/// The debugger shows the machine name and the appliance type name, and tolerates a null
/// Applianceinfo.
/// </summary>
[DebuggerDisplay("{Applianceinfo?.MachineName} ({Applianceinfo?.AppliancetypeName})")]
public class DonmordgudMetadata
{
    public class DmgCloudinfo
    {
        public string? Platform { get; set; }

        public string? MachineId { get; set; }

        public int? MaximumCallCapacity { get; set; }
    }

    public class DmgApplianceinfo
    {
        public string? MachineName { get; set; }

        public string? MacAddress { get; set; }

        public string? IpAddress { get; set; }

        public string? IpAddressPublic { get; set; }

        public string? DorviliaVersion { get; set; }

        /// <summary>
        /// A plain int. AppliancetypeName holds its text separately, and nothing here keeps the two
        /// in step.
        /// </summary>
        public int Appliancetype { get; set; }

        public int? TotalProcessors { get; set; }

        public int? TotalCores { get; set; }

        public string? AppliancetypeName { get; set; }

        public List<Service> Services { get; set; } = new List<Service>();
    }

    /// <summary>
    /// Roles may be null, unlike PerformanceData and Services, which start as empty lists.
    /// </summary>
    public List<ApplianceroleEnum>? ApplianceRoles;

    public DonmordgudStateEnum DmgState { get; set; }

    public bool DebugMode { get; set; }

    public List<PerformanceStatClass> PerformanceData = new List<PerformanceStatClass>();

    public DmgApplianceinfo? Applianceinfo { get; set; }

    public DmgCloudinfo? Cloudinfo { get; set; }
}
