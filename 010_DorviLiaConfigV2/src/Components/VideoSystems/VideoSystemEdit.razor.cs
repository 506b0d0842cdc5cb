/*
 * Builds the edit form for one video system by hand with RenderTreeBuilder, as a stack of
 * collapsible sections: general, device settings, macros (shown only in some cases), calendar and
 * Teams certificate. The parent supplies the VideoSystemVM and FullConfig, and every handler
 * writes its change straight into that shared VideoSystem object. Each accepted change then ends
 * in NotifyFormChanged, which raises OnFormFieldChanged and re-renders. OnParametersSet recomputes
 * _showOnPremFeatures, which decides whether several fields and sections appear. Lobby Auto Admit
 * and a Teams device certificate are kept mutually exclusive, both when the switch is toggled and
 * through the public ValidateTeamsAuthSettings check.
 */
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;
using DorviLia.BlazorComponentLibrary.Components;
using DorviLia.Config.Library.DB;
using DorviLia.ConfigV2.Components.Utils;
using DorviLia.ConfigV2.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Authorization;
using DorviLia.Appliance.Core.Library.Config.Models;
using DorviLia.Config.Library.Models.Certificates;
using DorviLia.Config.Library.Models.V2;
using DorviLia.Config.Library.Models.VideoSystems;
using System.Linq.Expressions;
using Telerik.Blazor;
using Telerik.Blazor.Components;
namespace DorviLia.ConfigV2.Components.VideoSystems;


/// <summary>
/// Rendering is limited to users who satisfy the ConfigAccess authorization policy.
/// </summary>
[Authorize(Policy = "ConfigAccess")]
public class VideoSystemEdit : ComponentBase
{
    /// <summary>
    /// Set once in OnInitialized from VideoSystem.URI, before any edits. Both certificate child
    /// components receive this value as OriginalUri rather than the live URI, and later parameter
    /// updates do not refresh it.
    /// </summary>
    private string _originalUri;
    [Inject]
    private ConfigV2FeatureVisibilityService FeatureVisibilityService { get; set; }
    [Inject]
    private IVideoSystemDeviceCertificatesRepo VideoSystemDeviceCertificatesRepo { get; set; }
    [Inject]
    private ILobbyCertificateRepo LobbyCertificateRepo { get; set; }
    /// <summary>
    /// Filled by reference capture only when BuildCertificateSection takes the uploader branch, so
    /// it is null until that branch has rendered. HasDeviceCertificateConfigured reads it.
    /// </summary>
    public DeviceCertUploader CertUploader { get; private set; }
    /// <summary>
    /// Filled by reference capture only when AutoGenerateCertificates is on; otherwise it stays
    /// null. HasDeviceCertificateConfigured reads it.
    /// </summary>
    public DeviceCertAutoMode? DeviceCertAutoMode { get; private set; }
    [CascadingParameter]
    private DialogFactory? Dialogs { get; set; }

    [Parameter]
    [EditorRequired]
    public VideoSystemVM VideoSystem { get; set; }

    [Parameter]
    [EditorRequired]
    public FullConfig Config { get; set; }

    [Parameter]
    public EventCallback OnFormFieldChanged { get; set; }

    [Parameter]
    public EventCallback OnSave { get; set; }

    // Validation errors from parent component
    [Parameter]
    public string SipAddressValidationError { get; set; }

    /// <summary>
    /// Passed unchanged to CalendarSelector for display.
    /// </summary>
    [Parameter]
    public string CalendarValidationError { get; set; }

    /// <summary>
    /// Chooses which join-by-ID macro switches appear. False shows the single JoinById switch. True
    /// shows three per-service switches: Teams, Google and Zoom.
    /// </summary>
    [Parameter]
    public bool JbidPwd { get; set; } = false;

    /// <summary>
    /// Captured when BuildLobbyAutoAdmit renders. It is null before that, which is why every use
    /// goes through ?.
    /// </summary>
    private VeldelorMessageBox _lobbyAutoAdmitMessageBox;

    /// <summary>
    /// Reading this property writes an empty list into the model when ConnectivityPreferences is
    /// null. Rendering the interop picker can therefore change the model.
    /// </summary>
    private List<ConnectivityType> ConnectivityPreferences
        => VideoSystem.ConnectivityPreferences ??= new List<ConnectivityType>();

    // Macros accessors
    private VideosystemMacros Macros => VideoSystem.VideosystemMacros ??= new VideosystemMacros();

    /// <summary>
    /// Read-only shortcuts used both as switch values and as the switches' value expressions. Like
    /// Macros, reading them creates VideosystemMacros on the model if it is missing.
    /// </summary>
    private bool JoinByIdMacro => Macros.JoinById;
    private bool ConnectControlMacro => Macros.ConnectControl;
    private bool GoMacro => Macros.GoMacro;

    /// <summary>
    /// Recomputed in every OnParametersSet, which runs before each render. Sections built from it
    /// therefore follow the latest Config.
    /// </summary>
    private bool _showOnPremFeatures;

    /// <summary>
    /// Each section is a Collapsible whose Content is a method-group RenderFragment. Sequence
    /// numbers are fixed literals, one per call site, so the diff can match elements across renders
    /// even when the macros block is skipped.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "mb-2");
        builder.OpenComponent<Collapsible>(2);
        builder.AddComponentParameter(3, "Title", "General");
        builder.AddAttribute(4, "Content", (RenderFragment)BuildGeneralSection);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "mb-2");
        builder.OpenComponent<Collapsible>(7);
        builder.AddComponentParameter(8, "Title", "Device settings");
        builder.AddAttribute(9, "Content", (RenderFragment)BuildDeviceSettingsSection);
        builder.CloseComponent();
        builder.CloseElement();

        // Macros appear only when the model supports them, and only if on-prem features are shown
        // or the device is a Webex device. For example, a Webex device that supports macros gets
        // the section even when on-prem features are off.
        if ((_showOnPremFeatures || VideoSystem.IsWebexDevice) && VideoSystem.SupportsMacros())
        {
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "mb-2");
            builder.OpenComponent<Collapsible>(12);
            builder.AddComponentParameter(13, "Title", "Cisco macro management");
            builder.AddAttribute(14, "Content", (RenderFragment)BuildMacrosSection);
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "mb-2");
        builder.OpenComponent<Collapsible>(17);
        builder.AddComponentParameter(18, "Title", "Calendar");
        builder.AddAttribute(19, "Content", (RenderFragment)BuildCalendarSection);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "mb-2");
        builder.OpenComponent<Collapsible>(22);
        builder.AddComponentParameter(23, "Title", "Microsoft Teams Certificate");
        builder.AddAttribute(24, "Content", (RenderFragment)BuildCertificateSection);
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// DeviceForm gets the same VideoSystem instance, so its edits land in the model this component
    /// reads.
    /// </summary>
    private void BuildGeneralSection(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DeviceForm>(0);
        builder.AddComponentParameter(1, "VideoSystem", VideoSystem);
        builder.AddComponentParameter(2, "ShowOnPremFeatures", _showOnPremFeatures);
        builder.AddComponentParameter(3, "OnFormFieldChanged", OnFormFieldChanged);
        builder.AddComponentParameter(4, "SipAddressValidationError", SipAddressValidationError);
        builder.CloseComponent();
    }

    /// <summary>
    /// Every picker gets its current value plus a ValueChanged handler defined below. The pickers
    /// never write the model themselves; the handlers update VideoSystem and then notify.
    /// </summary>
    private void BuildDeviceSettingsSection(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "video-system-settings");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "video-system-settings__field");
        builder.OpenElement(4, "label");
        builder.AddContent(5, "Manufacturer");
        builder.CloseElement();
        builder.OpenComponent<ManufacturerPicker>(6);
        builder.AddComponentParameter(7, "Value", VideoSystem.Type);
        builder.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<string>(this, OnManufacturerChanged));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "video-system-settings__field");
        builder.OpenElement(11, "label");
        builder.AddContent(12, "Screen setup");
        builder.CloseElement();
        builder.OpenComponent<ScreenSetupPicker>(13);
        builder.AddComponentParameter(14, "Value", VideoSystem.DualScreenSetting);
        builder.AddComponentParameter(15, "ValueChanged", EventCallback.Factory.Create<DualScreenOptions>(this, OnScreenSetupChanged));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "video-system-settings__field");
        builder.OpenElement(18, "label");
        builder.AddContent(19, "Interop priority");
        builder.CloseElement();
        builder.OpenComponent<InteropPriorityPicker>(20);
        builder.AddComponentParameter(21, "Value", ConnectivityPreferences);
        builder.AddComponentParameter(22, "ValueChanged", EventCallback.Factory.Create<List<ConnectivityType>>(this, OnConnectivityPreferencesChanged));
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "video-system-settings__field");
        builder.OpenElement(25, "label");
        builder.AddAttribute(26, "for", "connectivity-type");
        builder.AddContent(27, "Connectivity Type");
        builder.CloseElement();
        // Besides the value, the picker receives manufacturer, endpoint type, the on-prem flag and
        // the Webex flag. OnManufacturerChanged separately resets ConnectivityType when the new
        // manufacturer's options lack the current value.
        builder.OpenComponent<ConnectivityTypePicker>(28);
        builder.AddComponentParameter(29, "Value", VideoSystem.ConnectivityType);
        builder.AddComponentParameter(30, "ValueChanged", EventCallback.Factory.Create<VideoSystemConnectivityType?>(this, OnConnectivityTypeChanged));
        builder.AddComponentParameter(31, "Manufacturer", VideoSystem.Type);
        builder.AddComponentParameter(32, "EndpointType", VideoSystem.EndpointType);
        builder.AddComponentParameter(33, "ShowOnPremFeatures", _showOnPremFeatures);
        builder.AddComponentParameter(34, "IsWebexDevice", VideoSystem.IsWebexDevice);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenComponent<TelerikStackLayout>(35);
        builder.AddComponentParameter(36, "Orientation", StackLayoutOrientation.Vertical);
        builder.AddComponentParameter(37, "Spacing", "8px");
        builder.AddAttribute(38, "ChildContent", (RenderFragment)BuildLobbyAutoAdmit);
        builder.CloseComponent();

        // The DHCP switch appears only when three things hold: on-prem features are shown, Type
        // equals "1", and EndpointType is not Webex. Its sequence 39 opens a region inside
        // RenderSwitch.
        if (_showOnPremFeatures && VideoSystem.Type == "1" && VideoSystem.EndpointType != EndpointTypes.Webex)
        {
            RenderSwitch(builder, 39, "DHCP (Track IP changes)", VideoSystem.DhcpTracking, OnDhcpTrackingChanged, () => VideoSystem.DhcpTracking);
        }

        builder.CloseElement();
    }

    /// <summary>
    /// The switch uses OnChange instead of ValueChanged, so LobbyEnabled is written only by
    /// OnLobbyAutoAdmitChanged after its checks. When a check rejects the change, the handler
    /// forces the value back to false and re-renders so the switch shows off.
    /// </summary>
    private void BuildLobbyAutoAdmit(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "video-system-settings__field video-system-settings__field--inline");
        builder.OpenElement(2, "label");
        builder.AddContent(3, "Lobby Auto Admit");
        builder.CloseElement();
        builder.OpenComponent<TelerikSwitch<bool>>(4);
        builder.AddComponentParameter(5, "OffLabel", " ");
        builder.AddComponentParameter(6, "OnLabel", " ");
        builder.AddComponentParameter(7, "Value", VideoSystem.LobbyEnabled);
        builder.AddComponentParameter(8, "ValueExpression", (Expression<Func<bool>>)(() => VideoSystem.LobbyEnabled));
        builder.AddComponentParameter(9, "OnChange", EventCallback.Factory.Create<object>(this, OnLobbyAutoAdmitChanged));
        builder.AddComponentParameter(10, "Size", "sm");
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "mb-2");
        builder.OpenComponent<VeldelorMessageBox>(13);
        // Stores the rendered message box so the lobby handler and ValidateTeamsAuthSettings can
        // show or clear warnings under the switch.
        builder.AddComponentReferenceCapture(14, value => _lobbyAutoAdmitMessageBox = (VeldelorMessageBox)value);
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Outer sequence numbers 2 to 8 must stay distinct within this fragment. The inner numbers are
    /// free because RenderSwitch wraps each switch in its own region.
    /// </summary>
    private void BuildMacrosSection(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "video-system-settings");

        // Exactly one of the two branches renders, so the single JoinById switch and the three
        // per-service switches never appear together.
        if (!JbidPwd)
        {
            RenderSwitch(builder, 2, "JOIN By ID Macro", JoinByIdMacro, OnJoinByIdMacroChanged, () => JoinByIdMacro);
        }
        else
        {
            RenderSwitch(builder, 3, "JOIN By ID Teams Macro", Macros.JoinByIdPwdTeams, OnJoinByIdPwdTeamsMacroChanged, () => Macros.JoinByIdPwdTeams);
            RenderSwitch(builder, 4, "JOIN By ID Google Macro", Macros.JoinByIdPwdGoogle, OnJoinByIdPwdGoogleMacroChanged, () => Macros.JoinByIdPwdGoogle);
            RenderSwitch(builder, 5, "JOIN By ID Zoom Macro", Macros.JoinByIdPwdZoom, OnJoinByIdPwdZoomMacroChanged, () => Macros.JoinByIdPwdZoom);
        }

        RenderSwitch(builder, 6, "Connect Control Macro", ConnectControlMacro, OnConnectControlMacroChanged, () => ConnectControlMacro);
        RenderSwitch(builder, 7, "GO Macro", GoMacro, OnGoMacroChanged, () => GoMacro);

        // Auto Dial is limited to on-prem setups, even when the section itself is shown for a
        // Webex device.
        if (_showOnPremFeatures)
        {
            RenderSwitch(builder, 8, "Auto Dial Macro", Macros.AutoDial, OnAutoDialMacroChanged, () => Macros.AutoDial);
        }

        builder.CloseElement();
    }

    /// <summary>
    /// This section expects Config.VmrPools to be non-null, since Any() is called on it directly.
    /// </summary>
    private void BuildCalendarSection(RenderTreeBuilder builder)
    {
        builder.OpenComponent<CalendarSelector>(0);
        builder.AddComponentParameter(1, "Config", Config);
        builder.AddComponentParameter(2, "VideoSystem", VideoSystem);
        builder.AddComponentParameter(3, "OnFormFieldChanged", OnFormFieldChanged);
        builder.AddComponentParameter(4, "CalendarValidationError", CalendarValidationError);
        builder.CloseComponent();

        // The pool dropdown appears only when at least one pool exists and RoomAddress is
        // non-empty. With no pools, or an empty address, only the calendar selector renders.
        if (Config.VmrPools.Any() && !string.IsNullOrEmpty(VideoSystem.RoomAddress))
        {
            builder.OpenElement(5, "label");
            builder.AddAttribute(6, "for", "device-vmr-pool");
            builder.AddAttribute(7, "class", "k-label k-form-label");
            builder.AddContent(8, "VMR Pool:");
            builder.CloseElement();

            builder.OpenComponent<TelerikDropDownList<VmrPoolViewModel, string>>(9);
            builder.AddComponentParameter(10, "Id", "device-vmr-pool");
            builder.AddComponentParameter(11, "Data", Config.VmrPools);
            builder.AddComponentParameter(12, "TextField", "Name");
            builder.AddComponentParameter(13, "ValueField", "Id");
            // DefaultText is what the list shows when VmrPoolId matches no pool, for example when
            // it is null.
            builder.AddComponentParameter(14, "DefaultText", "Default VMR Pool");
            // OnChange only notifies the parent. ValueChanged writes VmrPoolId. The two callbacks
            // split the work that NotifyFormChanged does elsewhere.
            builder.AddComponentParameter(15, "OnChange", EventCallback.Factory.Create<object>(this, (object value) => OnFormFieldChanged.InvokeAsync()));
            builder.AddComponentParameter(16, "Value", VideoSystem.VmrPoolId);
            builder.AddComponentParameter(17, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => { VideoSystem.VmrPoolId = value; }));
            builder.AddComponentParameter(18, "ValueExpression", (Expression<Func<string>>)(() => VideoSystem.VmrPoolId));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// AutoGenerateCertificates picks exactly one child per render: DeviceCertAutoMode when on,
    /// DeviceCertUploader when off. Only the rendered child's reference field is captured in that
    /// render.
    /// </summary>
    private void BuildCertificateSection(RenderTreeBuilder builder)
    {
        if (Config.TeamsCertificateConfig.AutoGenerateCertificates)
        {
            builder.OpenComponent<DeviceCertAutoMode>(0);
            builder.AddComponentParameter(1, "VideoSystem", VideoSystem);
            builder.AddComponentParameter(2, "TeamsCertificateConfig", Config.TeamsCertificateConfig);
            builder.AddComponentParameter(3, "OriginalUri", _originalUri);
            builder.AddComponentParameter(4, "OnFormFieldChanged", OnFormFieldChanged);
            builder.AddComponentReferenceCapture(5, value => DeviceCertAutoMode = (DeviceCertAutoMode)value);
            builder.CloseComponent();
            // Returning here keeps the uploader from rendering next to the auto-mode component.
            return;
        }

        builder.OpenComponent<DeviceCertUploader>(6);
        builder.AddComponentParameter(7, "VideoSystem", VideoSystem);
        builder.AddComponentParameter(8, "OriginalUri", _originalUri);
        builder.AddComponentParameter(9, "OnFormFieldChanged", OnFormFieldChanged);
        builder.AddComponentReferenceCapture(10, value => CertUploader = (DeviceCertUploader)value);
        builder.CloseComponent();
    }

    // Renders a labelled inline switch field
    private void RenderSwitch(RenderTreeBuilder builder, int sequence, string label, bool value, Func<bool, Task> onChanged, Expression<Func<bool>> valueExpression)
    {
        // The region gives each switch its own sequence space, so the inner numbers 0 to 10 can
        // repeat across calls. The caller's sequence must still be unique within its fragment.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "video-system-settings__field video-system-settings__field--inline");
        builder.OpenElement(2, "label");
        builder.AddContent(3, label);
        builder.CloseElement();
        builder.OpenComponent<TelerikSwitch<bool>>(4);
        builder.AddComponentParameter(5, "OffLabel", " ");
        builder.AddComponentParameter(6, "OnLabel", " ");
        builder.AddComponentParameter(7, "Value", value);
        // onChanged is the handler that writes the model and notifies. valueExpression identifies
        // the bound field for the switch.
        builder.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<bool>(this, onChanged));
        builder.AddComponentParameter(9, "ValueExpression", valueExpression);
        builder.AddComponentParameter(10, "Size", "sm");
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseRegion();
    }

    protected override void OnInitialized()
    {
        // Capturing here, not in OnParametersSet, keeps the first-seen URI even after the user
        // edits VideoSystem.URI.
        _originalUri = VideoSystem.URI;
        base.OnInitialized();
    }

    protected override void OnParametersSet()
    {
        // The flag also flows into the model. When on-prem features are hidden,
        // AllowMissingLocalConnectionDetails becomes true.
        _showOnPremFeatures = FeatureVisibilityService.ShouldShowOnPremFeatures(Config);
        VideoSystem.AllowMissingLocalConnectionDetails = !_showOnPremFeatures;
    }
    /// <summary>
    /// The order is fixed. First set Type, then derive the default EndpointType, then validate
    /// ConnectivityType against the options for that pair, and only then rebuild DialOption from
    /// the updated model.
    /// </summary>
    private async Task OnManufacturerChanged(string value)
    {
        VideoSystem.Type = value;
        VideoSystem.EndpointType = VideoSystemManufacturerMapper.GetDefaultEndpointType(value);

        // Example: if the current ConnectivityType is not a Key in GetOptions(newType,
        // newEndpoint), it falls back to Online. Otherwise the current value is kept.
        if (!VideoSystemConnectivityOptions.GetOptions(value, VideoSystem.EndpointType).Any(option => option.Key == VideoSystem.ConnectivityType))
        {
            VideoSystem.ConnectivityType = VideoSystemConnectivityType.Online;
        }

        // Keep DialOption in sync
        if (VideoSystem.ConnectivityType.HasValue)
        {
            // After the fallback ConnectivityType has a value. It can only stay null if an option
            // key matched null, and in that case DialOption is left untouched.
            VideoSystem.DialOption = VideoSystemConnectivityMapper.ToDialOption(VideoSystem);
        }

        await NotifyFormChanged();
    }

    private async Task OnConnectivityTypeChanged(VideoSystemConnectivityType? value)
    {
        // A cleared selection is ignored. The model keeps its previous type and no change is
        // reported.
        if (!value.HasValue)
        {
            return;
        }

        VideoSystem.ConnectivityType = value;
        // ToDialOption reads the whole model, so ConnectivityType must be assigned first.
        VideoSystem.DialOption = VideoSystemConnectivityMapper.ToDialOption(VideoSystem);
        await NotifyFormChanged();
    }

    // Handler for screen setup change
    private async Task OnScreenSetupChanged(DualScreenOptions value)
    {
        VideoSystem.DualScreenSetting = value;
        await NotifyFormChanged();
    }

    // Handler for connectivity preference order change
    private async Task OnConnectivityPreferencesChanged(List<ConnectivityType> value)
    {
        VideoSystem.ConnectivityPreferences = value;
        await NotifyFormChanged();
    }

    // Handler for DHCP tracking change
    private async Task OnDhcpTrackingChanged(bool value)
    {
        VideoSystem.DhcpTracking = value;
        await NotifyFormChanged();
    }

    private async Task OnLobbyAutoAdmitChanged(object value)
    {
        // OnChange delivers the new switch state boxed as object. A non-bool value would throw
        // here.
        var enabled = (bool)value;

        // Turning the switch off skips both checks, always succeeds and clears any warning.
        // Turning it on must first pass the certificate conflict check, then the lobby certificate
        // check.
        if (enabled && await HasDeviceCertificateConfigured())
        {
            VideoSystem.LobbyEnabled = false;
            // The model was forced to false. The re-render pushes that back into the switch, and
            // OnFormFieldChanged is deliberately not raised.
            await InvokeAsync(StateHasChanged);
            _lobbyAutoAdmitMessageBox?.ShowWarning("A device can either have a Microsoft Teams certificate or Lobby Auto Admit enabled, not both. Remove the certificate before enabling Lobby Auto Admit, or disable Lobby Auto Admit before adding a certificate.");
            return;
        }

        if (enabled && !await HasLobbyCertificates())
        {
            VideoSystem.LobbyEnabled = false;
            await InvokeAsync(StateHasChanged);
            _lobbyAutoAdmitMessageBox?.ShowWarning("Add at least one lobby user certificate before enabling Lobby Auto Admit on a device.");
            return;
        }

        _lobbyAutoAdmitMessageBox?.Clear();
        VideoSystem.LobbyEnabled = enabled;
        await NotifyFormChanged();
    }

    /// <summary>
    /// Returns true unless Lobby Auto Admit is on and a device certificate is also present. In that
    /// case it shows the conflict warning and returns false without changing the model. It is
    /// public so a holder of this component can run the check, for example before saving.
    /// </summary>
    public async Task<bool> ValidateTeamsAuthSettings()
    {
        if (!VideoSystem.LobbyEnabled || !await HasDeviceCertificateConfigured())
        {
            return true;
        }

        _lobbyAutoAdmitMessageBox?.ShowWarning("A device can either have a Microsoft Teams certificate or Lobby Auto Admit enabled, not both. Remove the certificate before enabling Lobby Auto Admit, or disable Lobby Auto Admit before adding a certificate.");
        return false;
    }

    /// <summary>
    /// Checks go cheapest first. It asks the in-memory state of the captured certificate children,
    /// then the model's CertificateId, and only then the repository by UniqueId. A blank UniqueId
    /// returns false without a query.
    /// </summary>
    private async Task<bool> HasDeviceCertificateConfigured()
    {
        if (CertUploader?.HasCertificateConfigured == true || DeviceCertAutoMode?.HasCertificateConfigured == true)
        {
            return true;
        }

        if (!string.IsNullOrWhiteSpace(VideoSystem.CertificateId))
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(VideoSystem.UniqueId))
        {
            return false;
        }

        var deviceCertificate = await VideoSystemDeviceCertificatesRepo.Get(VideoSystem.UniqueId);
        // A missing record and a blank certificate string both count as no certificate.
        return !string.IsNullOrWhiteSpace(deviceCertificate?.Certificate);
    }

    private async Task<bool> HasLobbyCertificates()
    {
        // Loads every lobby certificate only to test whether at least one exists. Any enabling
        // attempt fails while the list is empty.
        var lobbyCertificates = await LobbyCertificateRepo.GetAll();
        return lobbyCertificates.Any();
    }

    // Macro change handlers
    private async Task OnJoinByIdMacroChanged(bool value)
    {
        Macros.JoinById = value;
        await NotifyFormChanged();
    }

    private async Task OnConnectControlMacroChanged(bool value)
    {
        Macros.ConnectControl = value;
        await NotifyFormChanged();
    }

    private async Task OnJoinByIdPwdTeamsMacroChanged(bool value)
    {
        Macros.JoinByIdPwdTeams = value;
        await NotifyFormChanged();
    }

    private async Task OnJoinByIdPwdGoogleMacroChanged(bool value)
    {
        Macros.JoinByIdPwdGoogle = value;
        await NotifyFormChanged();
    }

    private async Task OnJoinByIdPwdZoomMacroChanged(bool value)
    {
        Macros.JoinByIdPwdZoom = value;
        await NotifyFormChanged();
    }

    private async Task OnGoMacroChanged(bool value)
    {
        Macros.GoMacro = value;
        await NotifyFormChanged();
    }

    private async Task OnAutoDialMacroChanged(bool value)
    {
        Macros.AutoDial = value;
        await NotifyFormChanged();
    }

    // Helper method to notify the form of changes
    private async Task NotifyFormChanged()
    {
        await OnFormFieldChanged.InvokeAsync();
        await InvokeAsync(StateHasChanged);
    }
}
