using System.ComponentModel.DataAnnotations;

namespace DorviLia.ConfigV2.Components.ConnectApi;

/// <summary>
/// Editable Connect API credential values used by create/edit dialogs.
/// </summary>
public class ConnectApiCredentialsDraft
{
    /// <summary>
    /// Trims configuration values before persistence.
    /// </summary>
    public void Trim()
    {
        // This throws if any property was set to null; the defaults are empty strings. Validation
        // reads whatever the current values are, so the length and URL checks apply to untrimmed
        // text unless this runs first.
        ApiUrl = ApiUrl.Trim();
        TenantId = TenantId.Trim();
        ClientSecret = ClientSecret.Trim();
    }

    /// <summary>
    /// Connect API base URL.
    /// </summary>
    [Required(ErrorMessage = "URL is required.")]
    [Url(ErrorMessage = "URL must be a valid absolute URL.")]
    [StringLength(2048, ErrorMessage = "URL must be 2048 characters or fewer.")]
    public string ApiUrl { get; set; } = "";

    /// <summary>
    /// Entra tenant used to issue Connect API tokens.
    /// </summary>
    [Required(ErrorMessage = "Tenant ID is required.")]
    [StringLength(256, ErrorMessage = "Tenant ID must be 256 characters or fewer.")]
    public string TenantId { get; set; } = "";

    /// <summary>
    /// Connect API client secret.
    /// </summary>
    [Required(ErrorMessage = "Client Secret is required.")]
    [StringLength(8192, ErrorMessage = "Client Secret must be 8192 characters or fewer.")]
    public string ClientSecret { get; set; } = "";
}
