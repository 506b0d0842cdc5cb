/*
 * Values are implicit, so IX is 0 and the default, while NotSet is 2.
 */
namespace DorviLia.Appliance.Core.Library.Config
{
    public enum EndpointType
    {
        IX,
        C_Series_TC,
        NotSet,
        PLCM,
        C_Series_CE
    }
}
