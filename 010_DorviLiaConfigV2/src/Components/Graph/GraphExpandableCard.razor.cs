/*
 * Tests a Microsoft Graph connection's credentials on load and shows the connection as an
 * expandable card. When editing is allowed, the card also shows the test outcome and which Graph
 * permissions the connection holds or lacks. The card is a CalendarExpandableCard that hosts a
 * GraphForm for the connection's fields. When editing is allowed, an actions area below it holds a
 * message box and, once the connection works, a PermissionCard. OnInitializedAsync runs the
 * credential test, the result sets the connection's Connected flag, and SetPermissions fills the
 * three permission lists that later renders hand to PermissionCard.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using DorviLia.BlazorComponentLibrary.Components;
using DorviLia.Config.Library.Models.V2;
using DorviLia.Core.Integrations.MicrosoftGraph;
using DorviLia.ConfigV2.Components.BaseComponents;
using DorviLia.ConfigV2.Helpers;
using System.ComponentModel.DataAnnotations;
using DorviLia.Core.Library.Log.ModernLog;
using Telerik.Blazor;
using Telerik.Blazor.Components;

namespace DorviLia.ConfigV2.Components.Graph;

[Authorize(Policy = "ConfigAccess")]
public class GraphExpandableCard : ComponentBase
{
    [Parameter, EditorRequired] public GraphConnection GraphConnection { get; set; } = null!;
    [Parameter, EditorRequired] public FullConfig Config { get; set; } = null!;
    [Parameter] public bool Editable { get; set; } = true;

    [Inject] private IGraphConnectionTestHelper GraphConnectionTestHelper { get; set; } = null!;
    [Inject] private ILogger<GraphExpandableCard> Logger { get; set; } = null!;

    private VeldelorMessageBox? _connectionMessageBox;
    private List<string> _missingPermissions = new();
    private List<string> _missingOptionalPermissions = new();
    private List<string> _grantedPermissions = new();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<CalendarExpandableCard>(0);
        builder.AddComponentParameter(1, "Config", Config);
        builder.AddComponentParameter(2, "CalendarConnection", (CalendarConnection)GraphConnection);
        builder.AddComponentParameter(3, "SubTitle", "ClientId : " + GraphConnection.ClientId);
        // The form goes in as a render fragment, so the card builds GraphForm wherever it places
        // its CalendarForm content, with this component's Config and Editable values.
        builder.AddAttribute(4, "CalendarForm", (RenderFragment)(formBuilder =>
        {
            formBuilder.OpenComponent<GraphForm>(5);
            formBuilder.AddComponentParameter(6, "GraphConnectionConfig", GraphConnection);
            formBuilder.AddComponentParameter(7, "Config", Config);
            formBuilder.AddComponentParameter(8, "Editable", Editable);
            formBuilder.CloseComponent();
        }));
        builder.CloseComponent();

        // In read-only mode no actions area is built, so neither the message box nor the
        // permission summary appears, though the connection test still runs on load.
        if (Editable)
        {
            builder.OpenComponent<CardActions>(9);
            builder.AddComponentParameter(10, "Layout", CardActionsLayout.End);
            builder.AddAttribute(11, "ChildContent", (RenderFragment)(actionsBuilder =>
            {
                actionsBuilder.OpenComponent<VeldelorMessageBox>(12);
                // Keeps a reference to the rendered message box so TestConnection can show
                // progress and results in it; the field stays null until this fragment has
                // rendered.
                actionsBuilder.AddComponentReferenceCapture(13, value => _connectionMessageBox = (VeldelorMessageBox)value);
                actionsBuilder.CloseComponent();

                // Comparing with true treats any value other than true as not connected, so the
                // permission summary only shows once a test has succeeded.
                if (GraphConnection.Connected == true)
                {
                    actionsBuilder.OpenComponent<PermissionCard>(14);
                    actionsBuilder.AddComponentParameter(15, "GrantedPermissions", _grantedPermissions);
                    actionsBuilder.AddComponentParameter(16, "MissingPermissions", _missingPermissions);
                    actionsBuilder.AddComponentParameter(17, "MissingOptionalPermissions", _missingOptionalPermissions);
                    actionsBuilder.CloseComponent();
                }
            }));
            builder.CloseComponent();
        }
    }
    
    protected override async Task OnInitializedAsync()
    {
        // The test is awaited here, so Connected and the permission lists are set before the
        // render that follows initialization.
        await TestConnection();
        await base.OnInitializedAsync();
    }

    private async Task TestConnection()
    {
        // When called from OnInitializedAsync no render has happened before this first await, so
        // the box may not be captured yet and ?. then skips the call.
        _connectionMessageBox?.ShowLoading("Testing connection");
        var testResult = await GraphConnectionTestHelper.TestGraphCredentials(GraphConnection);

        // Connected is overwritten with the latest result, so a failed test also marks the
        // connection as not connected and hides the PermissionCard.
        GraphConnection.Connected = testResult.ConnectionSuccess;
        
        if(GraphConnection.Connected == true)
        {
            SetPermissions(testResult.GrantedPermissions);
            _connectionMessageBox?.ShowSuccess("Connection tested successfully");
            Logger.JalviviaTrace("Testing of config for Microsoft Graph connection succeeded.");
        }
        else
        {
            _connectionMessageBox?.ShowError(testResult.ErrorMessage);
        }
    }

    /// <summary>
    /// Fills the permission lists according to which features use this connection: the join-by-ID
    /// feature when its GraphConnectionId matches, the one-button-to-push feature when its
    /// CalendarConnectionId matches, and both when both match. If neither matches, all three lists
    /// stay empty. Granted entries are appended to the existing list, not replaced.
    /// </summary>
    private void SetPermissions(List<string> grantedPermissions)
    {
        if (GraphConnection.Id == Config.JoinById.GraphConnectionId)
        {
            _grantedPermissions.AddRange(GraphPermissionMapping.GetValidPermissions(GraphPermissionMapping.JoinByIdPermissions, grantedPermissions)); 
            // Missing required permissions are computed against the filtered granted list and
            // assigned, replacing the list, whereas the block below appends to it.
            _missingPermissions = GraphPermissionMapping.GetMissingPermissions(GraphPermissionMapping.JoinByIdPermissions, _grantedPermissions);
         }

         if (GraphConnection.Id == Config.OneButtonToPushConfig.CalendarConnectionId)
         {
             _grantedPermissions.AddRange(GraphPermissionMapping.GetValidPermissions(GraphPermissionMapping.ClickToJoinPermissions, grantedPermissions));
             _grantedPermissions.AddRange(GraphPermissionMapping.GetValidPermissions(GraphPermissionMapping.ClickToJoinOptionalPermissions, grantedPermissions));
             // Required click-to-join permissions are checked against _grantedPermissions, which
             // may already hold join-by-ID entries, while the optional ones below are checked
             // against the raw list from the test.
             _missingPermissions.AddRange(GraphPermissionMapping.GetMissingRequiredPermissions(GraphPermissionMapping.ClickToJoinPermissions, _grantedPermissions));
             _missingOptionalPermissions.AddRange(GraphPermissionMapping.GetMissingOptionalPermissions(GraphPermissionMapping.ClickToJoinOptionalPermissions, grantedPermissions));
         }
         
        // When the connection serves both features, a permission found in both sets is added
        // twice; Distinct keeps one copy. The optional list is left as built.
        _grantedPermissions = _grantedPermissions.Distinct().ToList();
        _missingPermissions = _missingPermissions.Distinct().ToList();
     }
}
