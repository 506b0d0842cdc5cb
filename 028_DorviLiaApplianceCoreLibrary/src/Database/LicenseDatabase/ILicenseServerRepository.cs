/*
 * Declares asynchronous save and update operations for license contracts, API keys, option keys
 * and customers; option keys are saved as a whole list at once.
 */
using DorviLia.Appliance.Core.Library.Database.LicenseDatabase.Models;

namespace DorviLia.Appliance.Core.Library.Database.LicenseDatabase;

public interface ILicenseServerRepository
{
    Task SaveContract(Contracts contract);
    Task SaveApiKey(ApiKeys apiKey);
    Task SaveOptionKeys(List<OptionsKeys> optionKey);
    Task UpdateOptionKey(OptionsKeys options);
    Task UpdateContract(Contracts contracts);
    Task SaveCustomer(Customer customer);
}
