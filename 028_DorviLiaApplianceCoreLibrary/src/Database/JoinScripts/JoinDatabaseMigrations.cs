/*
 * Builds the migration set for one database. It hands the base DatabaseMigrations the bootstrap
 * data, a logger and two literal strings, then registers each schema script from the constructor.
 * Scripts are registered in ascending order of their numeric prefixes, from s100 up to s1000.
 * Every script except s116 is built from the base's Bootstrap value. s116 instead takes its own
 * typed logger from the factory, which is why the factory is kept in a field.
 */
using Microsoft.Extensions.Logging.Abstractions;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using Microsoft.Extensions.Logging;

namespace DorviLia.Appliance.Core.Library.Database.JoinScripts
{
    public class JoinDatabaseMigrations : DatabaseMigrations
    {
        /// <summary>
        /// Kept so that a script needing its own logger category, as s116 does, can be created
        /// after the base constructor has run.
        /// </summary>
        private readonly ILoggerFactory _loggerFactory;
        /// <summary>
        /// The base gets a logger categorised under this class, plus the literal strings
        /// "synergyjoin" and "Unknown", passed through exactly as written.
        /// </summary>
        public JoinDatabaseMigrations(BootstrapPersistentData bsd, ILoggerFactory loggerFactory) : base(bsd, loggerFactory.CreateLogger<JoinDatabaseMigrations>(), "synergyjoin", "Unknown")
        {
            _loggerFactory = loggerFactory;
            RegisterScript(new s100_CreateLegacyFileTable(Bootstrap));
            RegisterScript(new s102_CreateSensorsTable(Bootstrap));
            RegisterScript(new s104_CreateCalendarSyncStatusTable(Bootstrap));
            RegisterScript(new s105_CreateUriReservationsTable(Bootstrap));
            RegisterScript(new s106_FixLegacyPaths(Bootstrap));
            RegisterScript(new s108_CreateVideoSystemStatusTable(Bootstrap));
            RegisterScript(new s109_CreateCalendarSyncStateTable(Bootstrap));
            RegisterScript(new s110_AddStartAndEndTimeColumns(Bootstrap));
            RegisterScript(new s111_EndpointStatusValues(Bootstrap));
            RegisterScript(new s112_PopulateIdAndParticipantColumns(Bootstrap));
            RegisterScript(new s113_CreateGatewaysTable(Bootstrap));
            RegisterScript(new s114_CleanupDistantFutureMeetings(Bootstrap));
            RegisterScript(new s115_PopulateParticipantIds(Bootstrap));
            // Unlike its neighbours, this script takes a logger rather than the bootstrap data.
            RegisterScript(new s116_FixDuplicateParticipants(_loggerFactory.CreateLogger<s116_FixDuplicateParticipants>()));
            RegisterScript(new s117_CreateForceObtpTable(Bootstrap));
            RegisterScript(new s118_MeetingParticipantEntryPoint(Bootstrap));
            RegisterScript(new s119_PeopleCount(Bootstrap));
            RegisterScript(new s120_NormalizeCalendarSyncStateIds(Bootstrap));
            RegisterScript(new s121_CalendarSubscriptions(Bootstrap));
            RegisterScript(new s122_PopulateGatewayColumns(Bootstrap));
            // Numbered far above the rest of the scripts, and registered last.
            RegisterScript(new s1000_SetupTelvaRoAPI(Bootstrap));
        }
    }
}
