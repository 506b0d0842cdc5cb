/*
 * Stores and reads the PostgreSQL data of the synergyconnect schema with Dapper. It covers
 * provisioned gateway calls that map dial URIs to meetings, activity rows that follow a call
 * session from initiation to end, service-provider tenants with their client secrets and compact
 * ids, and housekeeping rows such as heartbeats, container status and call events. SQL text is
 * held in readonly string fields, and methods take a connection from the injected factory per
 * operation and dispose it afterwards. Gateway-call writes use an upsert guarded on TenantId, so
 * an Id owned by another tenant returns no row, which the single-call save and delete-mark paths
 * turn into exceptions. Activity saves are incremental: a save with a known Id is merged onto the
 * stored row before a full-row upsert. Tenant creation and updates run on one connection inside a
 * transaction that is committed after both the tenant row and its client secret are written.
 */
using Dapper;
using Npgsql;
using NpgsqlTypes;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Container;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using DorviLia.Appliance.Core.Library.Helpers.Text;
using DorviLia.Core.Library;
using DorviLia.Core.Models;
using DorviLia.FC.Library.Models;
using System.Data;

namespace DorviLia.FC.Database
{
    /// <summary>
    /// Repository for main synergy log
    /// </summary>
    public class SynergyConnectRepository : ISynergyConnectRepository
    {
        /// <summary>
        /// Must match the order of the properties in the Gatewaycall model, since there is a DapperMatch-class for quick parsing of the output
        /// </summary>
        public const string SqlpartGatewaycallactivityAllColumns = "CreatedAt_utc, ModifiedAt_utc, Id, TenantId, GatewayCallId, Caller, DialedUri, DialedUriRaw, MeetingTypeIdentifier, MeetingURL, MeetingId, MeetingPassword, InitiatedAt, ActualStartAt,  ActualEndAt, SessionId, EndReason, Mediahostname, UsedCommonDialUri, EndpointDisplayName, CallDetails, DualScreen, ConnectGo";

        /// <summary>
        /// Must match the order of the properties in the Gatewaycall model, since there is a DapperMatch-class for quick parsing of the output
        /// </summary>
        private static readonly string sqlpart_gatewayCallsAllColumns = @"Id, TenantId, CreatedAt_utc, ModifiedAt_utc, MeetingUrl, MeetingId, MeetingPassword, EndpointDialUri, CommonDialUri,
                                                                 EndpointDialUriSearchable, CommonDialUriSearchable, PlannedStartAt_utc, PlannedEndAt_utc, MeetingTypeIdentifier, GatewayCallIsActive, IsExternalOrganizer, LiveCaptionsEnabled";

        /// <summary>
        /// Must match the order of the properties in the ServiceProvider model, since there is a DapperMatch-class for quick parsing of the output
        /// </summary>
        private static readonly string sqlpart_serviceProviderTenantAllColumns = "Id, TenantId, CustomerName, ContractId, Active,  CreatedAt_utc, ModifiedAt_utc";

        /// <summary>
        /// Must match the order of the properties in the ServiceProvider model, since there is a DapperMatch-class for quick parsing of the output
        /// </summary>
        private static readonly string sqlpart_serviceProviderClientSecretAllColumns = "Id, ClientSecret, TenantId, CreatedAt_utc, ModifiedAt_utc";

        /// <summary>
        /// Inserts a gateway call or, when the Id already exists, overwrites its columns. The WHERE
        /// on DO UPDATE limits the overwrite to rows whose stored TenantId equals the incoming one.
        /// When the Id belongs to another tenant, the update is skipped and RETURNING produces no
        /// row, which SmartUpsertGatewayCall hands back as null. CreatedAt_utc and ModifiedAt_utc
        /// are not written by this statement.
        /// </summary>
        private readonly string sql_UpsertGatewaycall = @"  INSERT INTO synergyconnect.gatewaycalls(Id, TenantId, MeetingUrl, MeetingId, MeetingPassword,PlannedStartAt_utc, PlannedEndAt_utc, MeetingTypeIdentifier, EndpointDialUri,
                                          CommonDialUri, GatewayCallIsActive, IsExternalOrganizer, EndpointDialUriSearchable, CommonDialUriSearchable, LiveCaptionsEnabled)
       VALUES (@Id, @TenantId, @MeetingUrl, @MeetingId, @MeetingPassword, @PlannedStartAt_utc, @PlannedEndAt_utc, @MeetingTypeIdentifier, @EndpointDialUri,
               @CommonDialUri, @GatewayCallIsActive, @IsExternalOrganizer, @EndpointDialUriSearchable, @CommonDialUriSearchable, @LiveCaptionsEnabled)
  ON CONFLICT (Id)
DO UPDATE SET TenantId = EXCLUDED.TenantId,
              MeetingUrl = EXCLUDED.MeetingUrl,
              MeetingId = EXCLUDED.MeetingId,
              MeetingPassword = EXCLUDED.MeetingPassword,
              EndpointDialUri = EXCLUDED.EndpointDialUri,
              CommonDialUri = EXCLUDED.CommonDialUri,
              EndpointDialUriSearchable = EXCLUDED.EndpointDialUriSearchable,
              CommonDialUriSearchable = EXCLUDED.CommonDialUriSearchable,
              PlannedStartAt_utc = EXCLUDED.PlannedStartAt_utc,
              PlannedEndAt_utc = EXCLUDED.PlannedEndAt_utc,
              MeetingTypeIdentifier = EXCLUDED.MeetingTypeIdentifier,
              IsExternalOrganizer = EXCLUDED.IsExternalOrganizer,
              GatewayCallIsActive = EXCLUDED.GatewayCallIsActive,
              LiveCaptionsEnabled = EXCLUDED.LiveCaptionsEnabled
        WHERE gatewaycalls.TenantId = EXCLUDED.TenantId
    RETURNING " + sqlpart_gatewayCallsAllColumns;

        /// <summary>
        /// Clears GatewayCallIsActive only when both Id and TenantId match, so a call owned by
        /// another tenant is left untouched and zero rows are affected. The row stays in the table
        /// as a delete mark rather than being removed.
        /// </summary>
        private readonly string sql_SetGatewayCallInactiveOnTenant = @"UPDATE synergyconnect.gatewaycalls
      SET GatewayCallIsActive = FALSE
    WHERE TenantId = @TenantId
      AND Id = @Id
RETURNING " + sqlpart_gatewayCallsAllColumns + ";";

        /// <summary>
        /// Looks up by Id alone, with no tenant filter. SaveGatewayCall and
        /// SetGatewayInactiveIfOnTenant use it to learn the owning tenant of a row that the
        /// tenant-guarded statements refused to touch.
        /// </summary>
        private readonly string sql_GetGatewaycallById = $@"SELECT {sqlpart_gatewayCallsAllColumns} FROM synergyconnect.gatewaycalls WHERE Id=@Id;";

        /// <summary>
        /// Returns all of the tenant's gateway calls, active and delete-marked alike, since
        /// GatewayCallIsActive is not filtered here.
        /// </summary>
        private readonly string sql_GetGatewaycallsByTenantId = $@"SELECT {sqlpart_gatewayCallsAllColumns} FROM synergyconnect.gatewaycalls WHERE TenantId=@TenantId;";

        /// <summary>
        /// Matches only active calls that have an endpoint searchable URI, and accepts a hit on
        /// either the common or the endpoint searchable column.
        /// FindProvisionedCallsFromDialedSipuri binds the same washed value to both parameters. One
        /// dialed URI can therefore return several rows, for example when several calls share one
        /// common URI.
        /// </summary>
        private readonly string _sqlGetGatewaycallsOnlyIsactiveBySearchableUserpart = $@"SELECT {sqlpart_gatewayCallsAllColumns}
  FROM synergyconnect.gatewaycalls
 WHERE gatewaycallisactive=true
   AND EndpointDialUriSearchable is not null
   AND (CommonDialUriSearchable = @CommonDialUriSearchable OR
        EndpointDialUriSearchable = @EndpointDialUriSearchable);";

        /// <summary>
        /// Stores a client secret and returns the full secret row. InsertServiceProviderTenant
        /// binds TenantId to the Id of the tenant row it has just inserted, not to that row's
        /// TenantId column.
        /// </summary>
        private readonly string sql_InsertNewServiceProviderClientSecret = $@"INSERT INTO	synergyconnect.clientsecrets (ClientSecret, TenantId)
                                                                                VALUES (@ClientSecret, @TenantId)
	                                                                            RETURNING {sqlpart_serviceProviderClientSecretAllColumns};";

        /// <summary>
        /// Replaces the secret of an existing clientsecrets row. When no row has the given
        /// TenantId, nothing is updated and RETURNING yields no row, so the caller receives null.
        /// </summary>
        private readonly string sql_UpdateNewServiceProviderClientSecretByTenantId = $@"UPDATE synergyconnect.clientsecrets
                                                                                        SET
                                                                                            ClientSecret = @ClientSecret
                                                                                        WHERE
                                                                                            TenantId = @TenantId
                                                                                        RETURNING
                                                                                            {sqlpart_serviceProviderClientSecretAllColumns}
                                                                                        ";

        /// <summary>
        /// Only CustomerName, ContractId and Active are supplied. Id, TenantId and the timestamps
        /// come back through RETURNING with whatever values the table fills in.
        /// </summary>
        private readonly string sql_InsertNewServiceProviderTenant = $@"INSERT INTO synergyconnect.tenants
                                                                                    (
                                                                                        CustomerName,
                                                                                        ContractId,
                                                                                        Active
                                                                                    )
                                                                                VALUES
                                                                                    (
                                                                                        @CustomerName,
                                                                                        @ContractId,
                                                                                        @Active
                                                                                    )
	                                                                            RETURNING {sqlpart_serviceProviderTenantAllColumns};";

        /// <summary>
        /// Registers a compact id of type AUTO for a tenant and returns the stored Id.
        /// </summary>
        private readonly string sql_InsertServiceProviderCompactTenantId = @"INSERT INTO synergyconnect.tenantcompactids
                                                                                    (
                                                                                        Id,
                                                                                        Type,
                                                                                        TenantId
                                                                                    )
                                                                                VALUES
                                                                                    (
                                                                                        @CompactTenantId,
                                                                                        'AUTO',
                                                                                        @TenantId
                                                                                    )
                                                                                RETURNING
                                                                                    Id;
                                                                                    ";

        /// <summary>
        /// Returns the AUTO compact id of a tenant. It is read with QuerySingleOrDefault, so a
        /// tenant with no AUTO row yields null and one with more than one AUTO row raises an
        /// exception.
        /// </summary>
        private readonly string sql_GetServiceProviderCompactTenantIdByTenantId = @"SELECT Id FROM synergyconnect.tenantcompactids
                                                                                    WHERE
                                                                                        TenantId = @TenantId
                                                                                        AND Type = 'AUTO';
                                                                                    ";

        /// <summary>
        /// The CASE expression sorts AUTO rows before every other type, then by Id, so the list
        /// order is stable between calls.
        /// </summary>
        private readonly string sql_GetServiceProviderCompactTenantIdsByTenantId = @"SELECT Id, Type, TenantId, CreatedAt_utc, ModifiedAt_utc
                                                                                    FROM synergyconnect.tenantcompactids
                                                                                    WHERE
                                                                                        TenantId = @TenantId
                                                                                    ORDER BY
                                                                                        CASE Type WHEN 'AUTO' THEN 0 ELSE 1 END,
                                                                                        Id;
                                                                                    ";

        /// <summary>
        /// Lists active tenants. The LEFT JOIN keeps tenants that have no AUTO compact id; for
        /// those, compacttenantid comes back as NULL.
        /// </summary>
        private readonly string sql_GetAllActiveTenants =
            @"SELECT t.id,
                                                                     t.tenantid,
                                                                     tc.id as compacttenantid
                                                              FROM synergyconnect.tenants t
                                                              LEFT JOIN synergyconnect.tenantcompactids tc ON tc.tenantid = t.tenantid AND tc.type = 'AUTO'
                                                              WHERE t.Active = true;";

        /// <summary>
        /// Returns compact ids of every type, but only for active tenants, because the INNER JOIN
        /// drops rows without a matching active tenant.
        /// </summary>
        private readonly string sql_GetAllActiveTenantCompactIds =
            @"SELECT tc.id,
                                                                              tc.type,
                                                                              tc.tenantid,
                                                                              tc.createdat_utc,
                                                                              tc.modifiedat_utc
                                                                       FROM synergyconnect.tenantcompactids tc
                                                                       INNER JOIN synergyconnect.tenants t ON t.tenantid = tc.tenantid
                                                                       WHERE t.active = true;";

        /// <summary>
        /// Yields 1 when the compact id exists and no row otherwise. Read as int, the missing row
        /// becomes 0.
        /// </summary>
        private readonly string sql_ServiceProviderTenantWithCompactTenantIdExists = @"SELECT 1 FROM synergyconnect.tenantcompactids
                                                                                    WHERE
                                                                                        Id = @CompactTenantId;
                                                                                    ";

        /// <summary>
        /// Maps a compact id back to its TenantId; no row gives null in GetTenantIdByCompactId.
        /// </summary>
        private readonly string sql_GetTenantIdByCompactTenantId = @"SELECT TenantId FROM synergyconnect.tenantcompactids
                                                                                    WHERE
                                                                                        Id = @CompactTenantId;
                                                                                    ";

        /// <summary>
        /// Reads one tenant row by TenantId. It is used with QuerySingleOrDefault, so two rows
        /// sharing a TenantId would raise an exception.
        /// </summary>
        private readonly string sql_GetServiceProviderTenantByTenantId = $@"SELECT {sqlpart_serviceProviderTenantAllColumns} FROM synergyconnect.tenants
                                                                                WHERE TenantId = @TenantId";

        /// <summary>
        /// Filters clientsecrets on the value GetServiceProviderTenantByTenantId passes, which is
        /// the tenant row's Id rather than its TenantId.
        /// </summary>
        private readonly string sql_GetServiceProviderClientSecretByTenantId = $@"SELECT {sqlpart_serviceProviderClientSecretAllColumns} FROM synergyconnect.clientsecrets
                                                                                WHERE TenantId = @TenantId";

        /// <summary>
        /// Sets the Active flag and returns the updated tenant row. An unknown TenantId updates
        /// nothing and returns no row.
        /// </summary>
        private readonly string sql_SetServiceProviderTenantActiveState = $@"UPDATE synergyconnect.tenants
                                                                                    SET
                                                                                        Active = @Active
                                                                                    WHERE
                                                                                        TenantId = @TenantId
                                                                                    RETURNING {sqlpart_serviceProviderTenantAllColumns}";

        /// <summary>
        /// RETURNING TRUE produces a true value for the deleted row. When nothing is deleted there
        /// is no row, and DeleteServiceProviderTenant reads the bool default, false.
        /// </summary>
        private readonly string sql_DeleteServiceProviderTenant = $@"DELETE FROM synergyconnect.tenants
                                                                                    WHERE
                                                                                        TenantId = @TenantId
                                                                                    RETURNING TRUE";

        /// <summary>
        /// Pages through tenants created at or after FromDate using LIMIT and OFFSET. For example,
        /// Limit 50 and Offset 100 skip the first 100 matches and return up to the next 50.
        /// </summary>
        private readonly string sql_GetServiceProviderTenantsFromDateWithLimit = $@"SELECT {sqlpart_serviceProviderTenantAllColumns} FROM synergyconnect.tenants
                                                                            WHERE CreatedAt_utc >= @FromDate LIMIT @Limit OFFSET @Offset;";

        /// <summary>
        /// count(1) always returns exactly one row, and it is 0 when the tenant is missing. Callers
        /// therefore treat any value below 1 as not found.
        /// </summary>
        private readonly string sql_ServiceProviderTenantWithTenantIdExists =
            @"SELECT count(1) FROM synergyconnect.tenants WHERE TenantId=@TenantId;";

        /// <summary>
        /// Returns the TenantId for a contract id, or no row. It is used with QuerySingleOrDefault,
        /// so two tenants sharing a contract id would raise an exception.
        /// </summary>
        private readonly string sql_ServiceProviderTenantWithContractIdExists =
            @"SELECT TenantId FROM synergyconnect.tenants WHERE ContractId=@ContractId;";

        /// <summary>
        /// Matches on ContractId and writes TenantId, CustomerName and Active.
        /// UpdateServiceProviderTenantByContractId binds TenantId to the value it has just read for
        /// that same contract.
        /// </summary>
        private readonly string sql_UpdateServiceProviderTenantByContractId = $@"UPDATE synergyconnect.tenants
                                                                                 SET
                                                                                    TenantId = @TenantId,
                                                                                    CustomerName = @CustomerName,
                                                                                    Active = @Active
                                                                                 WHERE
                                                                                    ContractId = @ContractId
                                                                                RETURNING {sqlpart_serviceProviderTenantAllColumns}";

        /// <summary>
        /// Matches on TenantId and may change ContractId, CustomerName and Active.
        /// </summary>
        private readonly string sql_UpdateServiceProviderTenantByTenantId = $@"UPDATE synergyconnect.tenants
                                                                                 SET
                                                                                    ContractId = @ContractId,
                                                                                    CustomerName = @CustomerName,
                                                                                    Active = @Active
                                                                                 WHERE
                                                                                       TenantId = @TenantId
                                                                                RETURNING {sqlpart_serviceProviderTenantAllColumns}";

        /// <summary>
        /// Reads one activity row by Id, in the column order of
        /// SqlpartGatewaycallactivityAllColumns.
        /// </summary>
        private readonly string _sqlGetGatewaycallActivityById =
            $@"SELECT {SqlpartGatewaycallactivityAllColumns} FROM synergyconnect.gatewaycallactivity WHERE Id=@Id;";

        private readonly string _sqlGetCompletedGatewaycallActivitiesForCdr = @"   SELECT Id                   AS Id,
          TenantId              AS TenantId,
          GatewayCallId         AS GatewayCallId,
          CreatedAt_utc         AS CreatedAt_utc,
          ModifiedAt_utc        AS ModifiedAt_utc,
          Caller                AS Caller,
          DialedUri             AS DialedUri,
          DialedUriRaw          AS DialedUriRaw,
          MeetingTypeIdentifier AS MeetingTypeIdentifier,
          MeetingURL            AS MeetingURL,
          MeetingId             AS MeetingId,
          MeetingPassword       AS MeetingPassword,
          SessionId             AS SessionId,
          InitiatedAt           AS InitiatedAt,
          ActualStartAt         AS ActualStartAt,
          ActualEndAt           AS ActualEndAt,
          EndReason             AS EndReason,
          Mediahostname         AS Mediahostname,
          EndpointDisplayName   AS EndpointDisplayName,
          UsedCommonDialUri     AS UsedCommonDialUri,
          CallDetails           AS CallDetails,
          DualScreen            AS DualScreen,
          ConnectGo             AS ConnectGo
     FROM synergyconnect.gatewaycallactivity
    WHERE TenantId = @TenantId
      AND ActualEndAt IS NOT NULL
      AND InitiatedAt IS NOT NULL
      AND ActualEndAt > InitiatedAt
      AND (@ModifiedAtAfter IS NULL OR ModifiedAt_utc > @ModifiedAtAfter)
      AND MeetingTypeIdentifier IS NOT NULL
      AND DialedUri IS NOT NULL
 ORDER BY ModifiedAt_utc, Id
    LIMIT @Limit;";

        /// <summary>
        /// Lists every activity without an end time, across all tenants.
        /// </summary>
        private readonly string _sqlGetActiveCallsession = "SELECT CreatedAt_utc, ModifiedAt_utc, Id, TenantId, GatewayCallId, Caller, DialedUri, DialedUriRaw, MeetingTypeIdentifier, MeetingURL, MeetingId, MeetingPassword, InitiatedAt, ActualStartAt,  ActualEndAt, SessionId, EndReason, Mediahostname, UsedCommonDialUri, EndpointDisplayName, CallDetails, DualScreen, ConnectGo FROM synergyconnect.gatewaycallactivity WHERE ActualEndAt IS NULL";

        /// <summary>
        /// Inserts an activity or, when the id already exists, overwrites every listed column with
        /// the bound values, nulls included. Merging with the stored values happens in C# before
        /// this statement runs. CreatedAt_utc and ModifiedAt_utc are not in the column lists, and
        /// RETURNING sends the stored row back to the caller.
        /// </summary>
        private readonly string _sqlUpsertGatewaycallactivity = @"  INSERT INTO synergyconnect.gatewaycallactivity
             (
              id,
              GatewayCallId,
              Caller,
              InitiatedAt,
              ActualStartAt,
              ActualEndAt,
              SessionId,
              EndReason,
              Mediahostname,
              UsedCommonDialUri,
              EndpointDisplayName,
              CallDetails,
              DualScreen,
              ConnectGo,
              TenantId,
              DialedUri,
              DialedUriRaw,
              MeetingTypeIdentifier,
              MeetingURL,
              MeetingId,
              MeetingPassword
            )
  VALUES
            (
             @id,
             @GatewayCallId,
             @Caller,
             @InitiatedAt,
             @ActualStartAt,
             @ActualEndAt,
             @SessionId,
             @EndReason,
             @Mediahostname,
             @UsedCommonDialUri,
             @EndpointDisplayName,
             @CallDetails,
             @DualScreen,
             @ConnectGo,
             @TenantId,
             @DialedUri,
             @DialedUriRaw,
             @MeetingTypeIdentifier,
             @MeetingURL,
             @MeetingId,
             @MeetingPassword
            )
  ON CONFLICT (id) DO
  UPDATE SET
             GatewayCallId=@GatewayCallId,
             Caller=@Caller,
             InitiatedAt=@InitiatedAt,
             ActualStartAt=@ActualStartAt,
             ActualEndAt=@ActualEndAt,
             SessionId=@SessionId,
             EndReason=@EndReason,
             Mediahostname=@Mediahostname,
             UsedCommonDialUri=@UsedCommonDialUri,
             EndpointDisplayName=@EndpointDisplayName,
             CallDetails=@CallDetails,
             DualScreen=@DualScreen,
             ConnectGo=@ConnectGo,
             TenantId=@TenantId,
             DialedUri=@DialedUri,
             DialedUriRaw=@DialedUriRaw,
             MeetingTypeIdentifier=@MeetingTypeIdentifier,
             MeetingURL=@MeetingURL,
             MeetingId=@MeetingId,
             MeetingPassword=@MeetingPassword
  RETURNING CreatedAt_utc, ModifiedAt_utc, Id, TenantId, GatewayCallId, Caller, DialedUri, DialedUriRaw, MeetingTypeIdentifier, MeetingURL, MeetingId, MeetingPassword, InitiatedAt, ActualStartAt,  ActualEndAt, SessionId, EndReason, Mediahostname, UsedCommonDialUri, EndpointDisplayName, CallDetails, DualScreen, ConnectGo";

        /// <summary>
        /// Sets the media host name and the start time together. A null ActualStartAt is written as
        /// NULL, because both columns are set unconditionally.
        /// </summary>
        private readonly string _sqlUpdateGatewaycallactivityWithMediahostname =
@"UPDATE synergyconnect.gatewaycallactivity
   SET Mediahostname = @Mediahostname,
       ActualStartAt = @ActualStartAt
 WHERE Id = @Id";

        /// <summary>
        /// Ends an activity regardless of its current state, overwriting any earlier EndReason and
        /// ActualEndAt.
        /// </summary>
        private readonly string _sqlUpdateGatewaycallactivityWithEndreason =
@"UPDATE synergyconnect.gatewaycallactivity
   SET EndReason = @EndReason,
       ActualEndAt = @ActualEndAt
 WHERE Id = @Id";

        /// <summary>
        /// Only ends an activity that has neither an end time nor an end reason yet. A second end
        /// report therefore leaves the first one in place and affects zero rows.
        /// </summary>
        private readonly string _sqlUpdateGatewaycallactivityWithEndreasonIfNotAlreadyEnded =
@"UPDATE synergyconnect.gatewaycallactivity
   SET EndReason = @EndReason,
       ActualEndAt = @ActualEndAt
 WHERE Id = @Id
   AND ActualEndAt IS NULL
   AND EndReason IS NULL";

        /// <summary>
        /// [MAX_ROWS_TO_RETURN] is a text placeholder that is replaced with an integer before
        /// execution. Rows are ordered by gatewaycallid and id, not by time.
        /// </summary>
        private readonly string _sqlGetGatewaycallactivityByTenantidLastX = @"  select ca.CreatedAt_utc, ca.ModifiedAt_utc, ca.Id, ca.TenantId, ca.GatewayCallId, ca.Caller, ca.DialedUri, ca.DialedUriRaw, ca.MeetingTypeIdentifier,
         ca.MeetingURL, ca.MeetingId, ca.MeetingPassword, ca.InitiatedAt, ca.ActualStartAt, ca.ActualEndAt, ca.SessionId, ca.EndReason,
         ca.Mediahostname, ca.UsedCommonDialUri, ca.EndpointDisplayName, ca.CallDetails, ca.DualScreen, ca.ConnectGo
    from synergyconnect.gatewaycallactivity ca
   where ca.tenantid = @TenantId
order by ca.gatewaycallid, ca.id
   LIMIT [MAX_ROWS_TO_RETURN];";

        /// <summary>
        /// Deletes gateway calls whose planned end is at or before midnight at the start of the day
        /// five days before the current date, but only when no activity row references them. Any
        /// call that was ever dialed therefore keeps its row.
        /// </summary>
        private readonly string _sqlPruneOldGatewaycallsThatHasNoCallsessions = @"delete
  from synergyconnect.gatewaycalls as gc
 where gc.plannedendat_utc <= CURRENT_DATE - 5
   and not exists (select gca.gatewaycallid
                     from synergyconnect.gatewaycallactivity gca
                    where gca.gatewaycallid = gc.id
                  );";

        private readonly string _sqlPruneOldOngoingCallsessions = @"delete
  from synergyconnect.gatewaycallactivity cascade
 where actualendat is not null
   and actualendat <= @endedBefore";

        /// <summary>
        /// Renames a media host name on every matching activity row, across all tenants and whether
        /// or not the session has ended.
        /// </summary>
        private readonly string sql_rename_gatewaycallActivity_mediahostname = @"update synergyconnect.gatewaycallactivity set mediahostname=@newname where mediahostname=@oldname";

        /// <summary>
        /// Only TenantId is supplied. CreatedAt_utc, which the heartbeat purge filters on, is not
        /// set by this statement.
        /// </summary>
        private readonly string sql_insertHeartBeat = @"INSERT INTO synergyconnect.heartbeats (TenantId) VALUES (@tenantId);";

        /// <summary>
        /// Removes heartbeats created strictly before the cutoff.
        /// </summary>
        private readonly string sql_deleteOldHeartbeats = @"DELETE FROM synergyconnect.heartbeats WHERE CreatedAt_utc < @deleteOlderThan";

        /// <summary>
        /// Joins provisioned calls with their activity rows for one tenant. It keeps sessions that
        /// have not ended and were initiated within the last [SECONDS] seconds of database UTC
        /// time. [SECONDS] is a text placeholder that GetRecentlyStartedActiveCalls replaces with
        /// an integer. The aliases GatewaycallId and GatewaycallActivityId keep the two Id columns
        /// apart when mapping.
        /// </summary>
        private readonly string _sqlFetchRecentlyStartedActiveCallsIncludingCommonuricalls = @"SELECT gc.Id GatewaycallId, gc.TenantId, gc.MeetingTypeIdentifier, gc.MeetingUrl,
       gc.EndpointDialUri, gc.CommonDialUri, gc.MeetingId,
       gca.Id GatewaycallActivityId, gca.SessionId, gca.UsedCommonDialUri,
       gca.EndpointDisplayName, gca.Caller, gca.Mediahostname, gca.SessionId,
       gca.InitiatedAt, gca.DualScreen
  FROM synergyconnect.gatewaycalls gc,
       synergyconnect.gatewaycallactivity gca
 WHERE gc.Id = gca.GatewayCallId
   AND gc.tenantid = @TenantId
   AND gc.GatewayCallIsActive = true -- Is not delete-marked
   AND gc.EndpointDialUriSearchable is not null -- Ignore fake rows made for logging of provisioned-call-not-found
   AND gca.ActualEndAt IS NULL       -- Is not ended
   AND gca.initiatedat >= timezone('utc', now())- INTERVAL '[SECONDS] seconds' -- Started within last X seconds";

        /// <summary>
        /// Compares the tenants table's Id column, not its TenantId column, with the parameter.
        /// </summary>
        private readonly string _sqlCheckTentantidExists = @"select id from synergyconnect.tenants where id = @tenantid";

        /// <summary>
        /// Keeps one row per (ContainerType, Hostname) pair. A pair that already exists only gets
        /// Version, HostIp and LastSeenAt_utc refreshed.
        /// </summary>
        private readonly string _sqlUpsertContainerStatus = @"INSERT INTO synergyconnect.containerstatus (Hostname, ContainerType, HostIp, Version)
VALUES (@Hostname, @ContainerType, @HostIp, @Version)
ON CONFLICT (ContainerType, Hostname)
DO UPDATE SET
    Version = EXCLUDED.Version,
    HostIp = EXCLUDED.HostIp,
    LastSeenAt_utc = timezone('utc', now());";

        /// <summary>
        /// Reads all container status rows, including stale ones, until
        /// DeleteOldContainerStatusRows removes them.
        /// </summary>
        private readonly string _sqlGetAllContainerStatus = @"SELECT
  hostname,
  containertype,
  hostip,
  version,
  lastseenat_utc
FROM synergyconnect.containerstatus";

        /// <summary>
        /// Applies a one-day retention, measured against the database clock.
        /// </summary>
        private readonly string _sqlDeleteOldContainerStatusRows = @"DELETE FROM synergyconnect.containerstatus
WHERE lastseenat_utc < NOW() - INTERVAL '1 DAY'";

        /// <summary>
        /// Applies a seven-day retention on createdatutc, measured against the database clock.
        /// </summary>
        private readonly string _sqlDeleteCallEventRows = @"DELETE FROM synergyconnect.callevents
WHERE createdatutc < NOW() - INTERVAL '7 DAY'";

        /// <summary>
        /// Writes one row per call event. InsertCallEvents passes a list, so Dapper runs this
        /// statement once for each element.
        /// </summary>
        private readonly string sqlInsertCallEvents = @"INSERT INTO	synergyconnect.callevents (CallId, CallEventId, TimeSinceCallStartMs, CreatedAtUtc)
                                                                                VALUES (@CallId, @CallEventId, @TimeSinceCallStartMs, @CreatedAtUtc);";

        /// <summary>
        /// Returns, once each, every other tenant that has a gateway call with exactly the given
        /// common dial URI, regardless of whether that call is active.
        /// </summary>
        private readonly string sqlGetAllTenantsWithCommonuri = @"select distinct tenantid from synergyconnect.gatewaycalls where tenantid <> @MyTenantId AND CommonDialUri=@CommonUri";

        /// <summary>
        /// Supplies the connections the methods open. Connections are disposed inside each method
        /// and never kept in a field.
        /// </summary>
        private readonly IDbConnectionFactory DbConnectionFactory;

        /// <summary>
        /// Holds the text form of Guid.Empty, computed once in the constructor. An Id equal to it
        /// is treated like a missing Id and replaced with a new GUID on save.
        /// </summary>
        private readonly string EmptyGuid;

        public SynergyConnectRepository(IDbConnectionFactory dbConnectionFactory)
        {
            DbConnectionFactory = dbConnectionFactory;
            EmptyGuid = System.Guid.Empty.ToString();

            // The handler is registered on Dapper's static SqlMapper, so it applies process-wide
            // to all Dapper mapping, not just this class, and every new repository instance
            // registers it again.
            Dapper.SqlMapper.AddTypeHandler(new DapperStringListTypeHandler());
        }

        /// <summary>
        /// Get a single gateway call config
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public GatewayCall GetGatewaycall(string id)
        {
            // Synchronous lookup; QuerySingleOrDefault returns null when the Id is unknown.
            using (var connection = DbConnectionFactory.GetDbConnection())
            {
                return connection.QuerySingleOrDefault<GatewayCall>(sql_GetGatewaycallById,
                                                                  new
                                                                  {
                                                                      Id = id
                                                                  });
            }
        }

        /// <summary>
        /// Finds active provisioned calls for a dialed SIP URI by washing it to the searchable form
        /// and matching it against either searchable column. It throws when there is no user part
        /// before an '@' or when washing rejects the URI. An empty list means no active call
        /// matches.
        /// </summary>
        public List<GatewayCall> FindProvisionedCallsFromDialedSipuri(string dialed)
        {
            // IndexOf returns -1 when there is no '@' and 0 for a leading one. So "room@host"
            // passes, while "room" and "@host" throw. For a null dialed the lifted comparison is
            // false, so null is not rejected here and goes on to the wash step.
            if (dialed?.IndexOf('@') < 1)
                throw new Exception("Can't search for gatewaycalls with the invalid sip uri '" + dialed + "'.");

            // This is the same helper SetSearchableFieldvalues uses to fill the searchable
            // columns, so both sides of the comparison are washed the same way.
            string washedUriUserpartWithoutDisplayname = UriHelper.WashForConnectSearchableSipuri(dialed);

            // A null result from the helper means the URI is not in a form it accepts.
            if (washedUriUserpartWithoutDisplayname == null)
                throw new Exception("Dialing string '" + dialed + "' is not an valid CONNECT sip uri.");

            using (var connection = DbConnectionFactory.GetDbConnection())
            {
                return connection.Query<GatewayCall>(_sqlGetGatewaycallsOnlyIsactiveBySearchableUserpart,
                                                                  new
                                                                  {
                                                                      CommonDialUriSearchable = washedUriUserpartWithoutDisplayname,
                                                                      EndpointDialUriSearchable = washedUriUserpartWithoutDisplayname
                                                                  }
                                                                 ).ToList();
            }
        }

        /// <summary>
        /// Get all gateway call configs of a tenant
        /// </summary>
        /// <param name="tenantId"></param>
        /// <returns></returns>
        public async Task<List<GatewayCall>> GetGatewaycalls_byTenantId(string tenantId)
        {
            using IDbConnection connection = DbConnectionFactory.GetDbConnection();
            {
                // Delete-marked calls are included, because the query does not filter on
                // GatewayCallIsActive.
                return (await connection.QueryAsync<GatewayCall>(sql_GetGatewaycallsByTenantId,
                                                                  new
                                                                  {
                                                                      TenantId = tenantId
                                                                  })).ToList();
            }
        }

        /// <summary>
        /// Returns this tenant's activities on active provisioned calls that are still running and
        /// were initiated within the last howRecentSeconds seconds.
        /// </summary>
        public virtual async Task<List<GatewaycallactivityWithTenantid>> GetRecentlyStartedActiveCalls(string tenantId, int howRecentSeconds)
        {
            using IDbConnection connection = DbConnectionFactory.GetDbConnection();
            // For example, 30 becomes the interval '30 seconds'. Because the value is an int
            // formatted with ToString, only digits and a possible minus sign enter the SQL text.
            string sgl = _sqlFetchRecentlyStartedActiveCallsIncludingCommonuricalls.Replace("[SECONDS]", howRecentSeconds.ToString());
            {
                return (await connection.QueryAsync<GatewaycallactivityWithTenantid>(sgl,
                                                                                     new
                                                                                     {
                                                                                         TenantId = tenantId
                                                                                     })).ToList();
            }
        }

        /// <summary>
        /// Lists tenants other than tenantId that have a gateway call with this common dial URI,
        /// each tenant once.
        /// </summary>
        public virtual async Task<List<string>> GetAllOtherTenantsThatHavePreprovisionedMeetingsWithThisCommonuri(string tenantId, string commonUri)
        {
            using IDbConnection connection = DbConnectionFactory.GetDbConnection();
            {
                return (await connection.QueryAsync<string>(sqlGetAllTenantsWithCommonuri,
                                                                                     new
                                                                                     {
                                                                                         MyTenantId = tenantId,
                                                                                         commonUri
                                                                                     })).ToList();
            }
        }

        /// <param name="call"></param>
        /// <returns>Null if update was attempt against row that belongs to another tenant</returns>
        private async Task<GatewayCall> SmartUpsertGatewayCall(GatewayCall call)
        {
            using IDbConnection connection = DbConnectionFactory.GetDbConnection();
            // Yields null when RETURNING produced no row, which happens when the Id exists under
            // another tenant.
            var data2 = await connection.QuerySingleOrDefaultAsync<GatewayCall>(sql_UpsertGatewaycall, call);
            return data2;
        }

        /// <summary>
        /// Saves one gateway call. It recomputes the searchable URIs, gives the call a new GUID
        /// when the Id is unset, and then runs the tenant-guarded upsert. It returns the stored
        /// row, or throws AccessViolationException naming both tenants when the Id belongs to
        /// another tenant.
        /// </summary>
        public async Task<GatewayCall> SaveGatewayCall(GatewayCall call)
        {
            // Runs before the upsert so the searchable columns always match the current dial URIs,
            // whatever the caller put in them.
            SetSearchableFieldvalues(call);

            // Null, empty and the Guid.Empty text all count as unset, so a client that sends a
            // zero GUID still gets a fresh Id.
            if (call.Id == EmptyGuid || string.IsNullOrEmpty(call.Id)) // IU-D7068
            {
                //This is an INSERT operation

                call.Id = System.Guid.NewGuid().ToString();
            }

            GatewayCall data = await SmartUpsertGatewayCall(call);
            if (data == null)
            {
                // The row is read again only so the exception message can name the tenant that
                // owns it.
                var existingRow = GetGatewaycall(call.Id);
                throw new System.AccessViolationException($"TenantId '{call.TenantId}' does not have access to update gateway call with id '{call.Id}', it belongs to tenant '{existingRow.TenantId}'.");
            }
            return data;
        }

        /// <summary>
        /// With npgsql then binary save is possible
        /// </summary>
        private async Task<List<GatewayCall>> SaveBulkWithBinaryCopyToTempTable(List<GatewayCall> calls)
        {
            // Handles the bulk path for SaveGatewaycalls. It does a binary COPY into a session
            // temp table, then a single INSERT ... SELECT with the same tenant-guarded upsert as
            // sql_UpsertGatewaycall. The underlying NpgsqlConnection is needed because binary
            // import is an Npgsql feature.
            using (NpgsqlConnection conn = DbConnectionFactory.GetDbConnection().GetNpgsqlConnection())
            {
                // Opened explicitly because the temp table exists only in this session, and the
                // COPY and the final insert must both run on it.
                conn.Open();
                // LIKE ... INCLUDING ALL copies columns, defaults, constraints and indexes. The
                // primary key therefore also holds in the temp table, and two calls with the same
                // Id in one batch make the COPY fail.
                conn.Execute("CREATE TEMP TABLE temp_gateways (LIKE synergyconnect.gatewaycalls INCLUDING ALL)");
                // The COPY column list fixes the order of the Write calls below. Each row must
                // write exactly these fifteen values, in this order, with matching PostgreSQL
                // types.
                using (var writer = conn.BeginBinaryImport(@"COPY temp_gateways
(Id, TenantId, MeetingUrl, MeetingId, MeetingPassword,PlannedStartAt_utc, PlannedEndAt_utc, MeetingTypeIdentifier, EndpointDialUri, CommonDialUri,
GatewayCallIsActive, IsExternalOrganizer, EndpointDialUriSearchable, CommonDialUriSearchable, LiveCaptionsEnabled)
FROM STDIN (FORMAT BINARY)"))
                {
                    foreach (var call in calls)
                    {
                        // StartRow opens one COPY row; the next fifteen Write calls fill its
                        // columns in COPY order.
                        writer.StartRow();

                        writer.Write(call.Id, NpgsqlDbType.Text);
                        writer.Write(call.TenantId, NpgsqlDbType.Text);
                        writer.Write(call.MeetingUrl, NpgsqlDbType.Text);
                        writer.Write(call.MeetingId, NpgsqlDbType.Text);
                        writer.Write(call.MeetingPassword, NpgsqlDbType.Text);
                        // The planned times are sent as timestamptz values.
                        writer.Write(call.PlannedStartAt_utc, NpgsqlDbType.TimestampTz);
                        writer.Write(call.PlannedEndAt_utc, NpgsqlDbType.TimestampTz);
                        writer.Write(call.MeetingTypeIdentifier, NpgsqlDbType.Text);
                        writer.Write(call.EndpointDialUri, NpgsqlDbType.Text);
                        writer.Write(call.CommonDialUri, NpgsqlDbType.Text);
                        // The three flags are written as PostgreSQL booleans.
                        writer.Write(call.GatewayCallIsActive, NpgsqlDbType.Boolean);
                        writer.Write(call.IsExternalOrganizer, NpgsqlDbType.Boolean);
                        writer.Write(call.EndpointDialUriSearchable, NpgsqlDbType.Text);
                        writer.Write(call.CommonDialUriSearchable, NpgsqlDbType.Text);
                        writer.Write(call.LiveCaptionsEnabled, NpgsqlDbType.Boolean);
                    }

                    // Complete finishes the import. An importer disposed without it cancels the
                    // COPY, and nothing reaches the temp table.
                    writer.Complete();
                }

                // Rows whose Id already belongs to another tenant are skipped by the WHERE on DO
                // UPDATE and return nothing. The result can therefore hold fewer calls than were
                // passed in, with no error raised.
                return conn.Query<GatewayCall>("INSERT INTO synergyconnect.gatewaycalls(Id, TenantId, MeetingUrl, MeetingId, MeetingPassword,PlannedStartAt_utc, PlannedEndAt_utc, MeetingTypeIdentifier, EndpointDialUri,\r\n" +
"                                          CommonDialUri, GatewayCallIsActive, IsExternalOrganizer, EndpointDialUriSearchable, CommonDialUriSearchable, LiveCaptionsEnabled)\r\n" +
@"SELECT Id, TenantId, MeetingUrl, MeetingId, MeetingPassword,PlannedStartAt_utc, PlannedEndAt_utc, MeetingTypeIdentifier, EndpointDialUri,
                                          CommonDialUri, GatewayCallIsActive, IsExternalOrganizer, EndpointDialUriSearchable, CommonDialUriSearchable, LiveCaptionsEnabled
FROM temp_gateways
ON CONFLICT (Id)
DO UPDATE SET TenantId = EXCLUDED.TenantId,
              MeetingUrl = EXCLUDED.MeetingUrl,
              MeetingId = EXCLUDED.MeetingId,
              MeetingPassword = EXCLUDED.MeetingPassword,
              EndpointDialUri = EXCLUDED.EndpointDialUri,
              CommonDialUri = EXCLUDED.CommonDialUri,
              EndpointDialUriSearchable = EXCLUDED.EndpointDialUriSearchable,
              CommonDialUriSearchable = EXCLUDED.CommonDialUriSearchable,
              PlannedStartAt_utc = EXCLUDED.PlannedStartAt_utc,
              PlannedEndAt_utc = EXCLUDED.PlannedEndAt_utc,
              MeetingTypeIdentifier = EXCLUDED.MeetingTypeIdentifier,
              IsExternalOrganizer = EXCLUDED.IsExternalOrganizer,
              GatewayCallIsActive = EXCLUDED.GatewayCallIsActive,
              LiveCaptionsEnabled = EXCLUDED.LiveCaptionsEnabled
        WHERE gatewaycalls.TenantId = EXCLUDED.TenantId
RETURNING " + sqlpart_gatewayCallsAllColumns).ToList();
            }
        }

        /// <summary>
        /// Saves calls one at a time through SaveGatewayCall, each on its own connection and
        /// without a shared transaction. An AccessViolationException for one call stops the loop
        /// after the earlier calls have already been stored. Null or empty input does nothing.
        /// </summary>
        public async Task SaveGatewaycallsOld(List<GatewayCall> calls)
        {
            if (calls == null || calls.Count < 1)
                return;

            List<GatewayCall> gtwList = [];
            foreach (GatewayCall call in calls)
            {
                gtwList.Add(await SaveGatewayCall(call));
            }
        }

        /// <summary>
        /// Prepares each call the same way SaveGatewayCall does, then saves the whole list in one
        /// bulk statement. Null or empty input returns an empty list without touching the database.
        /// </summary>
        public async Task<List<GatewayCall>> SaveGatewaycalls(List<GatewayCall> calls)
        {
            List<GatewayCall> gtwList = [];
            if (calls == null || calls.Count < 1)
                return gtwList;

            foreach (GatewayCall call in calls)
            {
                // Searchable values and Ids must be set here, because the bulk step writes each
                // property exactly as it stands.
                SetSearchableFieldvalues(call);

                if (call.Id == EmptyGuid || string.IsNullOrEmpty(call.Id)) // IU-D7068
                {
                    //This is an INSERT operation
                    call.Id = System.Guid.NewGuid().ToString();
                }
            }

            gtwList.AddRange(await SaveBulkWithBinaryCopyToTempTable(calls));

            return gtwList;
        }

        /// <summary>
        /// Overwrites both searchable properties from the dial URIs on the passed object, so the
        /// caller's instance also carries the washed values afterwards.
        /// </summary>
        private void SetSearchableFieldvalues(GatewayCall call)
        {
            call.EndpointDialUriSearchable = UriHelper.WashForConnectSearchableSipuri(call?.EndpointDialUri);
            call.CommonDialUriSearchable = UriHelper.WashForConnectSearchableSipuri(call?.CommonDialUri);
        }

        /// <summary>
        /// Delete-mark a gateway call config if it belongs to the tenant
        /// </summary>
        /// <param name="tenantId"></param>
        /// <param name="gatewayId"></param>
        /// <returns></returns>
        public async Task<bool> SetGatewayInactiveIfOnTenant(string tenantId, string gatewayId)
        {
            using IDbConnection connection = DbConnectionFactory.GetDbConnection();

            // ExecuteAsync yields the number of rows the UPDATE matched: 1 for a call owned by
            // this tenant and 0 otherwise.
            var rowsUpdated = await connection.ExecuteAsync(sql_SetGatewayCallInactiveOnTenant, new
            {
                Id = gatewayId,
                TenantId = tenantId
            });

            // A match counts as success even if the call was already inactive.
            if (rowsUpdated > 0)
                return true;

            // Zero rows means either no such Id or a call owned by another tenant. The unfiltered
            // lookup tells the two apart: false for an unknown Id, an exception for a call owned
            // by another tenant.
            var existingRow = GetGatewaycall(gatewayId);
            if (existingRow == null)
                return false;
            throw new System.AccessViolationException($"TenantId '{tenantId}' does not have access to delete mark gateway call with id '{gatewayId}', it belongs to tenant '{existingRow.TenantId}'.");
        }

        /// <summary>
        /// Inserts an AUTO compact id for a tenant and returns the stored Id.
        /// </summary>
        public async Task<string> InsertServiceProviderAutoCompactTenantId(string tenantId, string compactTenantId)
        {
            string compactTenantIdRes = null;
            using IDbConnection connection = DbConnectionFactory.GetDbConnection();
            {
                // Open and Close bracket the single query; the using declaration disposes the
                // connection either way.
                connection.Open();

                compactTenantIdRes = await connection.QuerySingleOrDefaultAsync<string>(sql_InsertServiceProviderCompactTenantId, new
                {
                    TenantId = tenantId,
                    CompactTenantId = compactTenantId
                });

                connection.Close();
            }
            return compactTenantIdRes;
        }

        public async Task<bool> ServiceProviderTenantWithCompactIdExists(string compactTenantId)
        {
            int tenantIdDBExists = 0;
            using IDbConnection connection = DbConnectionFactory.GetDbConnection();
            {
                connection.Open();

                // A missing row maps to the int default 0, so the method returns true only when
                // the compact id exists.
                tenantIdDBExists = await connection.QuerySingleOrDefaultAsync<int>(sql_ServiceProviderTenantWithCompactTenantIdExists, new
                {
                    CompactTenantId = compactTenantId
                });

                connection.Close();
            }
            return tenantIdDBExists > 0;
        }

        public async Task<string> GetServiceProviderCompactTenantId(string tenantId)
        {
            string compactTenantIdRes = null;
            using IDbConnection connection = DbConnectionFactory.GetDbConnection();
            {
                connection.Open();

                // Yields null when the tenant has no AUTO compact id.
                compactTenantIdRes = await connection.QuerySingleOrDefaultAsync<string>(sql_GetServiceProviderCompactTenantIdByTenantId, new
                {
                    TenantId = tenantId
                });

                connection.Close();
            }
            return compactTenantIdRes;
        }

        /// <summary>
        /// Get all compact ids associated with a tenant. The list is ordered with the AUTO-generated id first so callers can
        /// bake the auto id into JWT tokens with deterministic preference.
        /// </summary>
        public async Task<List<ServiceProviderTenantCompactId>> GetServiceProviderCompactTenantIds(string tenantId)
        {
            using IDbConnection connection = DbConnectionFactory.GetDbConnection();
            {
                IEnumerable<ServiceProviderTenantCompactId> rows = await connection.QueryAsync<ServiceProviderTenantCompactId>(sql_GetServiceProviderCompactTenantIdsByTenantId, new
                {
                    TenantId = tenantId
                });
                // The SQL ordering is kept, so element 0 is the AUTO id whenever the tenant has
                // one.
                return rows.ToList();
            }
        }

        public async Task<string> GetTenantIdByCompactId(string compactTenantId)
        {
            using IDbConnection connection = DbConnectionFactory.GetDbConnection();
            {
                // Returns null for an unknown compact id.
                return await connection.QuerySingleOrDefaultAsync<string>(sql_GetTenantIdByCompactTenantId, new
                {
                    CompactTenantId = compactTenantId
                });
            }
        }

        /// <summary>
        /// Creates a tenant and its client secret in one transaction and returns both as a view.
        /// The secret row is keyed by the new tenant row's Id. Returns null when either insert
        /// produces no row.
        /// </summary>
        public async Task<ServiceProviderTenantView> InsertServiceProviderTenant(string customerName, string contractId, bool active, string clientSecret)
        {
            ServiceProviderTenantView tenantView = null;
            using (IDbConnection connection = DbConnectionFactory.GetDbConnection())
            {
                connection.Open();

                using (IDbTransaction transaction = connection.BeginTransaction())
                {
                    ServiceProviderTenantBase tenantBase = await connection.QuerySingleOrDefaultAsync<ServiceProviderTenantBase>(sql_InsertNewServiceProviderTenant, new
                    {
                        CustomerName = customerName,
                        ContractId = contractId,
                        Active = active
                    });
                    // Without a tenant row the transaction is never committed and is rolled back
                    // when it is disposed.
                    if (tenantBase != null)
                    {
                        ServiceProviderClientSecret clientSecretData = await connection.QuerySingleOrDefaultAsync<ServiceProviderClientSecret>(sql_InsertNewServiceProviderClientSecret, new
                        {
                            TenantId = tenantBase.Id,
                            ClientSecret = clientSecret
                        });
                        // The commit comes before the secret check, so if the secret insert
                        // returned no row, the tenant stays committed while the method returns
                        // null.
                        transaction.Commit();

                        if (clientSecretData != null)
                        {
                            tenantView = new ServiceProviderTenantView(tenantBase, clientSecretData);
                        }
                    }
                }
                connection.Close();
            }
            return tenantView;
        }

        /// <summary>
        /// Runs on the transaction's connection and returns the TenantId owning the contract, or
        /// null.
        /// </summary>
        private async Task<string> ServiceProviderTenantWithContractIdExists(string contractId, IDbTransaction transaction)
        {
            return await transaction.Connection.QuerySingleOrDefaultAsync<string>(sql_ServiceProviderTenantWithContractIdExists, new
            {
                ContractId = contractId
            });
        }

        /// <summary>
        /// Returns the number of tenant rows with this TenantId.
        /// </summary>
        private async Task<int> ServiceProviderTenantWithTenantIdExists(string tenantId, IDbTransaction transaction)
        {
            return await transaction.Connection.QuerySingleOrDefaultAsync<int>(sql_ServiceProviderTenantWithTenantIdExists, new
            {
                TenantId = tenantId
            });
        }

        public async Task<bool> TenantExists(string tenantId)
        {
            using IDbConnection connection = DbConnectionFactory.GetDbConnection();
            return await connection.ExecuteAsync(_sqlCheckTentantidExists, new
            {
                tenantid = tenantId
            }) > 0;
        }

        public async Task<IEnumerable<ServiceProviderTenantBase>> GetAllActiveTenants()
        {
            using IDbConnection connection = DbConnectionFactory.GetDbConnection();
            // Returns active tenants together with their AUTO compact id where one exists.
            return await connection.QueryAsync<ServiceProviderTenantBase>(sql_GetAllActiveTenants);
        }

        public async Task<IEnumerable<ServiceProviderTenantCompactId>> GetAllActiveTenantCompactIds()
        {
            using IDbConnection connection = DbConnectionFactory.GetDbConnection();
            // Returns compact ids of all types, limited to active tenants.
            return await connection.QueryAsync<ServiceProviderTenantCompactId>(sql_GetAllActiveTenantCompactIds);
        }

        /// <summary>
        /// Wraps the private lookup in its own connection and transaction. It returns the owning
        /// TenantId, or null when no tenant has the contract id, so the result doubles as an
        /// existence check.
        /// </summary>
        public async Task<string> ServiceProviderTenantWithContractIdExists(string contractId)
        {
            string tenantIdDBExists = null;
            using (IDbConnection connection = DbConnectionFactory.GetDbConnection())
            {
                connection.Open();

                using (IDbTransaction transaction = connection.BeginTransaction())
                {
                    tenantIdDBExists = await ServiceProviderTenantWithContractIdExists(contractId, transaction);
                    transaction.Commit();
                }
                connection.Close();
            }
            return tenantIdDBExists;
        }

        /// <summary>
        /// Updates the tenant found by contract id and replaces its client secret in one
        /// transaction. An unknown contract id throws ArgumentException before anything is written.
        /// </summary>
        public async Task<ServiceProviderTenantView> UpdateServiceProviderTenantByContractId(string customerName, string contractId, bool active, string clientSecret)
        {
            ServiceProviderTenantView tenantView = null;
            using (IDbConnection connection = DbConnectionFactory.GetDbConnection())
            {
                connection.Open();

                using (IDbTransaction transaction = connection.BeginTransaction())
                {
                    string tenantIdDBExists = await ServiceProviderTenantWithContractIdExists(contractId, transaction);
                    if (string.IsNullOrEmpty(tenantIdDBExists))
                    {
                        throw new ArgumentException("Tenant with Contract Id " + contractId + " does not exists!");
                    }

                    // The TenantId read above is bound back into the update, so the tenant keeps
                    // its TenantId.
                    ServiceProviderTenantBase tenantBase = await transaction.Connection.QuerySingleOrDefaultAsync<ServiceProviderTenantBase>(sql_UpdateServiceProviderTenantByContractId, new
                    {
                        TenantId = tenantIdDBExists,
                        CustomerName = customerName,
                        ContractId = contractId,
                        Active = active
                    });

                    if (tenantBase != null)
                    {
                        // Keyed by the tenant row's Id, matching how InsertServiceProviderTenant
                        // stored the secret. Without a secret row this returns null and no view is
                        // built, but the tenant change is still committed.
                        ServiceProviderClientSecret clientSecretData = await transaction.Connection.QuerySingleOrDefaultAsync<ServiceProviderClientSecret>(sql_UpdateNewServiceProviderClientSecretByTenantId, new
                        {
                            TenantId = tenantBase.Id,
                            ClientSecret = clientSecret
                        });

                        transaction.Commit();

                        if (clientSecretData != null)
                        {
                            tenantView = new ServiceProviderTenantView(tenantBase, clientSecretData);
                        }
                    }
                }
                connection.Close();
            }
            return tenantView;
        }

        /// <summary>
        /// Follows the same flow as the contract-id update, but keyed by TenantId. The tenant must
        /// exist (a count of at least 1) or ArgumentException is thrown, and ContractId is
        /// overwritten with the given value.
        /// </summary>
        public async Task<ServiceProviderTenantView> UpdateServiceProviderTenantByTenantId(string tenantId, string customerName, string contractId, bool active, string clientSecret)
        {
            ServiceProviderTenantView tenantView = null;
            using (IDbConnection connection = DbConnectionFactory.GetDbConnection())
            {
                connection.Open();

                using (IDbTransaction transaction = connection.BeginTransaction())
                {
                    int tenantIdDBExists = await ServiceProviderTenantWithTenantIdExists(tenantId, transaction);
                    if (tenantIdDBExists < 1)
                    {
                        throw new ArgumentException("Tenant with Contract Id " + contractId + " does not exists!");
                    }

                    ServiceProviderTenantBase tenantBase = await transaction.Connection.QuerySingleOrDefaultAsync<ServiceProviderTenantBase>(sql_UpdateServiceProviderTenantByTenantId, new
                    {
                        TenantId = tenantId,
                        CustomerName = customerName,
                        ContractId = contractId,
                        Active = active
                    });

                    if (tenantBase != null)
                    {
                        ServiceProviderClientSecret clientSecretData = await transaction.Connection.QuerySingleOrDefaultAsync<ServiceProviderClientSecret>(sql_UpdateNewServiceProviderClientSecretByTenantId, new
                        {
                            TenantId = tenantBase.Id,
                            ClientSecret = clientSecret
                        });

                        transaction.Commit();

                        if (clientSecretData != null)
                        {
                            tenantView = new ServiceProviderTenantView(tenantBase, clientSecretData);
                        }
                    }
                }
                connection.Close();
            }
            return tenantView;
        }

        /// <summary>
        /// Sets Active for an existing tenant inside a transaction and returns the updated row. An
        /// unknown TenantId throws KeyNotFoundException.
        /// </summary>
        public async Task<ServiceProviderTenantBase> SetServiceProviderTenantActiveState(string tenantId, bool active)
        {
            ServiceProviderTenantBase serviceProviderTenantBase = null;
            using (IDbConnection connection = DbConnectionFactory.GetDbConnection())
            {
                connection.Open();

                using (IDbTransaction transaction = connection.BeginTransaction())
                {
                    // QueryFirstOrDefault reads the single count row; 0 means no such tenant.
                    int tenantIdDBExists = await transaction.Connection.QueryFirstOrDefaultAsync<int>(sql_ServiceProviderTenantWithTenantIdExists, new
                    {
                        TenantId = tenantId
                    });
                    if (tenantIdDBExists < 1)
                    {
                        throw new KeyNotFoundException("Tenant does not exist!");
                    }

                    serviceProviderTenantBase = await transaction.Connection.QuerySingleOrDefaultAsync<ServiceProviderTenantBase>(sql_SetServiceProviderTenantActiveState, new
                    {
                        Active = active,
                        TenantId = tenantId
                    });

                    transaction.Commit();
                }
                connection.Close();
            }

            return serviceProviderTenantBase;
        }

        /// <summary>
        /// Deletes a tenant by TenantId and returns true when the DELETE removed a row. An unknown
        /// TenantId throws KeyNotFoundException. Only the tenants row is targeted by the statement.
        /// </summary>
        public async Task<bool> DeleteServiceProviderTenant(string tenantId)
        {
            bool deleted = false;
            using (IDbConnection connection = DbConnectionFactory.GetDbConnection())
            {
                connection.Open();

                using (IDbTransaction transaction = connection.BeginTransaction())
                {
                    int tenantIdDBExists = await transaction.Connection.QueryFirstOrDefaultAsync<int>(sql_ServiceProviderTenantWithTenantIdExists, new
                    {
                        TenantId = tenantId
                    });
                    if (tenantIdDBExists < 1)
                    {
                        throw new KeyNotFoundException("Tenant does not exist!");
                    }

                    // The bool comes from RETURNING TRUE; no returned row leaves it false.
                    deleted = await connection.QuerySingleOrDefaultAsync<bool>(sql_DeleteServiceProviderTenant, new
                    {
                        TenantId = tenantId
                    });
                    transaction.Commit();
                }
                connection.Close();
            }

            return deleted;
        }

        /// <summary>
        /// Returns one page of tenants created at or after fromDateUtc. The result is a list,
        /// possibly empty, unless the query itself returned null.
        /// </summary>
        public async Task<List<ServiceProviderTenantBase>> GetServiceProviderTenantsWithinTimeWindow(DateTime fromDateUtc, int limit, int offset)
        {
            List<ServiceProviderTenantBase> result = null;
            using (IDbConnection connection = DbConnectionFactory.GetDbConnection())
            {
                connection.Open();

                IEnumerable<ServiceProviderTenantBase> tenantBases = await connection.QueryAsync<ServiceProviderTenantBase>(sql_GetServiceProviderTenantsFromDateWithLimit, new
                {
                    FromDate = fromDateUtc,
                    Limit = limit,
                    Offset = offset
                });

                if (tenantBases != null)
                {
                    result = [];
                    result.AddRange(tenantBases.ToList());
                }

                connection.Close();
            }
            return result;
        }

        /// <summary>
        /// Builds a tenant view from the tenant row and its client secret. It returns null when the
        /// tenant is unknown and throws ApplicationException when the tenant exists but has no
        /// secret row.
        /// </summary>
        public virtual async Task<ServiceProviderTenantView> GetServiceProviderTenantByTenantId(string tenantId)
        {
            ServiceProviderTenantView tenantView = null;

            using (IDbConnection connection = DbConnectionFactory.GetDbConnection())
            {
                connection.Open();

                using (IDbTransaction transaction = connection.BeginTransaction())
                {
                    ServiceProviderTenantBase tenantBase = await connection.QuerySingleOrDefaultAsync<ServiceProviderTenantBase>(sql_GetServiceProviderTenantByTenantId, new
                    {
                        TenantId = tenantId
                    });

                    if (tenantBase == null)
                    {
                        // Returning here disposes the uncommitted transaction; only reads have
                        // happened, so nothing is lost.
                        return null;
                    }

                    // The secret is looked up by the tenant row's Id, the same key the insert and
                    // update paths write.
                    ServiceProviderClientSecret clientSecretBase = await transaction.Connection.QueryFirstOrDefaultAsync<ServiceProviderClientSecret>(sql_GetServiceProviderClientSecretByTenantId, new
                    {
                        TenantId = tenantBase.Id
                    });

                    //Not all components are there!
                    if (clientSecretBase == null)
                    {
                        // A tenant without a secret row is reported as incomplete rather than
                        // returned as a partial view.
                        throw new ApplicationException("Not all components are found for Tenant with TenantId " + tenantId + "!");
                    }

                    tenantView = new ServiceProviderTenantView(tenantBase, clientSecretBase);

                    transaction.Commit();
                }
                connection.Close();
            }

            return tenantView;
        }

        public async Task InsertHeartbeat(string tenantId)
        {
            using IDbConnection db = DbConnectionFactory.GetDbConnection();

            // Each call adds a new heartbeat row; earlier rows are removed only by
            // PurgeOldHeartbeats.
            await db.ExecuteAsync(sql_insertHeartBeat, new
            {
                tenantId = tenantId
            });
        }

        /// <summary>
        /// Insert if row with lookup-data not exists, else update existing row
        /// </summary>
        public async Task UpsertContainerStatus(List<ContainerStatusData> containerStatus)
        {
            using IDbConnection db = DbConnectionFactory.GetDbConnection();
            // With a list parameter Dapper runs the upsert once per element, so each container is
            // inserted or refreshed separately.
            await db.ExecuteAsync(_sqlUpsertContainerStatus, containerStatus);
        }

        /// <summary>
        /// Get all container statuses
        /// </summary>
        public async Task<List<ContainerStatusData>> GetAllContainerStatus()
        {
            using IDbConnection db = DbConnectionFactory.GetDbConnection();
            return (await db.QueryAsync<ContainerStatusData>(_sqlGetAllContainerStatus)).ToList();
        }

        /// <summary>
        /// Remove those Container-status entries that has not pinged the database for at-least 1 day
        /// </summary>
        public async Task DeleteOldContainerStatusRows()
        {
            using IDbConnection db = DbConnectionFactory.GetDbConnection();
            // The one-day window is fixed in the SQL, not passed in.
            await db.ExecuteAsync(_sqlDeleteOldContainerStatusRows);
        }

        public async Task InsertCallEvents(List<CallEventRow> callEvents)
        {
            using IDbConnection db = DbConnectionFactory.GetDbConnection();
            // Runs the insert once for each element of callEvents.
            await db.ExecuteAsync(sqlInsertCallEvents, callEvents);
        }

        public async Task DeleteCallEventRows()
        {
            using IDbConnection db = DbConnectionFactory.GetDbConnection();
            // The seven-day window is fixed in the SQL, not passed in.
            await db.ExecuteAsync(_sqlDeleteCallEventRows);
        }

        /// <summary>
        /// If the provided activity already has an ID then it will merge the supplied information with the existing information in the row.
        /// If the ID is not set then it is assumed to be a new row, and everything is inserted.
        /// </summary>
        public async Task<GatewayCallActivity> Save_gatewaycallActivity_withAutomergeAgainstExistingRow(GatewayCallActivity activity)
        {
            // New-activity branch: the activity gets a fresh GUID and goes straight to the upsert,
            // which then inserts it.
            if (activity.Id == EmptyGuid || string.IsNullOrEmpty(activity.Id))
            {
                activity.Id = System.Guid.NewGuid().ToString();
                activity.CreatedAt_utc = System.DateTime.UtcNow;
                activity.ModifiedAt_utc = System.DateTime.UtcNow;

                using IDbConnection connection = DbConnectionFactory.GetDbConnection();
                // The returned object is the row produced by RETURNING, not the passed-in
                // activity.
                return await connection.QueryFirstOrDefaultAsync<GatewayCallActivity>(_sqlUpsertGatewaycallactivity, activity);
            }
            else
            {
                // Known-Id branch: read the stored row and fill the null fields of the incoming
                // object, so the full-row upsert keeps earlier values. If no row has that Id,
                // existing is null, MergeChanges does nothing, and the upsert inserts the activity
                // under the given Id. For example, a first save sets Caller and InitiatedAt; a
                // later save with only EndReason set writes back the stored Caller and InitiatedAt
                // along with the new EndReason.
                GatewayCallActivity existing = await Get_gatewaycallActivity_byId(activity.Id);
                MergeChanges(existing, activity);

                using IDbConnection connection = DbConnectionFactory.GetDbConnection();
                return await connection.QueryFirstOrDefaultAsync<GatewayCallActivity>(_sqlUpsertGatewaycallactivity, activity);
            }
        }

        /// <summary>
        /// Records a call attempt that failed before a provisioned gateway call was found. The
        /// activity has no GatewayCallId, a placeholder TenantId, and start and end set to now. It
        /// is therefore stored already ended, never appears in GetActiveCallsessions, and, having
        /// no Id, takes the insert path of the save method.
        /// </summary>
        public async Task CreateGatewaycallWithActivityWithFailedReason(string callingEndpointSipUri,
                                                                        string dialedSipUriWashed,
                                                                        string dialedSipUriRaw,
                                                                        string endpointDisplayname,
                                                                        string sessionId,
                                                                        string endReason,
                                                                        DateTimeOffset? initiated = null)
        {
            // Intentionally do not set activity.GatewayCallId here - because we did not manage to get that far in the process!!!
            GatewayCallActivity activity = new()
            {
                TenantId = "unknown-tenant-id",
                GatewayCallId = null,
                Caller = callingEndpointSipUri,
                DialedUri = dialedSipUriWashed,
                DialedUriRaw = dialedSipUriRaw,
                EndpointDisplayName = endpointDisplayname,
                InitiatedAt = initiated ?? System.DateTimeOffset.UtcNow,
                ActualStartAt = System.DateTimeOffset.UtcNow,
                ActualEndAt = System.DateTimeOffset.UtcNow,
                SessionId = sessionId,
                EndReason = endReason
            };

            await Save_gatewaycallActivity_withAutomergeAgainstExistingRow(activity);
        }

        /// <summary>
        /// Returns true only when exactly one activity row was updated; an unknown Id gives false.
        /// </summary>
        public async Task<bool> UpdateGatewaycallactivityWithMediahostname(string gatewaycallactivityId, string mediahostname, DateTimeOffset? actualStartAt)
        {
            using IDbConnection connection = DbConnectionFactory.GetDbConnection();
            int rowsupdated = await connection.ExecuteAsync(_sqlUpdateGatewaycallactivityWithMediahostname, new
            {
                Id = gatewaycallactivityId,
                Mediahostname = mediahostname,
                ActualStartAt = actualStartAt
            });
            return rowsupdated == 1;
        }

        /// <summary>
        /// Marks an activity as ended at the current UTC time from the application clock. With
        /// onlyIfNotEndedYet the guarded statement is used, so an activity that has already ended
        /// returns false and keeps its first reason and end time. Without it, any earlier values
        /// are overwritten.
        /// </summary>
        public async Task<bool> UpdateGatewaycallactivityAsEnded(string gatewaycallactivityId, string endreason, bool onlyIfNotEndedYet = false)
        {
            string sql = onlyIfNotEndedYet ? _sqlUpdateGatewaycallactivityWithEndreasonIfNotAlreadyEnded : _sqlUpdateGatewaycallactivityWithEndreason;
            using IDbConnection connection = DbConnectionFactory.GetDbConnection();
            int rowsupdated = await connection.ExecuteAsync(sql, new
            {
                Id = gatewaycallactivityId,
                EndReason = endreason,
                ActualEndAt = System.DateTimeOffset.UtcNow
            });
            return rowsupdated == 1;
        }

        /// <summary>
        /// This will merge into the existing row any fields in newItem that that are null. This allows us to update a call in increments over several calls to API
        /// </summary>
        /// <param name="oldItem">The item that missing values will be taken from</param>
        /// <param name="newItem"></param>
        private void MergeChanges(GatewayCallActivity oldItem, GatewayCallActivity newItem)
        {
            // When either item is null, nothing is merged. Fields are taken from oldItem only
            // where newItem holds null, so a value set in newItem always wins.
            // EndpointDisplayName, CallDetails, DualScreen and ConnectGo are not merged, so the
            // upsert writes whatever newItem holds for them.
            if (newItem != null && oldItem != null)
            {
                // Take the nullables firsts
                newItem.ActualEndAt = newItem.ActualEndAt == null ? oldItem.ActualEndAt : newItem.ActualEndAt;
                newItem.ActualStartAt = newItem.ActualStartAt == null ? oldItem.ActualStartAt : newItem.ActualStartAt;

                newItem.Caller = newItem.Caller ?? oldItem.Caller;
                newItem.EndReason = newItem.EndReason ?? oldItem.EndReason;
                newItem.GatewayCallId = newItem.GatewayCallId ?? oldItem.GatewayCallId;
                newItem.InitiatedAt = newItem.InitiatedAt == null ? oldItem.InitiatedAt : newItem.InitiatedAt;
                newItem.Mediahostname = newItem.Mediahostname ?? oldItem.Mediahostname;
                newItem.SessionId = newItem.SessionId ?? oldItem.SessionId;
                newItem.UsedCommonDialUri = newItem.UsedCommonDialUri;
                newItem.TenantId = newItem.TenantId ?? oldItem.TenantId;
                newItem.MeetingTypeIdentifier = newItem.MeetingTypeIdentifier ?? oldItem.MeetingTypeIdentifier;
                newItem.MeetingId = newItem.MeetingId ?? oldItem.MeetingId;
                newItem.MeetingPassword = newItem.MeetingPassword ?? oldItem.MeetingPassword;
                newItem.MeetingURL = newItem.MeetingURL ?? oldItem.MeetingURL;
                newItem.DialedUri = newItem.DialedUri ?? oldItem.DialedUri;
                newItem.DialedUriRaw = newItem.DialedUriRaw ?? oldItem.DialedUriRaw;
            }
        }

        public async Task<GatewayCallActivity> Get_gatewaycallActivity_byId(string gatewaycallactivityId)
        {
            using IDbConnection connection = DbConnectionFactory.GetDbConnection();
            // Returns null when no activity has the Id.
            return await connection.QueryFirstOrDefaultAsync<GatewayCallActivity>(_sqlGetGatewaycallActivityById, new
            {

                Id = gatewaycallactivityId

            });
        }

        /// <summary>
        /// Completed CONNECT gateway call activities for a tenant, for CDR sync. Only ended rows; see query for floor / row-count filters.
        /// </summary>
        public async Task<List<GatewayCallActivityCdrModel>> GetCompletedGatewaycallActivitiesForCdr(string tenantId, int maxRows, DateTimeOffset? modifiedAtAfter = null)
        {
            // A maxRows of zero or less falls back to 500, and larger values are capped at 5000.
            // For example, 0 gives 500, 200 gives 200 and 9000 gives 5000.
            int limit = maxRows <= 0 ? 500 : System.Math.Min(maxRows, 5000);
            using IDbConnection connection = DbConnectionFactory.GetDbConnection();
            // A null modifiedAtAfter applies no floor. Otherwise only rows modified strictly after
            // it are returned, oldest modification first.
            IEnumerable<GatewayCallActivityCdrModel> rows = await connection.QueryAsync<GatewayCallActivityCdrModel>(_sqlGetCompletedGatewaycallActivitiesForCdr, new
            {
                TenantId = tenantId,
                ModifiedAtAfter = modifiedAtAfter,
                Limit = limit
            });
            return rows.ToList();
        }

        /// <summary>
        /// Returns up to maxRows activities of a tenant, ordered by gateway call id and then
        /// activity id.
        /// </summary>
        public async Task<List<GatewayCallActivity>> Get_gatewaycallActivities_byTenantid_lastX(string tenantId, int maxRows = 500)
        {
            // maxRows is formatted as an integer, so the default produces "LIMIT 500".
            string sql = _sqlGetGatewaycallactivityByTenantidLastX.Replace("[MAX_ROWS_TO_RETURN]", maxRows.ToString());
            using (IDbConnection connection = DbConnectionFactory.GetDbConnection())
            {
                IEnumerable<GatewayCallActivity> rows = await connection.QueryAsync<GatewayCallActivity>(sql, new
                {

                    TenantId = tenantId

                });

                // Falls back to an empty list, so callers never receive null.
                return rows == null ? new List<GatewayCallActivity>() : rows.ToList();
            }
        }

        /// <summary>
        /// Mediahostnames are the id's that the phones has set as their name so that the system is able to find them. When deploying a dsfc then the mediahostname will be set to the
        /// servers hostname - which is probably wrong - so they this can be corrected!
        /// </summary>
        /// <param name="oldMachinename"></param>
        /// <param name="newHostname"></param>
        /// <returns></returns>
        public async Task<int> TryRename_mediahostnameInGatewaycallactivity(string oldMachinename, string newHostname)
        {
            using IDbConnection connection = DbConnectionFactory.GetDbConnection();
            {
                // Returns how many activity rows carried the old name and were renamed.
                return await connection.ExecuteAsync(sql_rename_gatewaycallActivity_mediahostname, new
                {
                    newname = newHostname,
                    oldname = oldMachinename
                });
            }
        }

        public async Task<List<GatewayCallActivity>> GetActiveCallsessions()
        {
            using IDbConnection connection = DbConnectionFactory.GetDbConnection();
            {
                // Covers all tenants; the only filter is a missing end time.
                return (await connection.QueryAsync<GatewayCallActivity>(_sqlGetActiveCallsession)).ToList();
            }
        }

        /// <summary>
        /// Delete gatewaycalls are old enough
        /// </summary>
        /// <param name="olderThan">How many days ago planned end can be</param>
        /// <returns></returns>
        public async Task<int> Prune_oldGatewaycalls(TimeSpan olderThan)
        {
            DateTime before = DateTime.UtcNow.Subtract(olderThan);
            var deletedparams = new { ended = before.ToUniversalTime() };
            using IDbConnection connection = DbConnectionFactory.GetDbConnection();
            {
                // Returns the number of gateway calls deleted by the five-day, no-activity rule
                // written in the SQL.
                return await connection.ExecuteAsync(_sqlPruneOldGatewaycallsThatHasNoCallsessions, deletedparams);
            }
        }

        /// <summary>
        /// Delete callsessions that is older than alloweed
        /// </summary>
        /// <param name="olderThan">How long ago activity ended</param>
        /// <returns></returns>
        public async Task<int> Prune_ongoingGatewaycallactivities(TimeSpan olderThan)
        {
            // For example, an olderThan of 30 days deletes activities that ended 30 or more days
            // before now. Rows still running are kept, however old they are.
            DateTimeOffset before = DateTimeOffset.UtcNow.Subtract(olderThan);
            using IDbConnection connection = DbConnectionFactory.GetDbConnection();
            {
                return await connection.ExecuteAsync(_sqlPruneOldOngoingCallsessions, new
                {
                    endedBefore = before
                });
            }
        }

        /// <summary>
        /// Delete hearbeats entries older than X
        /// </summary>
        /// <param name="maxAge"></param>
        /// <returns></returns>
        public async Task PurgeOldHeartbeats(TimeSpan maxAge)
        {

            using IDbConnection db = DbConnectionFactory.GetDbConnection();

            // The cutoff is now minus maxAge; for example, two hours removes heartbeats created
            // more than two hours ago.
            await db.ExecuteAsync(sql_deleteOldHeartbeats, new
            {
                deleteolderthan = System.DateTime.UtcNow.Add(-maxAge)

            });
        }

        /// <summary>
        /// Removes the test tenant's data: first the activities linked to its gateway calls, then
        /// the gateway calls. The order matters because the first statement finds activities
        /// through the tenant's gateway call rows, which the second statement deletes. Each delete
        /// runs on its own connection, with no transaction between them.
        /// </summary>
        public void Delete_allUnittestCalls(string integrationtestsTenantid = "UnitestCustomer1")
        {
            const string deleteActivitySql = @"delete from synergyconnect.gatewaycallactivity where gatewaycallid in (select id from synergyconnect.gatewaycalls where tenantid=@unittestTenantID)";
            {
                using IDbConnection conn = DbConnectionFactory.GetDbConnection();
                conn.Open();
                conn.Execute(deleteActivitySql, new
                {
                    unittestTenantID = integrationtestsTenantid
                });
            }

            const string deleteGatewaySql = @"delete from synergyconnect.gatewaycalls where tenantid=@unittestTenantID";
            {
                using IDbConnection conn = DbConnectionFactory.GetDbConnection();
                conn.Open();
                conn.Execute(deleteGatewaySql, new
                {
                    unittestTenantID = integrationtestsTenantid
                });
            }
        }

        public async Task<List<GatewayCallActivity>> GetAllGatewayactivitycallsFromUnitests(string integrationtestsTenantid = "UnitestCustomer1")
        {
            // Reuses the tenant activity query with its default cap of 500 rows.
            return await Get_gatewaycallActivities_byTenantid_lastX(integrationtestsTenantid);
        }

        /// <summary>
        /// Runs the same two deletes, in the same order, as Delete_allUnittestCalls.
        /// </summary>
        public void Delete_allUnittestCallsForSpecificMachine(string integrationtestsTenantid = "UnitestCustomer1")
        {
            const string deleteActivitySql = @"delete from synergyconnect.gatewaycallactivity where gatewaycallid in (select id from synergyconnect.gatewaycalls where tenantid=@unittestTenantID)";
            {
                using IDbConnection conn = DbConnectionFactory.GetDbConnection();
                conn.Open();
                conn.Execute(deleteActivitySql, new
                {
                    unittestTenantID = integrationtestsTenantid
                });
            }

            const string deleteGatewaySql = @"delete from synergyconnect.gatewaycalls where tenantid=@unittestTenantID";
            {
                using IDbConnection conn = DbConnectionFactory.GetDbConnection();
                conn.Open();
                conn.Execute(deleteGatewaySql, new
                {
                    unittestTenantID = integrationtestsTenantid
                });
            }
        }
    }
}
