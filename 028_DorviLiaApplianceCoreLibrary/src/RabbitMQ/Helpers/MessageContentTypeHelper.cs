/*
 * Defines the strings placed in Message.ContentType to tell receivers which payload a message
 * carries. Through nameof, most values equal their constant's name, while the two gateway values
 * are written out and drop the ContentType suffix.
 */
namespace DorviLia.Appliance.Core.Library.RabbitMQ.Helpers;

public class MessageContentTypeHelper
{
    public const string CallHeartbeat = nameof(CallHeartbeat);
    public const string CallMeetingDetails = nameof(CallMeetingDetails);
    public const string CallTelemetry = nameof(CallTelemetry);
    public const string CallTelemetryBatch = nameof(CallTelemetryBatch);
    public const string CaptchaRequest = nameof(CaptchaRequest);
    public const string CaptchaInputStatus = nameof(CaptchaInputStatus);
    public const string GetGatewayRequestContentType = "GetGatewayRequest";
    public const string GetGatewayHeartbeatContentType = "GetGatewayHeartbeat";
}
