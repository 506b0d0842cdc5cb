/*
 * Stores, removes and lists calendar subscription rows, and reads a calendar's last
 * change-notification time from the sync-state table. Each call opens and disposes its own
 * connection from the injected factory.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using DorviLia.Appliance.Core.Library;

namespace DorviLia.SMS.Library.Database.Repositories;

public class CalendarSubscriptionRepository(IDbConnectionFactory dbConnectionFactory)
{
    public async Task Save(CalendarSubscription subscription)
    {
        using IDbConnection db = dbConnectionFactory.GetDbConnection();
        string sql = @"INSERT INTO synergyjoin.calendarsubscriptions (id, calendarid, resourceid, expires, created, modified)
VALUES (@id, @calendarid, @resourceid, @expires, now(), now());";
        // Dapper binds @id, @calendarid, @resourceid and @expires from the subscription's
        // properties; created and modified are set by the database.
        await db.ExecuteAsync(sql, subscription);
    }

    public async Task Delete(string subscriptionId)
    {
        using IDbConnection db = dbConnectionFactory.GetDbConnection();
        string sql = @"DELETE FROM synergyjoin.calendarsubscriptions WHERE id = @subscriptionId;";
        await db.ExecuteAsync(sql, new {subscriptionId});
    }

    public async Task<List<CalendarSubscription>> GetAll()
    {
        using IDbConnection db = dbConnectionFactory.GetDbConnection();
        string sql = @"SELECT * FROM synergyjoin.calendarsubscriptions";
        var querySingleAsync = await db.QueryAsync<CalendarSubscription>(sql);
        return querySingleAsync.ToList();
    }

    public async Task<DateTime?> GetLastChangeNotification(string calendarId)
    {
        using IDbConnection db = dbConnectionFactory.GetDbConnection();
        // The id is lowercased on the database side before comparing; null is returned when the
        // calendar has no sync-state row.
        return await db.QuerySingleOrDefaultAsync<DateTime?>("SELECT lastchangenotification FROM synergyjoin.calendarsyncstate WHERE calendarid = lower(@calendarId)", new {calendarId});
    }
}
