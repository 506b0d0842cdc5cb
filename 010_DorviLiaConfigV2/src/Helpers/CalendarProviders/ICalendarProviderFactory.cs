/*
 * Contract for getting the calendar provider that matches the current setup.
 */
using System.Threading.Tasks;

namespace DorviLia.ConfigV2.Helpers.CalendarProviders;

public interface ICalendarProviderFactory
{
    public Task<ICalendarProvider> Get();
}
