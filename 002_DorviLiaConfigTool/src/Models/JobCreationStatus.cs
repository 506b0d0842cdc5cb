namespace DorviLia.ConfigTool.Models;

/// <summary>
/// The id of the queued job, or JobId -1 with the reason when no job was started.
/// </summary>
public class JobCreationStatus
{
    public long JobId { get; set; }
    public string ErrorMessage { get; set; } = string.Empty;
}
