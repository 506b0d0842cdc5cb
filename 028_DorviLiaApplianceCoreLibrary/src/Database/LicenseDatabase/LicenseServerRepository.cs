/*
 * Writes license-server records (customers, contracts, API keys and option keys) to the database
 * with Dapper. Each public method opens a connection from the injected factory, runs one
 * parameterised SQL constant, and disposes of the connection when the awaited call finishes. SQL
 * parameters are filled from properties of the passed model whose names match the @ placeholders,
 * so renaming either side breaks that binding. No method returns data or inspects the affected-row
 * count. Nothing shares a transaction, so saving a contract and saving its keys are separate
 * writes.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DorviLia.Appliance.Core.Library.Database.LicenseDatabase.Models;
using Dapper;
using System.Data;

namespace DorviLia.Appliance.Core.Library.Database.LicenseDatabase
{
    public class LicenseServerRepository : ILicenseServerRepository
    {
        IDbConnectionFactory _dbConnectionFactory;

        /// <summary>
        /// Customer.Id has no column here; the customerid value comes from Customer.CustomerId.
        /// </summary>
        private const string _saveCustomer = "INSERT INTO customers\n" +
            "(\n" +
            "  customerid,\n" +
            "  email,\n" +
            "  customername,\n" +
            "  domain,\n" +
            "  customerexternalid,\n" +
            "  country,\n" +
            "  isbetacustomer,\n" +
            "  ispartner,\n" +
            "  owneremail,\n" +
            "  partnertype\n" +
            ")\n" +
            "VALUES\n" +
            "(\n" +
            "  @customerid,\n" +
            "  @email,\n" +
            "  @customername,\n" +
            "  @domain,\n" +
            "  @customerexternalid,\n" +
            "  @country,\n" +
            "  @isbetacustomer,\n" +
            "  @ispartner,\n" +
            "  @owneremail,\n" +
            "  @partnertype\n" +
            ")";

        /// <summary>
        /// Changes only value, on the row matched by both key and contractid. If no row matches,
        /// the statement affects nothing and the call still completes normally.
        /// </summary>
        private const string _updateOptionKey = "UPDATE optionkeys\n" +
            "SET value = @value\n" +
            "WHERE\n" +
            "  key = @key\n" +
            "AND\n" +
            "  contractid = @contractid";

        /// <summary>
        /// Overwrites only the expiry, length, purchase order reference and contract type.
        /// Activation, revocation and gateway columns keep their stored values.
        /// </summary>
        private const string _updateContract = "UPDATE contracts\n" +
            "SET\n" +
            "  expiredate = @expiredate,\n" +
            "  contractlengthdays = @contractlengthdays,\n" +
            "  purchaseorderreference = @purchaseorderreference,\n" +
            "  contracttype = @contracttype\n" +
            "WHERE contractid = @contractid";

        /// <summary>
        /// The column list mirrors OptionsKeys. ExpireDate is nullable there, so a key without an
        /// expiry is written as NULL.
        /// </summary>
        private const string _saveOptionKey = "INSERT INTO optionkeys\n" +
            "(\n" +
            "    key,\n" +
            "    contractid,\n" +
            "    value,\n" +
            "    expiredate,\n" +
            "    isrevoked,\n" +
            "    createddate\n" +
            ")\n" +
            "VALUES\n" +
            "(\n" +
            "    @key,\n" +
            "    @contractid,\n" +
            "    @value,\n" +
            "    @expiredate,\n" +
            "    @isrevoked,\n" +
            "    @createddate\n" +
            ")";

        /// <summary>
        /// Only the contract id and the key are inserted. The heartbeat and last-request properties
        /// of ApiKeys are not written.
        /// </summary>
        private const string _saveApiKeySQL = "INSERT INTO apikeys\n" +
            "(\n" +
            "    contractid,\n" +
            "    apikey\n" +
            ")\n" +
            "VALUES\n" +
            "(\n" +
            "   @contractid,\n" +
            "   @apikey\n" +
            ")";

        /// <summary>
        /// Inserts the contract including the gatewaycloud* id, tenant and secret. Contracts
        /// properties not listed here, such as Id, QuiteId, MachineIdChanges, HasClusterLicense and
        /// the certificate fields, are not written by this insert.
        /// </summary>
        private const string _saveContractSQL = "INSERT INTO contracts\n" +
            "(\n" +
            "  customerid,\n" +
            "  contracttype,\n" +
            "  licensetype,\n" +
            "  partnercustomerid,\n" +
            "  contractid,\n" +
            "  expiredate,\n" +
            "  isactivated,\n" +
            "  contractlengthdays,\n" +
            "  isrevoked,\n" +
            "  comment,\n" +
            "  createddate,\n" +
            "  activateddate,\n" +
            "  purchaseorderreference,\n" +
            "  orderid,\n" +
            "  allowedmachineidchanges,\n" +
            "  iseligiblefordirectsupport,\n" +
            "  pricelist,\n" +
            "  gatewaytype,\n" +
            "  gatewaycloudid,\n" +
            "  gatewaycloudtenantid,\n" +
            "  gatewaycloudsecret\n" +
            ")\n" +
            "VALUES\n" +
            "(\n" +
            "   @customerid,\n" +
            "   @contracttype,\n" +
            "   @licensetype,\n" +
            "   @partnercustomerid,\n" +
            "   @contractid,\n" +
            "   @expiredate,\n" +
            "   @isactivated,\n" +
            "   @contractlengthdays,\n" +
            "   @isrevoked,\n" +
            "   @comment,\n" +
            "   @createddate,\n" +
            "   @activateddate,\n" +
            "   @purchaseorderreference,\n" +
            "   @orderid,\n" +
            "   @allowedmachineidchanges,\n" +
            "   @iseligiblefordirectsupport,\n" +
            "   @pricelist,\n" +
            "   @gatewaytype,\n" +
            "   @gatewaycloudid,\n" +
            "   @gatewaycloudtenantid,\n" +
            "   @gatewaycloudsecret\n" +
            ")";

        public LicenseServerRepository(IDbConnectionFactory dbConnectionFactory)
        {
            this._dbConnectionFactory = dbConnectionFactory;
        }
        /// <summary>
        /// Runs the insert once, taking the @ values from the contract's properties.
        /// </summary>
        public async Task SaveContract(Contracts contract)
        {
            using (IDbConnection connection = this._dbConnectionFactory.GetDbConnection())
            {
                await connection.ExecuteAsync(LicenseServerRepository._saveContractSQL, (object)contract);
            }
        }

        public async Task SaveApiKey(ApiKeys apiKey)
        {
            using (IDbConnection connection = this._dbConnectionFactory.GetDbConnection())
            {
                await connection.ExecuteAsync(LicenseServerRepository._saveApiKeySQL, (object)apiKey);
            }
        }

        /// <summary>
        /// Dapper treats an enumerable parameter as a batch and runs the insert once per list
        /// element. All keys therefore go through one connection, but as separate statements with
        /// no shared transaction.
        /// </summary>
        public async Task SaveOptionKeys(List<OptionsKeys> optionKey)
        {
            using (IDbConnection connection = this._dbConnectionFactory.GetDbConnection())
            {
                await connection.ExecuteAsync(LicenseServerRepository._saveOptionKey, (object)optionKey);
            }
        }

        /// <summary>
        /// Only Key, ContractId and Value from the passed model influence this update.
        /// </summary>
        public async Task UpdateOptionKey(OptionsKeys option)
        {
            using (IDbConnection connection = this._dbConnectionFactory.GetDbConnection())
            {
                await connection.ExecuteAsync(LicenseServerRepository._updateOptionKey, (object)option);
            }
        }

        /// <summary>
        /// The row is chosen by ContractId, so that property must already hold the stored
        /// contract's id.
        /// </summary>
        public async Task UpdateContract(Contracts contracts)
        {
            using (IDbConnection connection = this._dbConnectionFactory.GetDbConnection())
            {
                await connection.ExecuteAsync(LicenseServerRepository._updateContract, (object)contracts);
            }
        }

        /// <summary>
        /// Runs the customer insert once with the customer's properties as parameters.
        /// </summary>
        public async Task SaveCustomer(Customer customer)
        {
            using (IDbConnection connection = this._dbConnectionFactory.GetDbConnection())
            {
                await connection.ExecuteAsync(LicenseServerRepository._saveCustomer, (object)customer);
            }
        }
    }
}
