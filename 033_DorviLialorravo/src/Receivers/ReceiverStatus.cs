/*
 * Pairs an optional service name with whether that service is running.
 */
namespace DorviLia.lorravo.Receivers;

public class ReceiverStatus
{
    public string? ServiceName { get; set; }
    public bool IsRunning { get; set; }
}
