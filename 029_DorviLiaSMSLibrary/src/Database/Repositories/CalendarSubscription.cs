/*
 * Row shape for synergyjoin.calendarsubscriptions, linking a calendar and resource id to an expiry
 * time.
 */
using System;

namespace DorviLia.SMS.Library.Database.Repositories;

public class CalendarSubscription
{
    public string Id { get; set; }
    public string CalendarId { get; set; }
    public string ResourceId { get; set; }
    public DateTime Expires { get; set; }
}
