/*
 * Renders a choice of calendar service as selectable cards and reports the chosen one through the
 * OnConfirm callback. During initialization it asks the feature visibility service whether
 * on-premises features apply, and only then adds the Exchange card. Each card's change handler
 * clears the other flags when its own card is turned on, so the three booleans behave as one
 * choice. Confirm shows an error in the captured message box when nothing is selected, and
 * otherwise passes a fixed option string to OnConfirm.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using DorviLia.BlazorComponentLibrary.Components;
using DorviLia.BlazorComponentLibrary.Icons;
using DorviLia.ConfigV2.Components.Utils;
using DorviLia.ConfigV2.Services;
using DorviLia.Core.Library;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using Telerik.SvgIcons;

namespace DorviLia.ConfigV2.Components.ConfigurationSetup;

/// <summary>
/// Only users who satisfy the "ConfigAccess" authorization policy can reach this component.
/// </summary>
[Authorize(Policy = "ConfigAccess")]
public class PrimaryCalendar : ComponentBase
{
    [Inject]
    private ISuiteCloudHelper SuiteCloudHelper { get; set; }
    
    [Parameter]
    public EventCallback<string> OnConfirm { get; set; }
    
    [Inject]
    private ConfigV2FeatureVisibilityService FeatureVisibilityService { get; set; }
    
    /// <summary>
    /// After any handler runs, at most one of these three flags is true, and all false means no
    /// choice has been made yet.
    /// </summary>
    private bool _microsoft365 = false;
    private bool _googleCal = false;
    private bool _exchangeEws = false;
    private VeldelorMessageBox _messageBox;
    /// <summary>
    /// This stays false until the service call in OnInitializedAsync completes, so any render
    /// before that shows only the two cloud cards.
    /// </summary>
    private bool _showOnPremFeatures;
    
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<h4 class=\"mb-4\">Which calender service will be used to integrate with?</h4>");
        
        builder.OpenComponent<WarningBox>(1);
        builder.AddComponentParameter(2, "WarningText", "This option cannot be changed once set.");
        builder.CloseComponent();
        
        builder.OpenComponent<TelerikStackLayout>(3);
        builder.AddComponentParameter(4, "Class", "mb-4");
        builder.AddComponentParameter(5, "Spacing", "20px");
        builder.AddComponentParameter(6, "Orientation", StackLayoutOrientation.Horizontal);
        builder.AddComponentParameter(7, "VerticalAlign", StackLayoutVerticalAlign.Stretch);
        // The cards get sequence numbers 0, 1 and 2 inside this child fragment, so the optional
        // third card does not shift the numbers of the first two.
        builder.AddComponentParameter(8, "ChildContent", (RenderFragment)(content =>
        {
            AddCard(content, 0, _microsoft365, HandleValueChangeM365, "m365-card", CardBody(SkyIcon.M365, "Microsoft 365"));
            AddCard(content, 1, _googleCal, HandleValueChangeGCal, "gcal-card", CardBody(SkyIcon.Gcal, "Google Calendar"));
            
            if (_showOnPremFeatures)
            {
                AddCard(content, 2, _exchangeEws, HandleValueChangeEws, "ews-card", CardBody(SkyIcon.M365, "Microsoft Exchange"));
            }
        }));
        builder.CloseComponent();
        
        builder.OpenComponent<VeldelorMessageBox>(9);
        // The reference is assigned only after rendering, so Confirm calls the message box through
        // a null-conditional.
        builder.AddComponentReferenceCapture(10, reference => _messageBox = (VeldelorMessageBox)reference);
        builder.CloseComponent();
        
        builder.OpenComponent<TelerikButton>(11);
        builder.AddComponentParameter(12, "Id", "confirm-primary-calendar");
        builder.AddComponentParameter(13, "ThemeColor", "primary");
        builder.AddComponentParameter(14, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(Confirm)));
        builder.AddComponentParameter(15, "ChildContent", (RenderFragment)(child => child.AddContent(0, "Confirm")));
        builder.CloseComponent();
    }
    
    private void AddCard(RenderTreeBuilder builder, int sequence, bool value, Action<bool> onChanged, string testId, RenderFragment body)
    {
        // Wrapping each card in its own region gives it a separate sequence scope, which lets
        // every card reuse the inner numbers 0 to 4.
        builder.OpenRegion(sequence);
        builder.OpenComponent<VeldelorSelectableCard>(0);
        builder.AddComponentParameter(1, "Value", value);
        // The callback is created with this component as its receiver, so the component re-renders
        // after the handler updates the flags.
        builder.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<bool>(this, onChanged));
        builder.AddComponentParameter(3, "TestId", testId);
        builder.AddComponentParameter(4, "Body", body);
        builder.CloseComponent();
        builder.CloseRegion();
    }
    
    private static RenderFragment CardBody(ISvgIcon icon, string label) => builder =>
    {
        builder.OpenComponent<TelerikSvgIcon>(0);
        builder.AddComponentParameter(1, "Icon", icon);
        builder.AddComponentParameter(2, "Size", "xxxl");
        builder.CloseComponent();
        
        builder.OpenElement(3, "span");
        builder.AddAttribute(4, "class", "toggle-label");
        builder.AddContent(5, label);
        builder.CloseElement();
    };
    
    protected override async Task OnInitializedAsync()
    {
        _showOnPremFeatures = await FeatureVisibilityService.ShouldShowOnPremFeaturesAsync();
    }
    
    /// <summary>
    /// Selecting a card clears the other two flags. Deselecting it clears only this flag and leaves
    /// nothing selected.
    /// </summary>
    private void HandleValueChangeM365(bool value)
    {
        if (value)
        {
            _googleCal = false;
            _exchangeEws = false;
        }
        
        _microsoft365 = value;
    }
    
    private void HandleValueChangeGCal(bool value)
    {
        if (value)
        {
            _microsoft365 = false;
            _exchangeEws = false;
        }
        
        _googleCal = value;
    }
    
    private void HandleValueChangeEws(bool value)
    {
        if (value)
        {
            _microsoft365 = false;
            _googleCal = false;
        }
        
        _exchangeEws = value;
    }
    
    private async Task Confirm()
    {
        // With nothing selected, the method stops after the error, so OnConfirm never receives the
        // empty string.
        if (!_googleCal && !_microsoft365 && !_exchangeEws)
        {
            _messageBox?.ShowError("Please select a calendar option.", "", true);
            return;
        }
        
        var confirmedOption = string.Empty;
        
        // The order of checks would only matter if several flags were true, which the handlers
        // prevent. For example, selecting Google Calendar yields "Gcal".
        if (_microsoft365)
        {
            confirmedOption = "Microsoft365";
        }
        else if (_googleCal)
        {
            confirmedOption = "Gcal";
        }
        else if (_exchangeEws)
        {
            confirmedOption = "Ews";
        }
        
        // The parent receives exactly one of "Microsoft365", "Gcal" or "Ews".
        await OnConfirm.InvokeAsync(confirmedOption);
    }
}
