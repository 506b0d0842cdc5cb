/*
 * Backs a form that edits a Cisco Meeting Server connection owned by the parent and signals each
 * edit through OnFormFieldChanged. Three toggles map onto entries in Connection.ApiIntegration
 * through SetIntegration. Changing the address, username or password sets Connected to null.
 * ValidateForm is public for outside callers and checks Connection's data annotations, showing any
 * failures in the message box.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.BlazorComponentLibrary.Components;
using DorviLia.Config.Library.Models.V2;
using Telerik.Blazor.Components;
using static DorviLia.Appliance.Core.Library.Config.APIIntegration;

namespace DorviLia.ConfigV2.Components.CiscoMeetingServer;

[Authorize(Policy = "ConfigAccess")]
public partial class CiscoMeetingServerForm : ComponentBase
{
    [Parameter]
    [EditorRequired]
    public CiscoMeetingServerConnection Connection { get; set; } = new();

    [Parameter]
    public EventCallback OnFormFieldChanged { get; set; }

    private VeldelorMessageBox? _messageBox;

    /// <summary>
    /// Fixed display text whose angle-bracket parts are never filled in by this code.
    /// </summary>
    private string CdrReceiverUrl { get; } = "http://<DorviLia Server IP>:8585/<CMS_nodename>";

    private bool UseForControl => HasIntegration(ControlCms);

    private bool UseForCdr => HasIntegration(CDR);

    private bool UseForProvisioning => HasIntegration(VmrProvisioning);

    private bool HasIntegration(APIIntegration integration) => Connection.ApiIntegration.Contains(integration);

    private async Task SetIntegration(APIIntegration integration, bool enabled)
    {
        // Adds only when absent, so repeated enabling never duplicates an entry, while disabling
        // calls Remove whether or not the entry is present.
        if (enabled && !HasIntegration(integration))
        {
            Connection.ApiIntegration.Add(integration);
        }
        else if (!enabled)
        {
            Connection.ApiIntegration.Remove(integration);
        }

        await OnFormFieldChanged.InvokeAsync();
    }

    private async Task OnAnyFieldChanged(FormUpdateEventArgs args)
    {
        // Only these two fields clear Connected; other field edits leave it as it was.
        if (args.FieldName is nameof(Connection.Address) or nameof(Connection.Username))
        {
            Connection.Connected = null;
        }

        await OnFormFieldChanged.InvokeAsync();
    }

    private void OnPasswordUpdate(string value)
    {
        Connection.Password = value;
        Connection.Connected = null;
        OnFormFieldChanged.InvokeAsync();
    }

    public bool ValidateForm()
    {
        if (!Connection.ValidateUsingDataAnnotations())
        {
            var errors = Connection.ValidationResult();
            // When _messageBox is unset the errors are not shown, but false is still returned.
            _messageBox?.ShowValidationFeedback(in errors);
            return false;
        }

        return true;
    }
}
