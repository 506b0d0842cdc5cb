/*
 * Validates and stores license API keys. Keys are trimmed first, cheap checks run locally, and the
 * key is handed to an ILicenseApiKeyValidator only when those pass. A key is written to the store
 * only after validation succeeds.
 */
namespace DorviLia.Appliance.Core.Library.Config;

public class LicenseApiKeyService : ILicenseApiKeyService
{
    private readonly ILicenseApiKeyStore _store;
    private readonly ILicenseApiKeyValidator _validator;

    public LicenseApiKeyService(ILicenseApiKeyStore store, ILicenseApiKeyValidator validator)
    {
        _store = store;
        _validator = validator;
    }

    public string? GetCurrentApiKey()
    {
        return _store.GetApiKey();
    }

    /// <summary>
    /// For example, "  abc  " is validated as "abc". A whitespace-only key fails as "required". The
    /// 2048 limit applies after trimming, and both checks return before any validator call.
    /// </summary>
    public LicenseApiKeyValidationResult ValidateApiKey(string apiKey)
    {
        var normalizedApiKey = Normalize(apiKey);
        if (string.IsNullOrWhiteSpace(normalizedApiKey))
        {
            return LicenseApiKeyValidationResult.Failure("API key is required.");
        }

        if (normalizedApiKey.Length > 2048)
        {
            return LicenseApiKeyValidationResult.Failure("API key must be 2048 characters or fewer.");
        }

        return _validator.Validate(normalizedApiKey);
    }

    /// <summary>
    /// Trimming twice is harmless. The store is untouched on failure, and on success the
    /// validator's result, including any license, is returned.
    /// </summary>
    public LicenseApiKeyValidationResult SaveApiKey(string apiKey)
    {
        var normalizedApiKey = Normalize(apiKey);
        var validationResult = ValidateApiKey(normalizedApiKey);

        if (!validationResult.IsValid)
        {
            return validationResult;
        }

        _store.SaveApiKey(normalizedApiKey);
        return validationResult;
    }

    /// <summary>
    /// Null becomes an empty string, so the later checks never see null.
    /// </summary>
    private static string Normalize(string apiKey)
    {
        return (apiKey ?? string.Empty).Trim();
    }
}

/// <summary>
/// Carries a validity flag, an error message for failures and, optionally, the license found.
/// </summary>
public sealed class LicenseApiKeyValidationResult
{
    public bool IsValid { get; init; }
    public string ErrorMessage { get; init; } = string.Empty;
    public DorviLia.DalroTra.Models.DorviLiaLicense? License { get; init; }

    /// <summary>
    /// License stays null here.
    /// </summary>
    public static LicenseApiKeyValidationResult Success()
    {
        return new LicenseApiKeyValidationResult { IsValid = true };
    }

    public static LicenseApiKeyValidationResult Success(DorviLia.DalroTra.Models.DorviLiaLicense? license)
    {
        return new LicenseApiKeyValidationResult
        {
            IsValid = true,
            License = license
        };
    }

    public static LicenseApiKeyValidationResult Failure(string errorMessage)
    {
        return new LicenseApiKeyValidationResult
        {
            IsValid = false,
            ErrorMessage = errorMessage
        };
    }
}
