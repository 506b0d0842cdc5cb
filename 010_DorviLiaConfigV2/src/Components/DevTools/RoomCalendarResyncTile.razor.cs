/*
 * Starts a wipe-and-resync job for all rooms once the user confirms through the cascaded dialog
 * factory, and reports the start or the failure in the message box.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using DorviLia.Appliance.Core.Library.JobSystem;
using DorviLia.BlazorComponentLibrary.Components;

namespace DorviLia.ConfigV2.Components.DevTools;

[Authorize(Policy = "ConfigAccess")]
public partial class RoomCalendarResyncTile : ComponentBase
{
    [CascadingParameter] private Telerik.Blazor.DialogFactory? Dialogs { get; set; }
    [Inject] private IJobManager JobManager { get; set; } = null!;

    private VeldelorMessageBox? _messageBox;

    private async Task OnWipeAndResyncClick()
    {
        try
        {
            // Without a cascaded dialog factory the answer counts as no, so no job starts.
            var result = Dialogs != null ? await Dialogs.ConfirmAsync("Are you sure you want to resync all rooms?") : false;
            if (result)
            {
                // The job is started with an empty string argument; failures from the dialog or
                // from StartJob land in the catch below.
                JobManager.StartJob(JobTypeNames.GetJobType(JobType.ClickToJoinDataWipeAndResync), string.Empty);
                _messageBox?.ShowSuccess("A data wipe and resync has been initiated. This may take a long time. See meetingserver logs for progress and status.");
            }
        }
        catch (Exception e)
        {
            _messageBox?.ShowError("Failed to start room resync, " + e.Message);
        }
    }
}
