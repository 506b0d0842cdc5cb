/*
 * Presents a meeting's join-by-ID processing time as whole seconds, alongside its modification
 * time.
 */
namespace DorviLia.Appliance.Core.Library.Config.Dashboard;

public class MeetingJbidProcessingTimeViewModel
{
    private readonly MeetingJbidProcessingTime _dtoModel;

    public MeetingJbidProcessingTimeViewModel(MeetingJbidProcessingTime dtoModel)
    {
        _dtoModel = dtoModel;
    }

    public MeetingJbidProcessingTimeViewModel()
    {
    }

    public DateTimeOffset ModifiedAt => _dtoModel.ModifiedAt;

    /// <summary>
    /// The cast truncates, so 2.9 seconds becomes 2.
    /// </summary>
    public int JbidProcessingTimeSeconds => (int)_dtoModel.JbidProcessingTime.TotalSeconds;
}
