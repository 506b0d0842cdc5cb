/*
 * Connectivity choices valued 0, 1 and 4; the values 2 and 3 carry no name.
 */
namespace DorviLia.Appliance.Core.Library.Config.Models.VideoSystem
{
    public enum VideoSystemConnectivityType
    {
        None = 0,
        ClickToJoin = 1,
        DialOut = 4
    }
}
