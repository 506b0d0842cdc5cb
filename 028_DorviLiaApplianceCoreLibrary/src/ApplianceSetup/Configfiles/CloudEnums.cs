namespace DorviLia.Appliance.Core.Library.Cloud;

/// <summary>
/// PLATFORM in the cloud_properties file.
/// </summary>
public enum CloudPlatformsEnum
{
    AZURE
}

/// <summary>
/// CLOUD_ENVIRONMENT in the cloud_properties file.
/// </summary>
public enum CloudEnvironmentsEnum
{
}
