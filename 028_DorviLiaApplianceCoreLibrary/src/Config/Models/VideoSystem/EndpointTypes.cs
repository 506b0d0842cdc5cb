namespace DorviLia.Appliance.Core.Library.Config.Models.VideoSystem
{
    /// <summary>
    /// The first five members match EndpointType in name and number, so casting between the two
    /// enums keeps them. The last two exist only here.
    /// </summary>
    public enum EndpointTypes
    {
        IX,
        C_Series_TC,
        NotSet,
        PLCM,
        C_Series_CE,
        Microsoft_Teams_Room,
        RoomOs
    }
}
