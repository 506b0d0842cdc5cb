using System.Diagnostics;

namespace DorviLia.Appliance.Core.Library.Models.Appliances;

/// <summary>
/// Represents a service running on an appliance.
/// </summary>
/// <remarks>
/// A Service tells a 'Name' and a 'Status'. <br />
/// It only contains the services as registered as something to keep an eye on and represent in the Cockpit User Interface.
/// These services are by default all the necessary services needed for DORVILIA to function, and can be configured through the service-worker setting 'ServicesToMonitor'.
/// </remarks>
[DebuggerDisplay("{Name} - {Status}")]
public class Service
{
    /// <summary>
    /// Appliance.Clone uses this as the sort key for services.
    /// </summary>
    public string Name { get; set; }
    public string Status { get; set; }

    /// <summary>
    /// Appliance.Clone copies services only through this method, so any new field must be copied
    /// here too.
    /// </summary>
    public Service Clone()
    {
        return new Service()
        {
            Name = this.Name,
            Status = this.Status,
        };
    }
}
