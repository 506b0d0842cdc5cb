/*
 * Records, for one queue subscription, since when it has had no active registration. A lock guards
 * the timestamp so readers and writers on different threads see consistent values. A new instance
 * counts as unregistered from construction. MarkRegistered clears the time, and MarkUnregistered
 * sets it only when it is currently empty, so repeated calls keep the first moment.
 */
using System;

namespace DorviLia.Appliance.Core.Library.RabbitMQ.Models;

public class RabbitSubscriptionState
{
    private readonly Lock _stateLock = new();
    private DateTime? _unregisteredSince = DateTime.UtcNow;

    public RabbitSubscriptionState(string queueName)
    {
        Id = Guid.NewGuid();
        QueueName = queueName;
    }

    public Guid Id { get; }
    public string QueueName { get; }

    public DateTime? UnregisteredSince
    {
        get
        {
            using var _ = _stateLock.EnterScope();
            return _unregisteredSince;
        }
    }

    public void MarkRegistered()
    {
        using var _ = _stateLock.EnterScope();
        _unregisteredSince = null;
    }

    public void MarkUnregistered()
    {
        using var _ = _stateLock.EnterScope();
        _unregisteredSince ??= DateTime.UtcNow;
    }
}
