/*
 * Request that wraps the single whitelist item to be saved.
 */
namespace DorviLia.Appliance.Core.Library.Connect.ConfigApi.CallingSipWhitelist.V4;

public class CallingSipWhitelistSaveRequestV4
{
    public CallingSipWhitelistItemV4 ItemToSave { get; set; }
}
