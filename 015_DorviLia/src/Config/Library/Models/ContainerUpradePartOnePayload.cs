/*
 * Version info payload for part one; unlike part two, it derives from PayloadBase.
 */
using DorviLia.DalroTra.Models;

namespace DorviLia.Config.Library.Models;

public class ContainerUpradePartOnePayload : PayloadBase
{
    public VersionInfo VersionInfo { get; set; }
}
