/*
 * Response returning the whitelist item as it stands after saving.
 */
namespace DorviLia.Appliance.Core.Library.Connect.ConfigApi.CallingSipWhitelist.V4;

public class CallingSipWhitelistSaveResponseV4
{
    public CallingSipWhitelistItemV4 ItemAfterSave { get; set; }
}
