namespace DorviLia.Appliance.Core.Library.RabbitMQ.CallEvent;

/// <summary>
/// Sends nothing: SendCallEvent ignores the event and completes at once.
/// </summary>
public class FakeCallEventPublisher : ICallEventPublisher
{
    public async Task SendCallEvent(CallEvent callEvent)
    {
        await Task.CompletedTask;
    }
}
