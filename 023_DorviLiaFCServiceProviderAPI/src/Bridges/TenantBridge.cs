/*
 * Service-provider tenant operations sit between request payloads and the FightClubRepo
 * repository, turning payloads into repository calls and repository views into response payloads.
 * CreateTenant first looks the tenant up by contract id. An existing tenant is updated with a
 * fresh client secret. Otherwise a new tenant is inserted and a compact tenant id is generated for
 * it, and the tenant is deleted again if that fails. The plaintext secret is returned only in the
 * response, and the repository receives only its hash. The other public methods update by tenant
 * id, toggle the active flag, delete, and page through tenants created from a given UTC time.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using NpgsqlTypes;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.ApplianceSetup.Configfiles;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.FC.Database;
using DorviLia.FC.Library;
using DorviLia.FC.Library.Helpers;
using DorviLia.FC.Library.Models;
using DorviLia.FC.ServiceProviderAPI.Controllers;
using DorviLia.FC.ServiceProviderAPI.Helpers;
using DorviLia.FC.ServiceProviderAPI.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ApplicationException = DorviLia.FC.ServiceProviderAPI.Helpers.ApplicationException;

namespace DorviLia.FC.ServiceProviderAPI.Bridges
{
    /// <summary>
    /// Maps Payloads to Objects, deals with database and sends back a response
    /// </summary>
    public class TenantBridge
    {
        private Models.Config Config;

        private readonly Microsoft.Extensions.Logging.ILogger<TenantBridge> _logger;

        private ISynergyConnectRepository FightClubRepo;

        private RandomNumberGeneratorService RandomNumberGeneratorService;

        /// <summary>
        /// Stores the supplied configuration, repository, secret generator and logger, with no null
        /// checks.
        /// </summary>
        public TenantBridge(Models.Config config, ISynergyConnectRepository fightClubRepo, RandomNumberGeneratorService randomNumberGeneratorService, ILogger<TenantBridge> logger)
        {
            Config = config;
            FightClubRepo = fightClubRepo;
            RandomNumberGeneratorService = randomNumberGeneratorService;
            _logger = logger;
        }

        /// <summary>
        /// Create new tenant to the FightClub
        /// </summary>
        /// <param name="requestPayload"></param>
        /// <returns></returns>
        public async Task<TenantResponsePayload> CreateTenant(TenantRequestPayload requestPayload)
        {
            string? existingTenantId = await FightClubRepo.ServiceProviderTenantWithContractIdExists(requestPayload.ContractId);
            // The secret is generated before branching so that both the update and the insert
            // paths hash the same value and return it in plaintext to the caller.
            var clientSecret = RandomNumberGeneratorService.CreateClientSecret();

            // if tenant exists with same Contract Id, update it :)
            if (!string.IsNullOrEmpty(existingTenantId))
            {
                _logger.JalviviaInformation($"Tenant with Contract Id {requestPayload.ContractId} exists, trying to update. Yes, it is interesting design?!");
                var tenantResponsePayload = await UpdateTenantByContractId(requestPayload, clientSecret);

                return tenantResponsePayload;
            }

            // Insert new service provider tenant
            var tenantView = await FightClubRepo.InsertServiceProviderTenant(requestPayload.CustomerName, requestPayload.ContractId, requestPayload.Active ?? true, Hashing.CreateHashString(clientSecret));
            TenantResponsePayload? responsePayload = null;
            if (tenantView != null)
            {
                // The response is built before the compact id exists because the compact id is
                // filled in afterwards, at the end of this branch.
                responsePayload = new TenantResponsePayload(tenantView.TenantId, clientSecret, tenantView.Active);

                // Create CompactTenantId
                var compactTenantId = await CreateAndInsertCompactTenantId(tenantView.TenantId, requestPayload.CustomerName);
                if (string.IsNullOrEmpty(compactTenantId))
                {
                    // without a compactTenantId the tenant is unusable, so delete the tenant in such case
                    await FightClubRepo.DeleteServiceProviderTenant(tenantView.TenantId);
                    throw new ApplicationException("Internal server error");
                }
                responsePayload.CompactTenantId = compactTenantId;
            }
            else
            {
                throw new ApplicationException("Internal server error");
            }

            return responsePayload;
        }

        /// <summary>
        /// Tries to create unique compactTenantId , otherwise increments length recursively
        /// Recursion is not done into the method CreateShortIdFromTenantNameAndRandomString because the same tenantName could result
        /// in a compactTenantId that already exists in the database. Same tenantName with a different random strn
        /// </summary>
        /// <param name="tenantId"></param>
        /// <param name="customerName"></param>
        /// <returns></returns>
        private async Task<string?> CreateAndInsertCompactTenantId(string tenantId, string customerName)
        {
            int minLength = 5;
            int maxLength = 10;

            for (int randomStringLength = minLength; randomStringLength <= maxLength; randomStringLength++)
            {
                const int attemptsPerLength = 10;

                for (int attempt = 0; attempt < attemptsPerLength; attempt++)
                {
                    string compactTenantId = Helpers.Helpers.CreateShortIdFromTenantNameAndRandomString(customerName, _logger, randomStringLength);

                    if (string.IsNullOrEmpty(compactTenantId))
                    {
                        _logger.JalviviaError($"Failed to generate compactTenantId for tenant with ID {tenantId} for the customer {customerName}");
                        return null;
                    }

                    // A candidate is only inserted after this lookup reports it unused; a
                    // collision simply consumes one attempt at the current length.
                    bool exists = await FightClubRepo.ServiceProviderTenantWithCompactIdExists(compactTenantId);

                    if (!exists)
                    {
                        await FightClubRepo.InsertServiceProviderAutoCompactTenantId(tenantId, compactTenantId);
                        return compactTenantId;
                    }
                }
            }

            // Reached only after all 60 candidates collided; the caller treats the null result as
            // fatal and deletes the tenant.
            _logger.JalviviaError($"Failed to generate unique compactTenantId for tenant with ID {tenantId} for the customer {customerName} " +
                $"after trying random string lengths from {minLength} to {maxLength}");

            return null;
        }

        /// <summary>
        /// Update existing tenant to the FightClub
        /// </summary>
        /// <param name="requestPayload"></param>
        /// <returns></returns>
        private async Task<TenantResponsePayload?> UpdateTenantByContractId(TenantRequestPayload requestPayload, string secret)
        {
            TenantResponsePayload? responsePayload = null;

            var tenantView = await FightClubRepo.UpdateServiceProviderTenantByContractId(requestPayload.CustomerName,
                requestPayload.ContractId,
                requestPayload.Active ?? false,
                Hashing.CreateHashString(secret));

            // The response carries the new plaintext secret, but not a compact tenant id, because
            // this path never generates one.
            responsePayload = new TenantResponsePayload(tenantView.TenantId, secret, tenantView.Active);

            return responsePayload;
        }

        /// <summary>
        /// Update existing tenant
        /// </summary>
        /// <param name="requestPayload"></param>
        /// <returns></returns>
        public async Task<TenantBaseResponsePayload?> UpdateTenantByTenantId(TenantRequestPayload requestPayload)
        {
            TenantBaseResponsePayload? responsePayload = null;
            var tenantViewOld = await FightClubRepo.GetServiceProviderTenantByTenantId(requestPayload.TenantId);

            if (tenantViewOld != null)
            {
                var tenantView = await FightClubRepo.UpdateServiceProviderTenantByTenantId(requestPayload.TenantId, requestPayload.CustomerName ?? tenantViewOld.CustomerName,
                requestPayload.ContractId ?? tenantViewOld.ContractId,
                requestPayload.Active ?? tenantViewOld.Active, tenantViewOld.ClientSecret.ClientSecret);

                if (tenantView != null)
                {
                    responsePayload = new TenantBaseResponsePayload(tenantView.Id, tenantView.TenantId, tenantView.CustomerName, tenantView.ContractId, tenantView.Active, tenantView.CreatedAt_utc, tenantView.ModifiedAt_utc);
                }
            }

            return responsePayload;    
        }

        /// <summary>
        /// Activate or deactivate existing tenant
        /// </summary>
        /// <param name="requestPayload"></param>
        /// <param name="activate">true to activate, false to deactivate</param>
        /// <returns></returns>
        public async Task<string?> ActivateOrDeactivateTenant(TenantRequestPayload requestPayload, bool activate)
        {
            string? responsePayload = null;

            var tenantView = await FightClubRepo.SetServiceProviderTenantActiveState(requestPayload.TenantId, activate);

            if (tenantView != null)
            {
                responsePayload = activate ? $"Tenant with Id {requestPayload.TenantId} is activated!" : $"Tenant with Id {requestPayload.TenantId} is deactivated!";
            }

            return responsePayload;
        }

        /// <summary>
        /// Delete tenant
        /// </summary>
        /// <param name="requestPayload"></param>
        /// <returns></returns>
        public async Task<string?> DeleteTenant(TenantRequestPayload requestPayload)
        {
            // The confirmation is returned without inspecting any result from the delete call.
            await FightClubRepo.DeleteServiceProviderTenant(requestPayload.TenantId);
            return $"Tenant with id {requestPayload.TenantId} is deleted.";
        }

        /// <summary>
        /// Returns one page of tenants from dateFromUtc onward, with limit and offset passed
        /// straight to the repository. A null date or a limit of 0 returns null instead of an empty
        /// list.
        /// </summary>
        public async Task<TenantsListResponse?> GetTenants(DateTime? dateFromUtc, int limit, int offset)
        {

            TenantsListResponse? tenantsList = null;
            if (dateFromUtc == null || limit == 0) 
            {
                 return tenantsList;
            }

            DateTime dateFromUtcNoNull = dateFromUtc.GetValueOrDefault();
            // SpecifyKind only relabels the value and does not convert it, so 10:00 with Kind
            // Local stays 10:00 and is marked Utc.
            dateFromUtcNoNull = DateTime.SpecifyKind(dateFromUtcNoNull, DateTimeKind.Utc);

            var tenants = await FightClubRepo.GetServiceProviderTenantsWithinTimeWindow(dateFromUtcNoNull, limit, offset);
            if (tenants != null)
            {
                // Select is lazy; the mapping runs when AddRange below enumerates it.
                var tenantBaseResponsePayloads = tenants.Select(t => {
                    return new TenantBaseResponsePayload(t.Id, t.TenantId, t.CustomerName, t.ContractId, t.Active, t.CreatedAt_utc, t.ModifiedAt_utc);
                });

                // A non-null repository result always yields a list object, which is empty when
                // the repository returned no rows.
                tenantsList = new TenantsListResponse() { Tenants = [] };
                tenantsList.Tenants.AddRange(tenantBaseResponsePayloads);

                return tenantsList;
            }

            return tenantsList;
        }
    }
}
