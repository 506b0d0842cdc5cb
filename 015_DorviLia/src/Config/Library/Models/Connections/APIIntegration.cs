/*
 * The members carry no explicit values, so each one's number is its position: OPERATOR is 0, CDR
 * is 1, and so on. Inserting or reordering members shifts every later number, which changes any
 * value stored or sent as a number rather than by name.
 */
namespace DorviLia.Appliance.Core.Library.Config
{
    /// <summary>
    /// What a connection is used for; a connection lists one or more.
    /// </summary>
    public enum APIIntegration
    {
        OPERATOR,
        CDR,
        CALENDAR,
        Calendaring,
        ROOMBOOKING,
        Booking,
        BotCalling,
        CdrCollection,
        CiscoTMS,
        ClientGateway,
        CONNECT_API,
        Control,
        CreateRoomWithCallManagerJoinAvailableRooms,
        GATEWAY,
        GATEWAY_CLOUD_MANAGEMENT,
        Graph,
        GraphAPI,
        GraphServiceClient,
        MicrosoftGraph,
        Join,
        JoinByIdCalendarConnection,
        ONEBUTTON,
        Recording,
        SCC_MANAGEMENT,
        SynergyCloudIntegration,
        VMR_PROVISIONING,
        VmrProvisioning,
        WEBEX,
        WebexAPI
    }
}
