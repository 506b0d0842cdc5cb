using System;
using System.Diagnostics;
namespace DorviLia.Appliance.Core.Library.Models.Appliances;

/// <summary>
/// Represents a timely observation of specific loads on the Appliance.
/// </summary>
/// <remarks>
/// This class holds the machine name, the time of the snapshot, and the CPU and RAM usage
/// observed at that time.
/// </remarks>
[DebuggerDisplay("{Snapshot_time} - {Machine_name} - {CPU_usage_percentage} - {RAM_usage_percentage}")]
public class LoadinfoItem
{
    public string Machine_name { get; set; }
    public DateTimeOffset Snapshot_time { get; set; }
    public double CPU_usage_percentage { get; set; }
    public double RAM_usage_percentage { get; set; }

    /// <summary>
    /// Value comparison of all four fields. A null argument throws. DateTimeOffset equality
    /// compares the instant, so the same moment with different offsets counts as equal.
    /// </summary>
    public bool IsAClone(LoadinfoItem possibleClone)
    {
        // Check if both objects have the same values for each attribute
        if (this.Machine_name == possibleClone.Machine_name &&
            this.Snapshot_time == possibleClone.Snapshot_time &&
            this.CPU_usage_percentage == possibleClone.CPU_usage_percentage &&
            this.RAM_usage_percentage == possibleClone.RAM_usage_percentage)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Copies every field, so the result always satisfies IsAClone against its source. New fields
    /// must be added to both methods.
    /// </summary>
    public LoadinfoItem Clone()
    {
        return new LoadinfoItem()
        {
            Machine_name = this.Machine_name,
            CPU_usage_percentage = this.CPU_usage_percentage,
            RAM_usage_percentage = this.RAM_usage_percentage,
            Snapshot_time = this.Snapshot_time,
        };
    }
}
