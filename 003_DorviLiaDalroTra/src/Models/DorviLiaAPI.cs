/*
 * Defines the request and response shapes for registering a customer, requesting a license and
 * renewing one. Responses derive from APIResponseBase for status and error text. The V3 license
 * request adds a cluster key, and the V2 and V3 responses list all releases and betas instead of
 * only the latest.
 */
using DorviLia.DalroTra.Enums;
using DorviLia.DalroTra.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace DorviLia.DalroTra.Models;

#region RegisterCustomer

public class RegisterCustomerRequest
{
    public string Email { get; set; }
    public ProductTypeIDs ProductTypeId { get; set; }
}

public class RegisterCustomerResponse : APIResponseBase
{
    public string HumanReadableResponse;
}

#endregion

#region RequestLicense

public class RequestLicenseRequest
{
    public string MachineId;
    public ProductTypeIDs ProductTypeId;
    public int KeyVersion;
    public string SoftwareVersion;
    public bool IncludeBeta;

    /// <summary>
    /// Starts as an empty dictionary, so callers can add usage entries without creating it.
    /// </summary>
    public Dictionary<string, string> LicenseUsage = new Dictionary<string, string>();
}

public class RequestLicenseRequestV3
{
    public string MachineId;
    /// <summary>
    /// This is the only field RequestLicenseRequest lacks.
    /// </summary>
    public string ClusterKey;
    public ProductTypeIDs ProductTypeId;
    public int KeyVersion;
    public string SoftwareVersion;
    public bool IncludeBeta;

    public Dictionary<string, string> LicenseUsage = new Dictionary<string, string>();
}

public class RequestLicenseResponse : APIResponseBase
{
    public string LicenseKey; // license key
    public UpgradeInfo UpgradeInfo { get; set; }
}

/// <summary>
/// Holds a single latest release and beta; UpgradeInfoV2 carries full lists instead.
/// </summary>
public class UpgradeInfo
{
    public ProductTypeIDs ProductType { get; set; }
    public VersionInfo LatestRelease { get; set; } 
    public VersionInfo LatestBeta { get; set; }
}

public class RequestLicenseResponseV2 : APIResponseBase
{
    public string LicenseKey; // license key
    public UpgradeInfoV2 UpgradeInfo { get; set; }
}

/// <summary>
/// Has the same fields as RequestLicenseResponseV2.
/// </summary>
public class RequestLicenseResponseV3 : APIResponseBase
{
    public string LicenseKey; // license key
    public UpgradeInfoV2 UpgradeInfo { get; set; }
}

public class UpgradeInfoV2
{
    public ProductTypeIDs ProductType { get; set; }
    public List<VersionInfo> Releases { get; set; }
    public List<VersionInfo> Betas { get; set; }
}

public class VersionInfo
{
    public string Version { get; set; }
    /// <summary>
    /// Either path may be null for a given version.
    /// </summary>
    public string? InstallerPath { get; set; }
    public string? ReleaseNotesPath { get; set; }
}

#endregion

#region RenewLicense

public class RenewLicenseRequest
{
    public string LicenseKey;
    public string SoftwareVersion;
    public bool IncludeBeta;

    public Dictionary<string, string> LicenseUsage = new Dictionary<string, string>();
}

/// <summary>
/// Has the same fields as RenewLicenseRequest.
/// </summary>
public class RenewLicenseRequestV3
{
    public string LicenseKey;
    public string SoftwareVersion;
    public bool IncludeBeta;

    public Dictionary<string, string> LicenseUsage = new Dictionary<string, string>();
}

public class RenewLicenseResponse : APIResponseBase
{
    public string LicenseKey; // license key
}

#endregion
