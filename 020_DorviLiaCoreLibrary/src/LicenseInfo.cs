/*
 * Data holder for a license check: validity, last validation time, optional contract and license
 * expiry, and the license string.
 */
namespace DorviLia.Core.Library;

public class LicenseInfo
{
    public bool IsValid { get; set; }
    public DateTime LastValidation { get; set; }
    public DateTime? ContractExpiresAt { get; set; }
    public DateTime? LicenseExpiresAt { get; set; }
    public string License { get; set; }
}
