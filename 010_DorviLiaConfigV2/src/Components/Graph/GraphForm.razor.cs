/*
 * Edits a Microsoft Graph connection's name, cloud environment, client ID, tenant ID and client
 * secret in a Telerik form, then validates and tests those settings. Every edit writes straight
 * into the bound GraphConnection and is reported to the parent through OnFormFieldChanged.
 * ValidateForm runs on initialization and can also be called from outside. It checks data
 * annotations first and only then calls TestConnection, which asks the test helper to try the
 * credentials. A successful test marks the connection as connected and rebuilds the granted,
 * missing and optional-missing permission lists shown in a PermissionCard beside the form's
 * message box.
 */
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using DorviLia.BlazorComponentLibrary.Components;
using DorviLia.Config.Library.Models.V2;
using DorviLia.Core.Integrations.MicrosoftGraph;
using DorviLia.ConfigV2.Components.BaseComponents;
using DorviLia.ConfigV2.Components.Utils;
using DorviLia.ConfigV2.Helpers;
using DorviLia.Core.Library.Log.ModernLog;
using Telerik.Blazor.Components;

namespace DorviLia.ConfigV2.Components.Graph;

[Authorize(Policy = "ConfigAccess")]
public class GraphForm : ComponentBase, ICalendarForm
{
    [Parameter, EditorRequired] public FullConfig Config { get; set; } = null!;
    [Parameter, EditorRequired] public GraphConnection GraphConnectionConfig { get; set; } = null!;
    [Parameter] public EventCallback OnFormFieldChanged { get; set; }
    [Parameter] public bool Editable { get; set; } = true;
    
    [Inject] private ILogger<GraphForm> Logger { get; set; } = null!;
    [Inject] private IGraphConnectionTestHelper GraphConnectionTestHelper { get; set; } = null!;
    
    // Microsoft environment selection
    private GraphEnvironment SelectedMicrosoftEnvironment
    {
        // Reads and writes go straight to the connection model, so the dropdown always shows the
        // stored environment.
        get => GraphConnectionConfig.MicrosoftEnvironment;
        set
        {
            // Setting the same value again returns early, so re-selecting the current environment
            // raises no change notification.
            if (GraphConnectionConfig.MicrosoftEnvironment == value)
                return;
                
            GraphConnectionConfig.MicrosoftEnvironment = value;
            // Property setters cannot be async, so the callback's task is discarded and the setter
            // does not wait for the parent.
            _ = OnFormFieldChanged.InvokeAsync();
        }
    }

    /// <summary>
    /// Captured when the FormButtons fragment renders and null until then, which is why every call
    /// on it uses ?.
    /// </summary>
    private VeldelorMessageBox? _messageBox;
    /// <summary>
    /// Filled by TestConnection, which may replace these list instances; each render passes
    /// whichever instances are current to PermissionCard.
    /// </summary>
    private List<string> _missingPermissions = new();
    private List<string> _grantedPermissions = new();
    private List<string> _missingOptionalPermissions = new();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Without a connection model nothing is rendered, since the form and all its items use it
        // as their model.
        if (GraphConnectionConfig == null)
            return;

        builder.OpenComponent<TelerikForm>(0);
        builder.AddComponentParameter(1, "Size", "lg");
        builder.AddComponentParameter(2, "Model", GraphConnectionConfig);
        builder.AddComponentParameter(3, "Width", "100%");
        // OnUpdate fires when a field bound through the form changes and is forwarded to the
        // parent as a plain notification without the event details.
        builder.AddComponentParameter(4, "OnUpdate", EventCallback.Factory.Create<FormUpdateEventArgs>(this, OnAnyFieldChanged));
        builder.AddAttribute(5, "FormValidation", (RenderFragment)(validationBuilder =>
        {
            validationBuilder.OpenComponent<DataAnnotationsValidator>(6);
            validationBuilder.CloseComponent();
        }));
        builder.AddAttribute(7, "FormItems", (RenderFragment)(itemsBuilder =>
        {
            itemsBuilder.OpenComponent<FormItem>(8);
            itemsBuilder.AddComponentParameter(9, "Id", "graph-name");
            itemsBuilder.AddComponentParameter(10, "LabelText", "Name:");
            // Field values are property names on GraphConnection, which the form uses to bind and
            // validate each item.
            itemsBuilder.AddComponentParameter(11, "Field", "Name");
            itemsBuilder.AddComponentParameter(12, "Enabled", Editable);
            itemsBuilder.AddComponentParameter(13, "Hint", "Custom name for this graph connection");
            itemsBuilder.CloseComponent();

            itemsBuilder.OpenComponent<FormItem>(15);
            itemsBuilder.AddComponentParameter(16, "Field", "MicrosoftEnvironment");
            itemsBuilder.AddComponentParameter(17, "Enabled", Editable);
            // The environment item uses its own template so that changes go through
            // SelectedMicrosoftEnvironment, which updates the model and notifies the parent
            // itself.
            itemsBuilder.AddAttribute(18, "Template", (RenderFragment)(templateBuilder =>
            {
                templateBuilder.AddMarkupContent(19, "<label for=\"graph-microsoft-environment\" class=\"k-label k-form-label\">Microsoft environment</label>");
                templateBuilder.OpenComponent<TelerikDropDownList<MicrosoftCloudEnvironmentOption, GraphEnvironment>>(20);
                templateBuilder.AddComponentParameter(21, "Id", "graph-microsoft-environment");
                templateBuilder.AddComponentParameter(22, "Data", (IEnumerable<MicrosoftCloudEnvironmentOption>)MicrosoftCloudEnvironmentHelper.Options);
                templateBuilder.AddComponentParameter(23, "ValueField", "Value");
                templateBuilder.AddComponentParameter(24, "TextField", "Text");
                templateBuilder.AddComponentParameter(25, "Enabled", Editable);
                templateBuilder.AddComponentParameter(26, "Value", SelectedMicrosoftEnvironment);
                templateBuilder.AddComponentParameter(27, "ValueChanged", EventCallback.Factory.Create<GraphEnvironment>(this, value => SelectedMicrosoftEnvironment = value));
                // ValueExpression identifies the bound property so the form's validation can
                // attach messages to it.
                templateBuilder.AddComponentParameter(28, "ValueExpression", (Expression<Func<GraphEnvironment>>)(() => SelectedMicrosoftEnvironment));
                templateBuilder.AddAttribute(29, "DropDownListSettings", (RenderFragment)(settingsBuilder =>
                {
                    settingsBuilder.OpenComponent<DropDownListPopupSettings>(30);
                    settingsBuilder.AddComponentParameter(31, "Height", "auto");
                    settingsBuilder.CloseComponent();
                }));
                templateBuilder.CloseComponent();
            }));
            itemsBuilder.CloseComponent();

            itemsBuilder.OpenComponent<FormItem>(33);
            itemsBuilder.AddComponentParameter(34, "Id", "graph-clientid");
            itemsBuilder.AddComponentParameter(35, "LabelText", "Client ID:");
            itemsBuilder.AddComponentParameter(36, "Field", "ClientId");
            itemsBuilder.AddComponentParameter(37, "Enabled", Editable);
            itemsBuilder.AddComponentParameter(38, "Hint", "App registration Application (client) ID");
            itemsBuilder.CloseComponent();

            itemsBuilder.OpenComponent<FormItem>(40);
            itemsBuilder.AddComponentParameter(41, "Id", "graph-tenantid");
            itemsBuilder.AddComponentParameter(42, "LabelText", "Tenant ID:");
            itemsBuilder.AddComponentParameter(43, "Field", "TenantId");
            itemsBuilder.AddComponentParameter(44, "Enabled", Editable);
            itemsBuilder.AddComponentParameter(45, "Hint", "App registration Directory (tenant) ID");
            itemsBuilder.CloseComponent();

            itemsBuilder.OpenComponent<FormItem>(47);
            itemsBuilder.AddComponentParameter(48, "Field", "ClientSecret");
            itemsBuilder.AddComponentParameter(49, "Enabled", Editable);
            // The client secret uses a password field whose updates reach OnClientSecretUpdate,
            // which writes each new value into the model.
            itemsBuilder.AddAttribute(50, "Template", (RenderFragment)(templateBuilder =>
            {
                templateBuilder.OpenComponent<VeldelorPasswordField>(51);
                templateBuilder.AddComponentParameter(52, "LabelText", "Client Secret:");
                templateBuilder.AddComponentParameter(53, "Editable", Editable);
                templateBuilder.AddComponentParameter(54, "OnPasswordUpdate", new Action<string>(OnClientSecretUpdate));
                templateBuilder.AddComponentParameter(55, "Password", GraphConnectionConfig.ClientSecret);
                templateBuilder.AddComponentParameter(56, "ValueExpression", (Expression<Func<string>>)(() => GraphConnectionConfig.ClientSecret));
                templateBuilder.CloseComponent();
            }));
            itemsBuilder.CloseComponent();
        }));
        builder.AddAttribute(57, "FormButtons", (RenderFragment)(buttonsBuilder =>
        {
            // The permission summary appears only after a test has marked the connection as
            // connected.
            if (GraphConnectionConfig.Connected == true)
            {
                buttonsBuilder.OpenComponent<PermissionCard>(58);
                buttonsBuilder.AddComponentParameter(59, "GrantedPermissions", _grantedPermissions);
                buttonsBuilder.AddComponentParameter(60, "MissingPermissions", _missingPermissions);
                buttonsBuilder.AddComponentParameter(61, "MissingOptionalPermissions", _missingOptionalPermissions);
                buttonsBuilder.CloseComponent();
            }

            buttonsBuilder.OpenComponent<VeldelorMessageBox>(62);
            buttonsBuilder.AddComponentReferenceCapture(63, value => _messageBox = (VeldelorMessageBox)value);
            buttonsBuilder.CloseComponent();
        }));
        builder.CloseComponent();
    }
    
    protected override async Task OnInitializedAsync()
    {
        // Runs the full validation and connection test on load; any message shown before the first
        // render is skipped because the message box has not been captured yet.
        await this.ValidateForm();
        await base.OnInitializedAsync();
    }
    
    private async Task OnAnyFieldChanged(FormUpdateEventArgs args)
    {
        await OnFormFieldChanged.InvokeAsync();
    }
    
    
    /// <summary>
    /// Called by the password field with the new secret; the parent callback's task is not awaited.
    /// </summary>
    private void OnClientSecretUpdate(string value)
    {
        GraphConnectionConfig.ClientSecret = value;
        OnFormFieldChanged.InvokeAsync();
    }
    
    /// <summary>
    /// Returns false at the first failing stage: annotation errors go to the message box and no
    /// connection test is made; otherwise the result is that of TestConnection.
    /// </summary>
    public async Task<bool> ValidateForm()
    {
        if (!GraphConnectionConfig.ValidateUsingDataAnnotations())
        {
            var validationResults = GraphConnectionConfig.ValidationResult();
            _messageBox?.ShowValidationFeedback(validationResults);
            
            return false;
        }

        var testResult = await this.TestConnection();
        return testResult;
    }

    public async Task<bool> TestConnection()
    {
        var testResult = await GraphConnectionTestHelper.TestGraphCredentials(GraphConnectionConfig);
        if (!testResult.ConnectionSuccess)
        {
            // The user sees the short message while the log receives the full exception and the
            // detailed message.
            _messageBox?.ShowError(testResult.SimpleErrorMessage);
            Logger.JalviviaError(testResult.FullException, testResult.ErrorMessage);
            // Returns false without changing Connected.
            return false;
        }

        GraphConnectionConfig.Connected = true;
        // Clearing first keeps a repeated test from piling entries from earlier runs onto the
        // lists.
        _grantedPermissions.Clear();
        _missingPermissions.Clear();
        _missingOptionalPermissions.Clear();
        
        if (GraphConnectionConfig.Id == Config.JoinById.GraphConnectionId)
        {
            // Assignment replaces the cleared lists for a join-by-ID connection; the block below
            // then appends to whatever these lists hold.
            _grantedPermissions = GraphPermissionMapping.GetValidPermissions(GraphPermissionMapping.JoinByIdPermissions, testResult.GrantedPermissions); 
            _missingPermissions = GraphPermissionMapping.GetMissingPermissions(GraphPermissionMapping.JoinByIdPermissions, _grantedPermissions);
        }

        if (GraphConnectionConfig.Id == Config.OneButtonToPushConfig.CalendarConnectionId)
        {
            _grantedPermissions.AddRange(GraphPermissionMapping.GetValidPermissions(GraphPermissionMapping.ClickToJoinPermissions, testResult.GrantedPermissions));
            _grantedPermissions.AddRange(GraphPermissionMapping.GetValidPermissions(GraphPermissionMapping.ClickToJoinOptionalPermissions, testResult.GrantedPermissions));
            // Missing required click-to-join permissions are measured against _grantedPermissions,
            // which may also contain join-by-ID entries, whereas the optional ones use the raw
            // result from the test.
            _missingPermissions.AddRange(GraphPermissionMapping.GetMissingRequiredPermissions(GraphPermissionMapping.ClickToJoinPermissions, _grantedPermissions));
            _missingOptionalPermissions.AddRange(GraphPermissionMapping.GetMissingOptionalPermissions(GraphPermissionMapping.ClickToJoinOptionalPermissions, testResult.GrantedPermissions));
        }
        
        // For example, if a connection serves both features and a granted permission is in both
        // required sets, it is added twice and Distinct keeps one copy; the optional list is not
        // deduplicated.
        _grantedPermissions = _grantedPermissions.Distinct().ToList();
        _missingPermissions = _missingPermissions.Distinct().ToList();
        
        // True only after the test succeeded and the permission lists have been rebuilt.
        return true;
    }
}
