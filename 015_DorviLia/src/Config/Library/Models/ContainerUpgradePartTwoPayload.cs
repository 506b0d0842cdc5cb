/*
 * Job payload that carries version info into the part-two container upgrade job.
 */
using DorviLia.DalroTra.Models;

namespace DorviLia.Config.Library.Models;

public class ContainerUpgradePartTwoPayload
{
    public VersionInfo VersionInfo { get; set; }
}
