/*
 * Requests software updates for a version, platform and product type. It carries a nested license
 * view model and a domains string, plus the proxy block from PayloadBase.
 */
using DorviLia.Config.Library.Models.ViewModels;
using DorviLia.DalroTra.Client.Enums;
using DorviLia.DalroTra.Enums;

namespace DorviLia.Config.Library.Models
{
    public class SoftwareUpdatesPayload : PayloadBase
    {
        public string versionNumber { get; set; }
        public Platforms platform { get; set; }
        public ProductTypeIDs productTypeID { get; set; }
        public SynergyLicenseViewModel license { get; set; }
        public string Domains { get; set; }
    }
}
