namespace DorviLia.ConfigV2.Services;

/// <summary>
/// Options for polling completed call detail records from Connect.
/// </summary>
public class ConnectCdrPollingOptions
{
    /// <summary>
    /// Configuration section name.
    /// </summary>
    public const string SectionName = "ConnectCdrPolling";

    /// <summary>
    /// Whether the polling background service is enabled.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Maximum number of CDR rows to request per Connect call.
    /// </summary>
    public int BatchSize { get; set; } = 500;

    /// <summary>
    /// Delay between polling attempts in seconds.
    /// </summary>
    public int PollIntervalSeconds { get; set; } = 300;

    /// <summary>
    /// Overlap subtracted from the latest local modified timestamp to avoid missed boundary rows.
    /// </summary>
    public int CursorOverlapSeconds { get; set; } = 300;
}
