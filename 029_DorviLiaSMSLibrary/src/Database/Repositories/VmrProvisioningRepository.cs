/*
 * Reads and upserts VMR provisioning records. Each method opens its own connection from the
 * factory and disposes it before returning, so calls share no transaction.
 */
using System;
using Dapper;
using DorviLia.Appliance.Core.Library;

namespace DorviLia.SMS.Library.Database.Repositories
{
    public class VmrProvisioningRepository
    {
        private readonly IDbConnectionFactory dbConnectionFactory;

        public VmrProvisioningRepository(IDbConnectionFactory dbConnectionFactory)
        {
            this.dbConnectionFactory = dbConnectionFactory;
        }

        /// <summary>
        /// QuerySingleOrDefault returns null when no row matches and throws if more than one row
        /// has the id.
        /// </summary>
        public VmrProvisioning Get(string id)
        {
            using var synergyDbConnection = dbConnectionFactory.GetDbConnection();

            return synergyDbConnection.QuerySingleOrDefault<VmrProvisioning>("SELECT * FROM synergyjoin.vmrprovisionings WHERE Id = @Id", new { Id = id });
        }

        /// <summary>
        /// With several provisionings for a meeting, ordering by created descending returns the
        /// newest.
        /// </summary>
        public VmrProvisioning GetForMeeting(string meetingId)
        {
            using var synergyDbConnection = dbConnectionFactory.GetDbConnection();

            return synergyDbConnection.QueryFirstOrDefault<VmrProvisioning>("SELECT * FROM synergyjoin.vmrprovisionings WHERE meetingid = @meetingid ORDER BY created DESC", new { meetingid = meetingId });
        }

        /// <summary>
        /// This is an upsert on id: an existing row has its meeting, URI, window and MCU columns
        /// replaced. Created and the three status flags are not written, so they keep their table
        /// values.
        /// </summary>
        public void Save(VmrProvisioning vmrProvisioning)
        {
            using var synergyDbConnection = dbConnectionFactory.GetDbConnection();

            var sql = $@"INSERT INTO synergyjoin.vmrprovisionings(id, meetingid, vmruri, provisioningstart, provisioningend, mcuid)
                                  VALUES (@id, @meetingid, @vmruri, @provisioningstart, @provisioningend, @mcuid)
                                  ON CONFLICT (id) DO UPDATE SET meetingid = EXCLUDED.meetingid, vmruri = EXCLUDED.vmruri,
                                  provisioningstart = EXCLUDED.provisioningstart, provisioningend = EXCLUDED.provisioningend, mcuid = EXCLUDED.mcuid";

            synergyDbConnection.Execute(sql, vmrProvisioning);
        }
    }

    public class VmrProvisioning
    {
        public string Id { get; set; }
        public string MeetingId { get; set; }
        public string VmrUri { get; set; }
        public DateTime ProvisioningStart { get; set; }
        public DateTime ProvisioningEnd { get; set; }
        public string McuId { get; set; }

        /// <summary>
        /// These flags are not written by Save, so they come only from the columns that the SELECT
        /// * queries read.
        /// </summary>
        public bool ProvisioningStarted { get; set; }
        public bool IsProvisioned { get; set; }
        public bool IsDeprovisioned { get; set; }
    }
}
