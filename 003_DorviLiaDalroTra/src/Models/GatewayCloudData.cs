/*
 * Models gateway cloud settings for data-annotation validation and Newtonsoft JSON.
 * GatewayCloudData marks its cloud ID, name and API URL as required and nests further entries of
 * its own type. SynergyCloudSecurity and GatewayCloudUserDetail cap each string's length and run
 * StigInputValidation on it; both checks accept null.
 */
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using DorviLia.Validation;

namespace DorviLia.DalroTra.Models;

public class GatewayCloudData
{
    public long Id { get; set; }
    public Guid GatewaySlaveId { get; set; }

    [Required(ErrorMessage = "Cloud Id: This field is required.")]
    [Display(Name = "Cloud Id")]
    public string CloudId { get; set; }

    [Required(ErrorMessage = "Cloud Name: This field is required.")]
    [Display(Name = "Cloud Name")]
    public string CloudName { get; set; }
    public string Latitude { get; set; }
    public string Longitude { get; set; }

    [Required(ErrorMessage = "API Url: This field is required.")]
    [Display(Name = "API Url")]
    public string APIUrl { get; set; }
    public string SPAPIUrl { get; set; }
    public string SPAPIUsername { get; set; }
    public string SPAPIPassword { get; set; }

    [Display(Name = "Partner")]
    public string Partner { get; set; }
    public string PartnerId { get; set; }

    public bool IsSynergyCloud { get; set; }

    public bool IsSelfHosted { get; set; }

    public bool IsPartnerCloud { get; set; }

    /// <summary>
    /// Public field that starts as an empty list; each slave entry is itself a GatewayCloudData
    /// with its own slave list.
    /// </summary>
    public List<GatewayCloudData> GatewaySlaves = new List<GatewayCloudData>();
}

public class SynergyCloudSecurity
{
    [StringLength(256)]
    [StigInputValidation]
    [JsonProperty("gatewayTenantKey")]
    public string GatewayTenantKey { get; set; }

    /// <summary>
    /// The secret may be up to 4096 characters, against 256 for every other string here.
    /// </summary>
    [StringLength(4096)]
    [StigInputValidation]
    [JsonProperty("gatewayTenantSecret")]
    public string GatewayTenantSecret { get; set; }
}

public class GatewayCloudUserDetail
{
    [StringLength(256)]
    [StigInputValidation]
    [JsonProperty("cloudName")]
    public string CloudName { get; set; }

    [StringLength(256)]
    [StigInputValidation]
    [JsonProperty("cloudId")]
    public string CloudId { get; set; }

    /// <summary>
    /// Serialized under the exact name 'APIurl', unlike the camelCase names around it.
    /// </summary>
    [StringLength(256)]
    [StigInputValidation]
    [JsonProperty("APIurl")]
    public string APIUrl { get; set; }

    [StringLength(256)]
    [StigInputValidation]
    [JsonProperty("latitude")]
    public string Latitude { get; set; }

    [StringLength(256)]
    [StigInputValidation]
    [JsonProperty("longitude")]
    public string Longitude { get; set; }
}
