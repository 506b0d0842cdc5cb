/*
 * Contract exposing the address that replies to a request are sent to.
 */
namespace DorviLia.Appliance.Core.Library.RabbitMQ.Models;

public interface IRabbitmqRequestReplyIdentifier
{
    string ReplyToAddress { get; }
}
