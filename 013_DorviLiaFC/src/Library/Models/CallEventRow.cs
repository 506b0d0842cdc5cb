/*
 * Extends a RabbitMQ call event with the milliseconds since call start and a UTC creation
 * timestamp.
 */
using DorviLia.Appliance.Core.Library.RabbitMQ.CallEvent;
using System;

namespace DorviLia.FC.Library.Models;

public class CallEventRow : DorviLia.Appliance.Core.Library.RabbitMQ.CallEvent.CallEvent
{
   public int TimeSinceCallStartMs { get; set; }

   public DateTimeOffset CreatedAtUtc { get; set; }

}
