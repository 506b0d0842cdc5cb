/*
 * Holds the settings for the join-by-ID feature: Graph credentials, the calendar groups to read,
 * the proxy for the provisioning API, and sizes and intervals for calendar sync, queues, batching
 * and data retention. IsValid performs a minimal readiness check, and Equals compares every field,
 * which lets two loaded configurations be compared for changes.
 */
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Core.Integrations;

namespace DorviLia.JoinById;

public class JoinByIdConfig: IEquatable<JoinByIdConfig>
{
    public MicrosoftGraphApiClientOptions GraphApiCredentials;
    public List<string> CalendarGroupIds = [];
    public System.Net.WebProxy PapiProxy;
    public int CalendarSyncThreads;
    public int CalendarSyncMaxBodySizeBytes;
    public int CalendarSyncWindowSizeHours;
    public int CalendarSyncWindowRefreshIntervalHours;
    public int CalendarUpdateQueueMaxSize;
    public int ProvisioningQueueMaxSize;
    public int ProvisioningBatchIntervalMs;
    public int ProvisioningBatchSize;
    public int DataRetentionDays;
    public bool DisableDashboard;

    public bool IsValid()
    {
        // At least one calendar group is required, because without one the group sync has nothing
        // to read.
        if (CalendarGroupIds.Count == 0)
        {
            return false;
        }

        // The null-conditional operators make a missing GraphApiCredentials object fail the check
        // instead of throwing. The numeric fields and the proxy are not checked here.
        if (
                string.IsNullOrEmpty(GraphApiCredentials?.ClientId) ||
                string.IsNullOrEmpty(GraphApiCredentials?.TenantId) ||
                string.IsNullOrEmpty(GraphApiCredentials?.ClientSecret)
        )
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Only to be used in unit tests
    /// </summary>
    public static JoinByIdConfig CreateWithDefaultsForTests()
    {
        // Only numeric defaults are set here; CalendarGroupIds stays empty and GraphApiCredentials
        // stays null, so IsValid returns false for this object unless a test fills those in.
        var defaultConfig = new JoinByIdConfig();
        defaultConfig.CalendarSyncMaxBodySizeBytes = 1_048_576; // 1MB
        defaultConfig.CalendarSyncWindowSizeHours = 12;
        defaultConfig.CalendarSyncWindowRefreshIntervalHours = 6;
        defaultConfig.CalendarUpdateQueueMaxSize = 1000;
        defaultConfig.ProvisioningQueueMaxSize = 1000;
        defaultConfig.CalendarSyncThreads = 4;
        defaultConfig.ProvisioningBatchIntervalMs = 1000;
        defaultConfig.ProvisioningBatchSize = 1000;
        defaultConfig.DataRetentionDays = 7;
        return defaultConfig;
    }

    public bool Equals(JoinByIdConfig other)
    {
        if (other == null)
        {
            return false;
        }

        // SequenceEqual depends on order, so the same group IDs listed in a different order make
        // two configurations unequal.
        var sequenceEqual = CalendarGroupIds.SequenceEqual(other.CalendarGroupIds);
        return sequenceEqual &&
               CalendarSyncThreads == other.CalendarSyncThreads &&
               CalendarSyncMaxBodySizeBytes == other.CalendarSyncMaxBodySizeBytes &&
               CalendarSyncWindowSizeHours == other.CalendarSyncWindowSizeHours &&
               CalendarSyncWindowRefreshIntervalHours == other.CalendarSyncWindowRefreshIntervalHours &&
               CalendarUpdateQueueMaxSize == other.CalendarUpdateQueueMaxSize &&
               ProvisioningQueueMaxSize == other.ProvisioningQueueMaxSize &&
               ProvisioningBatchIntervalMs == other.ProvisioningBatchIntervalMs &&
               ProvisioningBatchSize == other.ProvisioningBatchSize &&
               DataRetentionDays == other.DataRetentionDays &&
               DisableDashboard == other.DisableDashboard &&
               WebProxyComparer.Instance.Equals(PapiProxy, other.PapiProxy) &&
               GraphApiCredentials.Equals(other.GraphApiCredentials);
    }
}
