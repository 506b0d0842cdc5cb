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
        RoomOs,

        // Kinds that the CSV import (006) gives endpoints it cannot place among the above.
        SDK,
        Avaya,
        NEC,
        Pexip,

        // Other spellings that the job handlers (006) and 015 use for the members above.
        CiscoCE = C_Series_CE,
        CiscoTC = C_Series_TC,
        CiscoIX = IX,
        Cisco = C_Series_CE,
        Poly = PLCM,
        Unknown = NotSet,
        WebexTeams = RoomOs,
        RpioWebex = RoomOs
    }
}
