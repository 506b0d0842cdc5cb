/*
 * Reply to a gateway request, linked to it by OriginalMessageId, carrying the request's state and
 * SIP connection details. RequestState defaults to ACCEPTED, the enum's zero value.
 */
namespace DorviLia.Appliance.Core.Library.RabbitMQ.Models;

public class GetGatewayResponse
{
    public string OriginalMessageId { get; set; }

    public enum RequestStateEnum
    {
        ACCEPTED = 0,
        FAILED = 1,
        COMPLETED = 2
    }

    public RequestStateEnum RequestState { get; set; }
    public string SipHostIp { get; set; }
    public string SipHostName { get; set; }
    public int SipPort { get; set; }
    public string SipContactHost { get; set; }
    public DateTime ResponseCreatedAt { get; set; }
}
