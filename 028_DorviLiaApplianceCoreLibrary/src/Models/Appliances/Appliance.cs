using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using DorviLia.Appliance.Core.Library.Models.Appliances.Appliancetype;
using DorviLia.Appliance.Core.Library.Models.Appliances.Donmordgudstates;

namespace DorviLia.Appliance.Core.Library.Models.Appliances;

[DebuggerDisplay("{MacAddress} - {IpAddress} - {DorviliaVersion}")]
public class Appliance
{
    /// <summary>
    /// Loadinfo and Services are copied item by item. Roles and DatabaseContext are the same
    /// instances as in the original, so changes to them show in both objects.
    /// </summary>
    public Appliance Clone()
    {
        Appliance appliance = new Appliance()
        {
            CREATED = this.CREATED,
            UPDATED = this.UPDATED,
            MachineName = this.MachineName,
            MacAddress = this.MacAddress,
            IpAddress = this.IpAddress,
            DorviliaVersion = this.DorviliaVersion,
            Appliancetype = this.Appliancetype,
            Roles = this.Roles,
            Loadinfo = new List<LoadinfoItem>(),
            Services = new List<Service>(),
            OsVersion = this.OsVersion,
            TotalCores = this.TotalCores,
            TotalProcessors = this.TotalProcessors,
            TotalRamGb = this.TotalRamGb,
            DatabaseContext = this.DatabaseContext,
            DmgState = this.DmgState,
            DebugMode = this.DebugMode,
        };
        // A null list in the source becomes an empty list in the clone, not null.
        if (this.Loadinfo != null)
        {
            appliance.Loadinfo = this.Loadinfo.Select(l => l.Clone()).ToList();          
        }
        if (this.Services != null)
        {
            // The clone's Services are sorted by Name and may be in a different order from the
            // original.
            appliance.Services = this.Services.OrderBy(s => s.Name).Select(s => s.Clone()).ToList();
        }
        return appliance;
    }

    #region Database-columns
    /// <summary>
    /// Timestamp for when object was created
    /// </summary>
    public DateTimeOffset CREATED { get; set; }

    /// <summary>
    /// Timestamp for when object was last updated - should be set first thing in any HandleReceived and Store methods.
    /// </summary>
    public DateTimeOffset UPDATED { get; set; }

    /// <summary>
    /// The name of the appliance.
    ///
    /// This may be very long text, including dots if added to an AD domain.
    ///
    /// Databasetypes:
    ///   - text
    /// </summary>
    public string MachineName { get; set; }
    
    /// <summary>
    /// The MAC-address in full form, that is with all of the 12 HEX-characters.
    ///
    /// A 'Random MAC-address' is used on WSL-network-interfaces on Winodws, to avoid MAC-address conflicts, 
    /// thus the address should be set manually beforehand on the WSL-network interface to avoid that.
    ///
    /// Databasetypes:
    ///   - text
    /// </summary>
    /// <example>
    /// 02:23:B8:01:67:01
    /// or
    /// 484d7e64983f
    /// </example>
    public string MacAddress { get; set; }
    
    /// <summary>
    /// The IP-address of the Network interface used to communicate with the database.
    /// This address is typically the one set in the config.
    ///
    /// The special one when using WSL-network-interface must be set manually - typically before installing DORVILIA.
    /// This address can be found in 'vEthernet(WSL)'-network interface on Windows with command-line: ipconfig.
    /// 
    /// Databasetypes:
    ///   - text
    /// </summary>
    /// <example>
    /// 10.196.251.57
    /// </example>
    public string IpAddress { get; set; }
    
    /// <summary>
    /// The current version of DORVILIA that is installed on the appliance.
    ///
    /// Databasetypes:
    ///   - text
    /// </summary>
    /// <example>
    /// 8.2.0.0
    /// </example>
    public string DorviliaVersion { get; set; }

    /// <summary>
    /// The Appliance type
    /// </summary>
    public ApplianceTypeEnum Appliancetype { get; set; }

    /// <summary>
    /// The Operation system version, as given by WMI on Windows, in ReadableShortHand-form.
    /// </summary>
    public string OsVersion { get; set; }

    /// <summary>
    /// The ram in GB.
    /// </summary>
    public double? TotalRamGb { get; set; }

    /// <summary>
    /// Amount of processors (NumberOfProcessors) 
    /// </summary>
    public int? TotalProcessors { get; set; }

    /// <summary>
    /// Amount of cores (NumberOfCores). A processor may have many cores.
    /// </summary>
    public int? TotalCores { get; set; }
    
    public DonmordgudStateEnum DmgState { get; set; }
    
    /// <summary>
    /// Indicates whether the application is currently running in Debug mode.
    /// </summary>
    public bool DebugMode { get; set; }

    /// <summary>
    /// Keeps the keepMax newest items by Snapshot_time. Items tied with the cutoff time are all
    /// kept, so the list can end up longer than keepMax.
    /// </summary>
    public void Loadinfo_PURGE(int keepMax = 5)
    {
        try
        {
            // A null Loadinfo compares as false here, so nothing happens.
            if (Loadinfo?.Count > keepMax)
            {
                // Take a 'Snapshot' (timestamp), that represents the timestamp of the item where we want to limit max [keepMax] items in the list.
                // This is only used as marking when to cutoff
                LoadinfoItem oldest2keep = Loadinfo.OrderByDescending(l => l.Snapshot_time).Take(keepMax).LastOrDefault();
                                   
                // Purge items from the list that has older timestamps than the interval that we want to keep
                Loadinfo.RemoveAll(l => l.Snapshot_time < oldest2keep.Snapshot_time);
            }
        }
        catch (Exception e)
        {
            // The purge is best effort: failures are written to the console and the list is left
            // as it was.
            Console.WriteLine($"Crashes with '{e.Message}', when trying to do a non-critical purge on the Loadinfos-list (limiting to {keepMax} items).");
        }
    }

    /// <summary>
    /// These start non-null, but the setters accept null. Clone and Loadinfo_PURGE both handle a
    /// null list.
    /// </summary>
    public List<Applianceroles.ApplianceroleEnum> Roles { get; set; } = new List<Applianceroles.ApplianceroleEnum>();
    public List<Service> Services { get; set; } = new List<Service>();
    public List<LoadinfoItem> Loadinfo { get; set; } = new List<LoadinfoItem>();

    public BootstrapContextinfoClass DatabaseContext { get; set; } = new BootstrapContextinfoClass();
    #endregion

    public class BootstrapContextinfoClass
    {
        /// <summary>
        /// When 'true', and TCPConnect succeeds, it means that we're connected to a database that has been set-up on our own appliance,
        /// thus it should be a Bootstrap database and not a database that points to another appliance.
        /// This means Cockpit can give better advice in situations when we're pointing to our own database (through bootstrapping/installer overridespy-files)
        /// yet can't connect.
        ///
        /// Databasetypes:
        ///   - boolean
        /// </summary>
        public bool IsRunningHere { get; set; }

        /// <summary>
        /// The full database string that the database api connected to successfully.
        ///
        /// Includes database username and password, port, databasename and IP-address.
        ///
        /// Note: This value is not saved to the database, but is saved purely for logging purposes if the database goes down and we then this appliance is back online.
        /// </summary>
        public string FullAddress { get; set; }
    }
}
