/*
 * API key handling is split three ways: a service that gets, validates and saves a key, a
 * standalone validator, and a store.
 */
namespace DorviLia.Appliance.Core.Library.Config;

public interface ILicenseApiKeyService
{
    string GetCurrentApiKey();
    LicenseApiKeyValidationResult ValidateApiKey(string apiKey);
    LicenseApiKeyValidationResult SaveApiKey(string apiKey);
}

public interface ILicenseApiKeyValidator
{
    LicenseApiKeyValidationResult Validate(string apiKey);
}

public interface ILicenseApiKeyStore
{
    string GetApiKey();
    void SaveApiKey(string apiKey);
}
