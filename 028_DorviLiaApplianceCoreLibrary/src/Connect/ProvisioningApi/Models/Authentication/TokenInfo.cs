/*
 * Token string with the time it was created.
 */
namespace DorviLia.Appliance.Core.Library.Connect.ProvisioningApi.Models.Authentication;

public class TokenInfo
{
    public string? Token { get; set; }
    public DateTime TokenCreatedat { get; set; }
}
