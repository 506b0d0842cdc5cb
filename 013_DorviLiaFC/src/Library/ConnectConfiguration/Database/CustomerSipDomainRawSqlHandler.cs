using Dapper;
using Npgsql;
using DorviLia.Appliance.Core.Library;
using DorviLia.FC.Database.TenantConfiguration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;


namespace DorviLia.FC.Library.ConnectConfiguration.Database
{
    /// <summary>
    /// Reads and writes the customer SIP domains of each tenant, with one connection per call. The
    /// timestamp columns are aliased so that Dapper maps them onto CreatedAtUtc and ModifiedAtUtc.
    /// </summary>
    public class CustomerSipDomainRawSqlHandler : ICustomerSipDomainRawSqlHandler
    {
        readonly IDbConnectionFactory _dbConnectionFactory;

        /// <summary>
        /// The columns for the fulll list.
        /// </summary>
        private const string SelectColumnsCustomerSipDomains = "id, createdat_utc CreatedAtUtc, modifiedat_utc ModifiedAtUtc, tenantid, fromsipdomain";

        /// <summary>
        /// Creates a new instance of the customer sip domain raw sql handler.
        /// </summary>
        /// <param name="dbConnectionFactory">Specifies the online connection provider.</param>
        public CustomerSipDomainRawSqlHandler(IDbConnectionFactory dbConnectionFactory)
        {
            //Save the argument
            this._dbConnectionFactory = dbConnectionFactory;
        }


        /// <summary>
        /// Fetches a list of items.
        /// </summary>
        public async Task<List<CustomerSipDomainRow>> FetchAllCustomerSipDomains()
        {
            //Fetch the items with no filter
            using var conn = _dbConnectionFactory.GetDbConnection();
            return (await conn.QueryAsync<CustomerSipDomainRow>(@$"SELECT {SelectColumnsCustomerSipDomains} FROM synergyconnect.tenantsipdomains;")).ToList();
        }


        /// <summary>
        /// Fetches a list of items just for the given tenant.
        /// </summary>
        public async Task<List<CustomerSipDomainRow>> FetchAllCustomerSipDomainsForTenant(string tenantId)
        {
            //Fetch the items of the tenant
            using var conn = _dbConnectionFactory.GetDbConnection();
            return (await conn.QueryAsync<CustomerSipDomainRow>(@$"SELECT {SelectColumnsCustomerSipDomains} FROM synergyconnect.tenantsipdomains WHERE tenantId = @TenantId;", new { TenantId = tenantId })).ToList();
        }


        /// <summary>
        /// Fetches only a single item.
        /// </summary>
        public async Task<CustomerSipDomainRow?> FetchSingleCustomerSipDomain(int? itemId)
        {
            //Fetch the item with the given id or return null if not found
            using var conn = _dbConnectionFactory.GetDbConnection();
            // Returns null when no row has the id. A null itemId never matches, because Id = NULL
            // is not true in SQL.
            return await conn.QuerySingleOrDefaultAsync<CustomerSipDomainRow>(@$"SELECT {SelectColumnsCustomerSipDomains} FROM synergyconnect.tenantsipdomains WHERE Id = @ItemId;", new { ItemId = itemId });
        }



        /// <summary>
        /// Saves an item into the server.
        /// </summary>
        public async Task<CustomerSipDomainRow> InsertCustomerSipDomain(CustomerSipDomainRow row)
        {
            using var conn = _dbConnectionFactory.GetDbConnection();
            // The id column is left out of the insert, so the table supplies it. RETURNING gives
            // back the stored row with that id.
            return await conn.QuerySingleOrDefaultAsync<CustomerSipDomainRow>(@$"INSERT INTO synergyconnect.tenantsipdomains
            (createdat_utc, modifiedat_utc, tenantid, fromsipdomain)
     VALUES (@CreatedAtUtc,@ModifiedAtUtc,@TenantId,@FromSipDomain)
  RETURNING {SelectColumnsCustomerSipDomains}", row);
        }


        /// <summary>
        /// Updates an item already in the server.
        /// </summary>
        /// <param name="row">Specifies the row to update in the server.</param>
        public async Task<CustomerSipDomainRow> UpdateCustomerSipDomain(CustomerSipDomainRow row)
        {
            //Update the item and return it, or null if not found
            using var conn = _dbConnectionFactory.GetDbConnection();
            // Both id and tenantid must match. An id owned by another tenant, or an unknown id,
            // changes nothing and yields null.
            return await conn.QuerySingleOrDefaultAsync<CustomerSipDomainRow>(@$"   UPDATE synergyconnect.tenantsipdomains
      SET fromsipdomain = @FromSipDomain,
          modifiedat_utc = @ModifiedAtUtc
    WHERE id = @Id
      AND tenantid = @TenantId
RETURNING {SelectColumnsCustomerSipDomains}", row);
        }



        /// <summary>
        /// Deletes the given item from the server.
        /// </summary>
        /// <param name="tenantId">Specifies the tenant id owning the item.</param>
        /// <param name="itemId">Specifies the item id.</param>
        /// <returns>Returns true if item was deleted.</returns>
        public async Task<bool> DeleteCustomerSipDomainItem(string tenantId, int itemId)
        {
            using var conn = _dbConnectionFactory.GetDbConnection();
            // Returns true only when a row was removed. An id that belongs to a different tenant
            // gives false.
            return (await conn.ExecuteAsync(@$"DELETE FROM synergyconnect.tenantsipdomains WHERE id = @Id AND tenantid = @TenantId", new { Id = itemId, TenantId = tenantId })) > 0;
        }
    }
}
