/*
 * Returns the latest end date as a nullable DateTimeOffset, so callers must handle null.
 */
using System;

namespace DorviLia.Appliance.Core.Library.Database
{
    public interface ICallRecordsRepository
    {
        DateTimeOffset? GetMaxEndDate();
    }
}
