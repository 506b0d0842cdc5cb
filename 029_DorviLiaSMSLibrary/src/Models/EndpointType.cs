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
    RoomOs
}
