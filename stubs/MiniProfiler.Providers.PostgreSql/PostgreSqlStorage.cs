// Replacement of MiniProfiler.Providers.PostgreSql, which NuGet does not serve here: PostgreSqlStorage, which keeps
// profiler sessions, their timings and client timings in PostgreSQL tables (MiniProfilers, MiniProfilerTimings,
// MiniProfilerClientTimings), as the original provider does. Written on the served MiniProfiler.Shared, Npgsql and Dapper.
using System.Data.Common;
using Dapper;
using Npgsql;

namespace StackExchange.Profiling.Storage
{
    public class PostgreSqlStorage : DatabaseStorageBase
    {
        public PostgreSqlStorage(string connectionString) : base(connectionString)
        {
        }

        public PostgreSqlStorage(string connectionString, string profilersTable, string timingsTable, string clientTimingsTable)
            : base(connectionString, profilersTable, timingsTable, clientTimingsTable)
        {
        }

        protected override DbConnection GetConnection() => new NpgsqlConnection(ConnectionString);

        private string SaveSql => $@"
INSERT INTO {MiniProfilersTable} (Id, RootTimingId, Name, Started, DurationMilliseconds, ""User"", HasUserViewed, MachineName, CustomLinksJson, ClientTimingsRedirectCount)
SELECT @Id, @RootTimingId, @Name, @Started, @DurationMilliseconds, @User, @HasUserViewed, @MachineName, @CustomLinksJson, @ClientTimingsRedirectCount
WHERE NOT EXISTS (SELECT 1 FROM {MiniProfilersTable} WHERE Id = @Id)";

        private string SaveTimingsSql => $@"
INSERT INTO {MiniProfilerTimingsTable} (Id, MiniProfilerId, ParentTimingId, Name, DurationMilliseconds, StartMilliseconds, IsRoot, Depth, CustomTimingsJson)
SELECT @Id, @MiniProfilerId, @ParentTimingId, @Name, @DurationMilliseconds, @StartMilliseconds, @IsRoot, @Depth, @CustomTimingsJson
WHERE NOT EXISTS (SELECT 1 FROM {MiniProfilerTimingsTable} WHERE Id = @Id)";

        private string SaveClientTimingsSql => $@"
INSERT INTO {MiniProfilerClientTimingsTable} (Id, MiniProfilerId, Name, Start, Duration)
SELECT @Id, @MiniProfilerId, @Name, @Start, @Duration
WHERE NOT EXISTS (SELECT 1 FROM {MiniProfilerClientTimingsTable} WHERE Id = @Id)";

        private string LoadSql => $@"
SELECT * FROM {MiniProfilersTable} WHERE Id = @id;
SELECT * FROM {MiniProfilerTimingsTable} WHERE MiniProfilerId = @id ORDER BY StartMilliseconds;
SELECT * FROM {MiniProfilerClientTimingsTable} WHERE MiniProfilerId = @id ORDER BY Start;";

        private string SetViewedSql => $@"UPDATE {MiniProfilersTable} SET HasUserViewed = @viewed WHERE Id = @id AND ""User"" = @user";

        private string GetUnviewedIdsSql => $@"SELECT Id FROM {MiniProfilersTable} WHERE ""User"" = @user AND HasUserViewed = false ORDER BY Started";

        private string ListSql(ListResultsOrder orderBy, DateTime? start, DateTime? finish) => $@"
SELECT Id FROM {MiniProfilersTable}
WHERE 1 = 1{(start.HasValue ? " AND Started > @start" : "")}{(finish.HasValue ? " AND Started < @finish" : "")}
ORDER BY Started {(orderBy == ListResultsOrder.Descending ? "DESC" : "ASC")}
LIMIT @maxResults";

        public override void Save(MiniProfiler profiler)
        {
            using var conn = GetConnection();
            conn.Execute(SaveSql, ProfilerRow(profiler));
            var timings = new List<Timing>();
            if (profiler.Root != null)
            {
                profiler.Root.MiniProfilerId = profiler.Id;
                FlattenTimings(profiler.Root, timings);
            }
            conn.Execute(SaveTimingsSql, timings.Select(TimingRow));
            if (profiler.ClientTimings?.Timings?.Any() ?? false)
            {
                // Each row gets a fresh Guid, and MiniProfilerId is taken from the profiler, but
                // neither is written back to the ClientTiming objects. The library's provider sets
                // Id and MiniProfilerId on the timings themselves before inserting them.
                conn.Execute(SaveClientTimingsSql, profiler.ClientTimings.Timings.Select(t => ClientTimingRow(profiler, t)));
            }
        }

        public override async Task SaveAsync(MiniProfiler profiler)
        {
            using var conn = GetConnection();
            await conn.ExecuteAsync(SaveSql, ProfilerRow(profiler)).ConfigureAwait(false);
            var timings = new List<Timing>();
            if (profiler.Root != null)
            {
                profiler.Root.MiniProfilerId = profiler.Id;
                FlattenTimings(profiler.Root, timings);
            }
            await conn.ExecuteAsync(SaveTimingsSql, timings.Select(TimingRow)).ConfigureAwait(false);
            if (profiler.ClientTimings?.Timings?.Any() ?? false)
            {
                await conn.ExecuteAsync(SaveClientTimingsSql, profiler.ClientTimings.Timings.Select(t => ClientTimingRow(profiler, t))).ConfigureAwait(false);
            }
        }

        public override MiniProfiler Load(Guid id)
        {
            using var conn = GetConnection();
            using var multi = conn.QueryMultiple(LoadSql, new { id });
            return Assemble(multi.ReadSingleOrDefault<MiniProfiler>(), multi.Read<Timing>().AsList(), multi.Read<ClientTiming>().AsList());
        }

        public override async Task<MiniProfiler> LoadAsync(Guid id)
        {
            using var conn = GetConnection();
            using var multi = await conn.QueryMultipleAsync(LoadSql, new { id }).ConfigureAwait(false);
            var profiler = await multi.ReadSingleOrDefaultAsync<MiniProfiler>().ConfigureAwait(false);
            var timings = (await multi.ReadAsync<Timing>().ConfigureAwait(false)).AsList();
            var clientTimings = (await multi.ReadAsync<ClientTiming>().ConfigureAwait(false)).AsList();
            return Assemble(profiler, timings, clientTimings);
        }

        public override void SetUnviewed(string user, Guid id) => SetViewed(user, id, false);

        public override Task SetUnviewedAsync(string user, Guid id) => SetViewedAsync(user, id, false);

        public override void SetViewed(string user, Guid id) => SetViewed(user, id, true);

        public override Task SetViewedAsync(string user, Guid id) => SetViewedAsync(user, id, true);

        private void SetViewed(string user, Guid id, bool viewed)
        {
            using var conn = GetConnection();
            conn.Execute(SetViewedSql, new { id, user, viewed });
        }

        private async Task SetViewedAsync(string user, Guid id, bool viewed)
        {
            using var conn = GetConnection();
            await conn.ExecuteAsync(SetViewedSql, new { id, user, viewed }).ConfigureAwait(false);
        }

        public override List<Guid> GetUnviewedIds(string user)
        {
            using var conn = GetConnection();
            return conn.Query<Guid>(GetUnviewedIdsSql, new { user }).AsList();
        }

        public override async Task<List<Guid>> GetUnviewedIdsAsync(string user)
        {
            using var conn = GetConnection();
            return (await conn.QueryAsync<Guid>(GetUnviewedIdsSql, new { user }).ConfigureAwait(false)).AsList();
        }

        public override IEnumerable<Guid> List(int maxResults, DateTime? start = null, DateTime? finish = null, ListResultsOrder orderBy = ListResultsOrder.Descending)
        {
            using var conn = GetConnection();
            return conn.Query<Guid>(ListSql(orderBy, start, finish), new { maxResults, start, finish }).AsList();
        }

        public override async Task<IEnumerable<Guid>> ListAsync(int maxResults, DateTime? start = null, DateTime? finish = null, ListResultsOrder orderBy = ListResultsOrder.Descending)
        {
            using var conn = GetConnection();
            return await conn.QueryAsync<Guid>(ListSql(orderBy, start, finish), new { maxResults, start, finish }).ConfigureAwait(false);
        }

        protected override IEnumerable<string> GetTableCreationScripts()
        {
            yield return $@"
CREATE TABLE {MiniProfilersTable}
(
    RowId                                serial primary key,
    Id                                   uuid not null,
    RootTimingId                         uuid null,
    Name                                 varchar(200) null,
    Started                              timestamp(3) not null,
    DurationMilliseconds                 decimal(15,1) not null,
    ""User""                             varchar(100) null,
    HasUserViewed                        boolean not null,
    MachineName                          varchar(100) null,
    CustomLinksJson                      text,
    ClientTimingsRedirectCount           integer null
);
CREATE UNIQUE INDEX IX_{MiniProfilersTable}_Id ON {MiniProfilersTable} (Id);
CREATE INDEX IX_{MiniProfilersTable}_User_HasUserViewed_Includes ON {MiniProfilersTable} (""User"", HasUserViewed);";
            yield return $@"
CREATE TABLE {MiniProfilerTimingsTable}
(
    RowId                               serial primary key,
    Id                                  uuid not null,
    MiniProfilerId                      uuid not null,
    ParentTimingId                      uuid null,
    Name                                varchar(200) not null,
    DurationMilliseconds                decimal(15,3) not null,
    StartMilliseconds                   decimal(15,3) not null,
    IsRoot                              boolean not null,
    Depth                               smallint not null,
    CustomTimingsJson                   text null
);
CREATE UNIQUE INDEX IX_{MiniProfilerTimingsTable}_Id ON {MiniProfilerTimingsTable} (Id);
CREATE INDEX IX_{MiniProfilerTimingsTable}_MiniProfilerId ON {MiniProfilerTimingsTable} (MiniProfilerId);";
            yield return $@"
CREATE TABLE {MiniProfilerClientTimingsTable}
(
    RowId                               serial primary key,
    Id                                  uuid not null,
    MiniProfilerId                      uuid not null,
    Name                                varchar(200) not null,
    Start                               decimal(9, 3) not null,
    Duration                            decimal(9, 3) not null
);
CREATE UNIQUE INDEX IX_{MiniProfilerClientTimingsTable}_Id on {MiniProfilerClientTimingsTable} (Id);
CREATE INDEX IX_{MiniProfilerClientTimingsTable}_MiniProfilerId on {MiniProfilerClientTimingsTable} (MiniProfilerId);";
        }

        private static object ProfilerRow(MiniProfiler profiler) => new
        {
            profiler.Id,
            profiler.Started,
            User = profiler.User,
            RootTimingId = profiler.Root?.Id,
            Name = profiler.Name.Truncate(200),
            profiler.DurationMilliseconds,
            profiler.HasUserViewed,
            MachineName = profiler.MachineName.Truncate(100),
            profiler.CustomLinksJson,
            ClientTimingsRedirectCount = profiler.ClientTimings?.RedirectCount,
        };

        private static object TimingRow(Timing timing) => new
        {
            timing.Id,
            timing.MiniProfilerId,
            timing.ParentTimingId,
            Name = timing.Name.Truncate(200),
            timing.DurationMilliseconds,
            timing.StartMilliseconds,
            timing.IsRoot,
            timing.Depth,
            timing.CustomTimingsJson,
        };

        private static object ClientTimingRow(MiniProfiler profiler, ClientTiming timing) => new
        {
            Id = Guid.NewGuid(),
            MiniProfilerId = profiler.Id,
            Name = timing.Name.Truncate(200),
            timing.Start,
            timing.Duration,
        };

        private MiniProfiler Assemble(MiniProfiler profiler, List<Timing> timings, List<ClientTiming> clientTimings)
        {
            if (profiler != null)
            {
                ConnectTimings(profiler, timings, clientTimings);
            }
            return profiler;
        }
    }

    internal static class StringTruncation
    {
        public static string Truncate(this string s, int maxLength) => s != null && s.Length > maxLength ? s.Substring(0, maxLength) : s;
    }
}
