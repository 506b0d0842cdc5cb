namespace DorviLia.SMS.Library.Models;

/// <summary>
/// NotSet is not the first member, so default(EndpointType) is IX rather than NotSet.
/// </summary>
public enum EndpointType
{
    IX,
    C_series,
    NotSet,
    PLCM,
    Microsoft_Teams_Room,
    RoomOs,

    // The names 018 uses: Cisco codecs reached over HTTP, Webex-registered RoomOS devices,
    // Teams rooms and Poly systems.
    Cisco = C_series,
    Codec = C_series,
    WebexRoomDevice = RoomOs,
    WebexTeams = RoomOs,
    TEAMS = Microsoft_Teams_Room,
    Polycom = PLCM,
    PolycomClearPass = PLCM
}
