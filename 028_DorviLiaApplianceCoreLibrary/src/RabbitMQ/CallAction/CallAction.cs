/*
 * Message content for a call action, with DataType defaulting to "Action".
 */
namespace DorviLia.Appliance.Core.Library.RabbitMQ.CallAction;

public class CallAction
{
    public string DataType { get; set; } = "Action";
    public string? ActionType { get; set; }
    public string? ActionValue { get; set; }
    
}
