using System;
using System.Collections.Generic;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Core.Integrations.MicrosoftGraph;

namespace DorviLia.SMS.Library;

/// <summary>
/// Holds admin settings as strings. The typed getters parse on every call and fall back to defaults
/// when a key is missing or unreadable.
/// </summary>
public class AdvancedSettings
{
    /// <summary>
    /// Keys compare ignoring case, so room addresses inside per-room keys also match regardless of
    /// case.
    /// </summary>
    Dictionary<string, string> dict = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Merges rather than replaces: incoming keys overwrite, new keys are added, and keys absent
    /// from newDict are kept.
    /// </summary>
    public void Load(Dictionary<string, string> newDict)
    {
        foreach (var kvp in newDict)
        {
            dict[kvp.Key] = kvp.Value;
        }
    }

    /// <summary>
    /// Does the key exist in the advanced settings?
    /// </summary>
    public bool Has(string key) => dict.ContainsKey(key);

    /// <summary>
    /// Value for provided key, or null if not found / no value.
    /// </summary>
    public string Get(string key)
    {
        // A key present with a null value also returns null, so Has and Get can disagree. A null
        // key throws.
        if (!dict.ContainsKey(key)) return null;
        return dict[key];
    }

    /// <summary>
    /// Gets an advanced setting using known true/false conventions
    /// </summary>
    public bool GetBool(string key, bool defaultValue = false)
    {
        var value = Get(key);
        // Only TRUE, YES or 1, in any case, read as true. A missing or empty value gives
        // defaultValue, but any other text gives false even when defaultValue is true; for example
        // "on" returns false.
        if (string.IsNullOrEmpty(value)) return defaultValue;
        var s = value.ToUpper();
        if (s == "TRUE" || s == "YES" || s == "1") return true;
        return false;
    }

    /// <summary>
    /// Gets an int from an advanced setting
    /// </summary>
    public int GetInt(string key, int defaultValue, int? minValue = null, int? maxValue = null)
    {
        var value = Get(key);
        // A missing or unparsable value returns defaultValue without clamping. A parsed value is
        // clamped: with min 1 and max 20, "50" gives 20 and "0" gives 1. int.TryParse accepts
        // surrounding whitespace and a sign.
        if (int.TryParse(value, out var parsedValue))
        {
            if (minValue.HasValue && parsedValue < minValue.Value) return minValue.Value;
            if (maxValue.HasValue && parsedValue > maxValue.Value) return maxValue.Value;
            return parsedValue;
        }

        return defaultValue;

    }

    /// <summary>
    /// DorviLia License
    /// </summary>
    public string OfflineLicense
    {
        get
        {
            return Get(AdvancedConfigNameHelper.Suite.SuiteOfflineLicense);
        }
    }

    /// <summary>
    /// Is Organizer Emulation On?
    /// </summary>
    public bool ObtpEmulate
    {
        get
        {
            return GetBool(AdvancedConfigNameHelper.Join.ObtpEmulate, false);
        }
    }

    /// <summary>
    /// Organizer Emulator Url
    /// </summary>
    public string ObtpEmulateUrl
    {
        get
        {
            return Get(AdvancedConfigNameHelper.Join.ObtpEmulatorUrl);
        }
    }

    /// <summary>
    /// Do not use PutXml for Webex Direct?  This is not recommended by Systems or Webex, and should be used only as needed
    /// </summary>
    public bool DisablePutXmlWebexDirect
    {
        get
        {
            return GetBool(AdvancedConfigNameHelper.Join.DisablePutXmlWebexDirect, false);
        }
    }

    /// <summary>
    /// Data retention period in days
    /// </summary>
    public int DataRetentionDays
    {
        get
        {
            // No bounds, so zero or negative values pass through.
            return GetInt(AdvancedConfigNameHelper.Join.DataRetentionDays, 7);
        }
    }

    /// <summary>
    /// Set this to the VMR Pool ID to use for 1:1 meetings. You'll have to create this in the Pexip admin pages
    /// and need to know the ID. Default vmr pool id will be used if not set.
    /// </summary>
    public string OneTimeVmrResourceAccountVmrPoolId
    {
        get
        {
            return Get(AdvancedConfigNameHelper.Join.OneTimeVmrResourceAccountVmrPoolId);
        }
    }

    /// <summary>
    /// When checked (on), a Join appliance will always use the Custom rules to determine the meeting
    /// type, regardless of the automatic rules or host identified in the meeting.
    /// Default is OFF (unchecked) and the Custom rules are ONLR applied when the Automatic Calendar 
    /// Detection setting does not have a match
    /// </summary>
    public bool PrioritizeCustomerRules
    {
        get
        {
            return GetBool(AdvancedConfigNameHelper.Coremeetingtype.prioritizeCustomerRules, false);
        }
    }

    /// <summary>
    /// When Compatibility Mode is On, and an invite contains a webex number, most devices will join using [Webex#]@domain,
    /// whereas this option will join devices using [id]@domain 
    /// </summary>
    public bool JoinByIdAndPwd
    {
        get
        {
            // Literal key, not taken from AdvancedConfigNameHelper.
            return GetBool("configv2.joinbyidandpwd", false);
        }
    }

    /// <summary>
    /// Per Room - Delete any subject found in a calendar invite, even if the subject is known.
    /// This account setting does not need to be enabled for a specific meeting type to take effect.
    /// </summary>
    public bool DeleteSubject(string roomAddress)
    {
        return GetBool($"room.{roomAddress}.deleteSubject", false);
    }

    /// <summary>
    /// Per Room - Should we add the organizer from a calendar invite to the subject?  Overrides Add Organizer system
    /// Setting, and is used only when the meeting type has the Add Organizer on the subject option turned on
    /// </summary>
    public bool AddOrganizerToSubject(string roomAddress)
    {
        return GetBool($"room.{roomAddress}.addOrganizerToSubject", false);
    }

    /// <summary>
    /// Per Room - Should we wait to dial out upon start time?  A value of zero will dial immediately, and any value
    /// larger than zero will wait until (x minutes X 60) - Calculated meeting time and seconds to initiate the dial commands
    /// </summary>
    public int DialoutBeforeMeetingMinutes(string roomAddress)
    {
        // No bounds, so a negative value is returned as is.
        return GetInt($"room.{roomAddress}.dialoutBeforeMeetingMinutes", 0);
    }

    /// <summary>
    /// Per Room - Flag for SpoC B2BUA 
    /// </summary>
    public static string GetSipB2BUserAgentKey(string roomAddress)
    {
        return $"room.{roomAddress}.sipb2buseragent";
    }

    public bool IsSipB2BUserAgentEnabled(string roomAddress, bool legacyValue = false)
    {
        if (!string.IsNullOrWhiteSpace(roomAddress))
        {
            var key = GetSipB2BUserAgentKey(roomAddress);
            // A present key wins even when set to false or left empty. An empty value reads as
            // false, not as legacyValue.
            if (Has(key))
            {
                // Key exist - user has set a config value for this room -> use it
                return GetBool(key, false);
            }
        }
        // Either legacy room.* key does not exist
        // or room address is blank - use legacy flag value provided
        return legacyValue;
    }
    /// <summary>
    /// Which feedback slot (2-9) on your Cisco codec devices are you pointing at the Events collector?
    /// </summary>
    public int CiscoHttpFeedbackSlot
    {
        get
        {
            // Any parsed integer is returned as is; the default is slot 2.
            return GetInt(AdvancedConfigNameHelper.EventCollector.CiscoHttpFeedbackSlot, 2);
        }
    }

    /// <summary>
    /// Microsoft Auth endpoint used.  Make sure all regions are allowed in Azure.  Tenant endpoint will be used if this is not set
    /// https://learn.microsoft.com/en-us/graph/deployments#microsoft-graph-endpoint-by-cloud
    /// </summary>
    public string MicrosoftGraphAuthEndpoint
    {
        get
        {
            // The fallback applies only when the key is missing or holds null; an empty string is
            // returned as is.
            return Get(AdvancedConfigNameHelper.Join.GraphAuthEndpoint) ?? GraphUrlConfigs.GRAPH.AuthUrl;
        }
    }

    /// <summary>
    /// Microsoft endpoint used.  Defaults to https://graph.microsoft.com
    /// Can be changed as seen in the following article:
    /// https://learn.microsoft.com/en-us/graph/deployments#microsoft-graph-endpoint-by-cloud
    /// </summary>
    public string MicrosoftGraphApiEndpoint
    {
        get
        { 
            // Same fallback rule as the auth endpoint: only a missing or null value falls back.
            return Get(AdvancedConfigNameHelper.Join.GraphApiEndpoint) ?? GraphUrlConfigs.GRAPH.ApiUrl;
        }
    }

    /// <summary>
    /// Maximum Graph Api Batches Per Batch.  See API limits here: https://learn.microsoft.com/en-us/graph/throttling-limits
    /// </summary>
    public int MicrosoftGraphMaxConcurrentBatches
    {
        get
        {
            // No bounds, so zero or negative values pass through.
            return GetInt(AdvancedConfigNameHelper.Join.GraphApiMaxConcurrentBatches, 4);
        }
    }

    /// <summary>
    /// Number of changes made in each Graph Api Batch.  See API limits here: https://learn.microsoft.com/en-us/graph/throttling-limits
    /// </summary>
    public int MicrosoftGraphBatchSize
    {
        get
        {
            // Clamped to 1–20; for example, 50 gives 20.
            return GetInt(AdvancedConfigNameHelper.Join.GraphApiBatchSize, 20, 1, 20);
        }
    }

    /// <summary>
    /// Experimental new code that uses an endpoint that doesn't exist and will only return 200:
    /// https://learn.microsoft.com/en-us/graph/api/user-list-calendarview?view=graph-rest-1.0&tabs=http#http-request
    /// </summary>
    public bool MicrosoftGraphUseExperimentalTrackChangesHeaderAndExit
    {
        get
        {
            return GetBool(AdvancedConfigNameHelper.Join.GraphApiUseExperimentalTrackChangesHeaderAndExit, false);
        }
    }

    /// <summary>
    /// Used to turn on Microsoft Graph Url logging.  Defaults to false
    /// </summary>
    public bool MicrosoftGraphLogUrls
    {
        get
        {
            return GetBool(AdvancedConfigNameHelper.Join.GraphApiLogUrls, false);
        }
    }

    /// <summary>
    /// Google Calendar Api Batch Size
    /// </summary>
    public int GoogleCalendarBatchSize
    {
        get
        {
            // Default 50, clamped to 1–1000.
            return GetInt(AdvancedConfigNameHelper.Join.GoogleCalendarBatchSize, 50, 1, 1000);
        }
    }

    /// <summary>
    /// How many calendar events to fetch with each request
    /// </summary>
    public int GoogleCalendarPageSize
    {
        get
        {
            // Default 1000, clamped to 50–2500; for example, 10 gives 50.
            return GetInt(AdvancedConfigNameHelper.Join.GoogleCalendarPageSize, 1000, 50, 2500);
        }
    }

    /// <summary>
    /// How many minutes ago do we look for old meetings to archive in the meetings table?
    /// </summary>
    public int ArchiveMeetingsDelayMinutes
    {
        get
        {
            return GetInt(AdvancedConfigNameHelper.Join.ArchiveMeetingsDelayMinutes, 10);
        }
    }

    /// <summary>
    /// Domain used for the SIP B2B user agent
    /// </summary>
    public string SipB2BUserAgentDomain
    {
        get
        {
            return Get(AdvancedConfigNameHelper.Join.SipB2BUserAgentDomain);
        }
    }

    /// <summary>
    /// Email template timezone. If unknown time zone, culture info, or culture is missed, console timezone will be used
    /// </summary>
    public string EmailTemplateTimezone
    {
        get
        {
            return Get(AdvancedConfigNameHelper.Join.EmailTemplateTimezone);
        }
    }

    public string EmailTemplateCulture
    {
        get
        {
            return Get(AdvancedConfigNameHelper.Join.EmailTemplateCulture);
        }
    }

    /// <summary>
    /// How many minutes before a meeting, should DorviLia dial Cisco devices? This is used only for Webex meeting type Cisco Control,
    /// and is not used by VTC or CVI Control meeting types
    /// </summary>
    public int CiscoAutoDialMinutesBefore
    {
        get
        {
            return GetInt(AdvancedConfigNameHelper.FeatureMacros.CiscoAutoDialMinutesBefore, 0);
        }
    }

    /// <summary>
    /// Request timeout for very slow multicode units (primarily CUC) in milliseconds
    /// </summary>
    public TimeSpan VideosystemHttpTimeoutMillseconds
    {
        get
        {
            // Read in milliseconds and returned as a TimeSpan. The default is 10,000 ms and the
            // value is clamped to 100–30,000 ms, so 60000 gives 30 seconds.
            int milliseconds = GetInt(AdvancedConfigNameHelper.Join.VideosystemHttpTimeoutMilliseconds, (int)TimeSpan.FromSeconds(10).TotalMilliseconds, 100, (int)TimeSpan.FromSeconds(30).TotalMilliseconds);
            return TimeSpan.FromMilliseconds(milliseconds);
        }
    }

    /// <summary>
    /// Number of threads to run ObtpThread and StartUpThread, must be greater than or equal to 4
    /// </summary>
    public int ObtpThreads
    {
        get
        {
            // Clamped to 4–999; for example, 2 gives 4.
            return GetInt(AdvancedConfigNameHelper.Join.ObtpThreads, 4, 4, 999);
        }
    }

    /// <summary>
    /// Number of threads to run StatusChecker (note this is different than ObtpThreads), must be greater than or equal to 4
    /// </summary>
    public int StatusCheckerThreads
    {
        get
        {
            // Default 8, clamped to 4–999.
            return GetInt(AdvancedConfigNameHelper.Join.StatusCheckerThreads, 8, 4, 999);
        }
    }

    /// <summary>
    /// Used for debugging the status checker.
    /// TimeSpan is set to the configuration minutes, from 0 to 999.
    /// Defaults to 20 minutes.
    /// </summary>
    public TimeSpan PauseEndpointStatusChecker
    {
        get
        {
            // In minutes, default 20, clamped to 0–999. A value of 0 gives TimeSpan.Zero.
            var interval = GetInt(AdvancedConfigNameHelper.Join.PauseEndpointStatusChecker, (int)TimeSpan.FromMinutes(20).TotalMinutes, 0, 999);
            return TimeSpan.FromMinutes(interval);
        }
    }

    public TimeSpan GatewayProvisioningThreadInterval
    {
        get
        {
            // In seconds, default 1, clamped to 1–60.
            var interval = GetInt(AdvancedConfigNameHelper.Join.GatewayProvisioningIntervalSeconds, (int)TimeSpan.FromSeconds(1).TotalSeconds, 1, 60);
            return TimeSpan.FromSeconds(interval);
        }
    }

    /// <summary>
    /// How often ObtpThreads will execute, in seconds, from 1 to 60
    /// </summary>
    public TimeSpan ObtpThreadInterval
    {
        get
        {
            var interval = GetInt(AdvancedConfigNameHelper.Join.ObtpThreadIntervalSeconds, (int)TimeSpan.FromSeconds(1).TotalSeconds, 1, 60);
            return TimeSpan.FromSeconds(interval);
        }
    }

    /// <summary>
    /// How often StatusChecker will execute, in seconds, from 10 to 120
    /// </summary>
    public TimeSpan ObtpVerifyThreadInterval
    {
        get
        {
            // In seconds, default 30, clamped to 10–120; for example, 5 gives 10.
            var interval = GetInt(AdvancedConfigNameHelper.Join.ObtpVerifyThreadIntervalSeconds, (int)TimeSpan.FromSeconds(30).TotalSeconds, 10, 120);
            return TimeSpan.FromSeconds(interval);
        }
    }

    /// <summary>
    /// Is Miniprofiler on for this instance?
    /// </summary>
    public bool IsMiniprofilerOn
    {
        get
        {
            return GetBool(AdvancedConfigNameHelper.Join.ProfilerOn, false);
        }
    }

    /// <summary>
    /// Is ObtpVerify In Buffer Turned On?
    /// </summary>
    public bool IsObtpVerifyInBufferOn
    {
        get
        {
            // Defaults to true, but any unrecognised value such as "on" turns it off.
            return GetBool(AdvancedConfigNameHelper.Join.ObtpVerifyInBufferOn, true);
        }
    }

    /// <summary>
    /// Is the SQL capture on?
    /// </summary>
    public bool IsSqlProfilerOn
    {
        get
        {
            return GetBool(AdvancedConfigNameHelper.Join.SqlProfilerOn, false);
        }
    }

    /// <summary>
    /// Is Profiling Meeting Found Time On?
    /// </summary>
    public bool IsProfilerMeetingFoundTimeOn
    {
        get
        {
            return GetBool(AdvancedConfigNameHelper.Join.ProfilerMeetingFoundTime, false);
        }
    }

    /// <summary>
    /// Do we ignore synchronization meetings when adding a meeting to meetings table?
    /// </summary>
    public bool IgnoreSyncGen
    {
        get
        {
            // Defaults to true; an unrecognised value reads as false.
            return GetBool(AdvancedConfigNameHelper.Join.IgnoreSyncGen, true);
        }
    }

    /// <summary>
    /// If true, will fast process Google meetings for changed events in the calendar.  Set to OFF to fall back to the old way we grabbed
    /// calendar events when using Google
    /// </summary>
    public bool MeetingSyncFastProcessing
    {
        get
        {
            // Defaults to true; an unrecognised value reads as false.
            return GetBool(AdvancedConfigNameHelper.Join.MeetingSyncFastProcessing, true);
        }
    }

    /// <summary>
    /// The minimum duration (in seconds) for a meeting to be considered for visual reminders.
    /// This filter is applied in all instances, ensuring meetings that do not meet the duration criteria are excluded from visual reminders.
    /// By default, this value is set to 0 seconds, meaning all meetings are eligible for visual reminders without a minimum duration requirement.
    /// </summary>
    public int MeetingSyncMinimumDurationSeconds
    {
        get
        {
            // Lower bound only: negative values become 0, and there is no upper bound.
            return GetInt(AdvancedConfigNameHelper.Join.MeetingSyncMinimumDurationSeconds, 0,0);
        }
    }

    /// <summary>
    /// Connect with Zoom or Direct with Zoom, user's choice. If ON, encrypt as all, connect with stand auth, and use domain \\
    /// If off, direct with zoom, so use user auth, @ for domain. Must support all three scenarios
    /// </summary>
    public bool UseConnectWithZoom
    {
        get
        {
            // Defaults to true; an unrecognised value reads as false.
            return GetBool(AdvancedConfigNameHelper.Join.UseConnectWithZoom, true);
        }
    }

    /// <summary>
    /// Used to configure max queue size for meeting updates after initial subscription has returned a 202 Accepted response to us from Graph.
    /// This represents the meeting updates queue that is populated by Graph; if the queue grows beyond this limit, errors are logged and no queue
    /// items will be added.  A higher value is recommended for larger deployments
    /// </summary>
    public int GraphMaxMeetingUpdateQueue
    {
        get
        {
            // Default 1000, with no bounds.
            return GetInt(AdvancedConfigNameHelper.Join.GraphMaxMeetingUpdateQueue, 1000);
        }
    }

    /// <summary>
    /// How long the system will delay after graph webhooks informs use of a change to a meeting before the meeting is processed.
    /// Any value from 0 (seconds) to 60 seconds is allowed
    /// </summary>
    public int DelayNotAcceptedMeetingsProcessingSeconds
    {
        get
        {
            // Clamped to 0–60 seconds.
            return GetInt(AdvancedConfigNameHelper.Join.DelayNotAcceptedMeetingsProcessingSeconds, 0, 0, 60);
        }
    }

    /// <summary>
    /// OAuth Client ID from the app registration created by the customer in Azure
    /// </summary>
    public string EWSOauthClientId
    {
        get
        {
            return Get(AdvancedConfigNameHelper.Join.EWSOauthClientId);
        }
    }

    /// <summary>
    /// OAuth Tenant ID from the app registration created by the customer in Azure
    /// </summary>
    public string EWSOauthTenantId
    {
        get
        {
            return Get(AdvancedConfigNameHelper.Join.EWSOauthTenantId);
        }
    }

    /// <summary>
    /// OAuth Client Secret from the app registration created by the customer in Azure
    /// </summary>
    public string EWSOauthClientSecret
    {
        get
        {
            return Get(AdvancedConfigNameHelper.Join.EWSOauthClientSecret);
        }
    }

    /// <summary>
    /// Set to true if you don't want the Cisco Remote Control to be used to create 2.0 devices, and instead use 2.1 meeting control
    /// </summary>
    public bool DoNotUsePapiCreateV2_1
    {
        get
        {
            return GetBool(AdvancedConfigNameHelper.Join.DoNotUsePapiCreateV2_1, false);
        }
    }

    /// <summary>
    /// Some Lync/SFB deployments do not allow a delegate to access the account's calendar.  Setting the following to true will disable this
    /// check, and allow the EWS or Graph API to attempt to get calendar events, disabling the blocklist for these deployments
    /// </summary>
    public bool DisableOrganizerCalendarBlockList
    {
        get
        {
            return GetBool(AdvancedConfigNameHelper.Join.DisableOrganizerCalendarBlockList, false);
        }
    }

    /// <summary>
    /// Cross Tenant domain name for CVI calendars that console user cannot access
    /// </summary>
    public string CVICrossTenantDomain
    {
        get
        {
            return Get(AdvancedConfigNameHelper.Join.CVICrossTenantDomain);
        }
    }

    /// <summary>
    /// Enable the process that inserts geoips info into the poly token meeting request information
    /// </summary>
    public bool EnablePolyTokenInsert
    {
        get
        {
            return GetBool(AdvancedConfigNameHelper.Join.EnablePolyTokenInsert, false);
        }
    }

    /// <summary>
    /// Would you like to disable the dashboard from loading 
    /// </summary>
    public bool DisableDashboard
    {
        get
        {
            // Literal key, not taken from AdvancedConfigNameHelper.
            return GetBool("join.disabledashboard", false);
        }
    }

    /// <summary>
    /// Use the new SkyShare Subscription code in place of the old graph web hook and Subscription code
    /// </summary>
    public bool UseCalendarSubscriptions
    {
        get
        {
            return GetBool(AdvancedConfigNameHelper.Join.UseCalendarSubscriptions, false);
        }
    }

    /// <summary>
    /// How many minutes should SkyShare try to renew a subscription (Microsoft only) that is about to expire?
    /// </summary>
    public int CalendarSubscriptionDurationMinutes
    {
        get
        {
            // Default 43,200 minutes (30 days × 1,440). The lower bound is 10, with no upper
            // bound.
            return GetInt(AdvancedConfigNameHelper.Join.CalendarSubscriptionsDurationMinutes, (int)TimeSpan.FromDays(30).TotalMinutes, 10);
        }
    }

    /// <summary>
    /// Also know as a poling rate of very few minutes, but needed when graph or Google fails to notify us of a calendar meeting change
    /// </summary>
    public int CalendarSubscriptionFallbackPollIntervalMinutes
    {
        get
        {
            // Default 60 minutes, with no bounds.
            return GetInt(AdvancedConfigNameHelper.Join.CalendarSubscriptionFallbackPollIntervalMinutes, (int)TimeSpan.FromHours(1).TotalMinutes);
        }
    }
}
