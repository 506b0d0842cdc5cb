/*
 * Checks a tenant's client secret by hashing the supplied value with Hashing.CreateHashString and
 * comparing it to the hash stored on the tenant fetched from ISynergyConnectRepository. A missing
 * tenant or a missing stored secret returns false rather than raising an error.
 */
using Microsoft.Extensions.Logging;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.FC.Database;
using DorviLia.FC.Library.Helpers;
using DorviLia.FC.Library.Models;

namespace DorviLia.FC.ProvisioningAPI.Authentication
{
    public class ClientSecretValidator : IClientSecretValidator
    {
        private ISynergyConnectRepository _synergyConnectRepository;
        private ILogger<ClientSecretValidator> _logger;

        public ClientSecretValidator(ISynergyConnectRepository fightClubRepo, ILogger<ClientSecretValidator> logger)
        {
            _synergyConnectRepository = fightClubRepo;
            _logger = logger;
        }

        public async Task<bool> ClientSecretIsValid(string clientSecret, string tenantId)
        {
            try
            {
                var tenant = await _synergyConnectRepository.GetServiceProviderTenantByTenantId(tenantId);

                if (tenant?.ClientSecret is null)
                {
                    return false;
                }

                var validateHash = Hashing.CreateHashString(clientSecret);

                // Plain string equality on hash strings, so the stored value must have been made
                // with the same hashing and text format.
                if(!validateHash.Equals(tenant.ClientSecret.ClientSecret))
                {
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                _logger.JalviviaError($"Could not validate Client secret for tenant with id  {tenantId}, {e}");
                // Repository or hashing failures are logged with the tenant id and surfaced as a
                // generic error.
                throw new ApplicationException("Internal server error");
            }
        }
    }
}
