/*
 * Renders a home-page tile that summarizes JOIN By ID setup: a progress bar, a numbered list of
 * configuration steps with status icons, a permission card when the linked Graph connection is
 * connected, and a button that opens the JOIN By ID configuration page. OnInitialized seeds the
 * steps as incomplete and finds the Graph connection in Config. After the first render,
 * UpdateConfigurationSteps tests the connection's credentials, fills the permission lists and
 * marks the steps, and StateHasChanged then redraws the tile with those results. The progress
 * value is the share of steps marked complete.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using DorviLia.Config.Library.Models.V2;
using DorviLia.ConfigV2.Components.Graph;
using DorviLia.ConfigV2.Helpers;
using DorviLia.ConfigV2.Helpers.Navigation;
using Telerik.Blazor.Components;
using Telerik.SvgIcons;

namespace DorviLia.ConfigV2.Components.JoinById;

[Authorize(Policy = "ConfigAccess")]
public class JoinByIdConfigurationTile : ComponentBase
{
    /// <summary>
    /// Both permission lists start empty and are replaced, not appended to, by
    /// UpdateConfigurationSteps.
    /// </summary>
    private List<string> _missingPermissions = [];
    private List<string> _grantedPermissions = [];
    /// <summary>
    /// List order is display order, and step names double as lookup keys in
    /// UpdateConfigurationSteps, so a renamed step must be renamed there too.
    /// </summary>
    private readonly List<ConfigurationStep> _configurationSteps = [];
    /// <summary>
    /// Null when no entry in Config.GraphConnections has the Id in
    /// Config.JoinById.GraphConnectionId.
    /// </summary>
    private GraphConnection? _joinByIdGraph;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "home-tile-stack");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "home-tile-stack__content");
        builder.OpenElement(4, "div");
        builder.AddMarkupContent(5, "<style>\n        .width-100 {\n          width: 100%;\n          height: 10px;\n          border-radius: 0.5rem;\n        }\n      </style>\n\n      ");
        builder.OpenComponent<TelerikProgressBar>(6);
        builder.AddComponentParameter(7, "Class", "width-100");
        builder.AddComponentParameter(8, "Max", 100d);
        builder.AddComponentParameter(9, "Value", (double)ProgressPercent);
        builder.CloseComponent();
        builder.CloseElement();

        for (var index = 0; index < _configurationSteps.Count; index++)
        {
            var step = _configurationSteps[index];
            builder.OpenElement(10, "h3");
            builder.OpenElement(11, "span");
            builder.AddAttribute(12, "style", "margin-right: 0.5rem");
            // Numbering is 1-based, so the first step shows "1.".
            builder.AddContent(13, index + 1);
            builder.AddContent(14, ".");
            builder.CloseElement();

            // An untested step shows a question icon, and a tested, complete step shows a check. A
            // tested but incomplete step shows no icon.
            if (!step.IsTested)
            {
                builder.OpenComponent<TelerikSvgIcon>(15);
                builder.AddComponentParameter(16, "Icon", (ISvgIcon)SvgIcon.QuestionCircle);
                builder.AddComponentParameter(17, "ThemeColor", "info");
                builder.AddComponentParameter(18, "Class", "icon-spacing");
                builder.CloseComponent();
            }
            else if (step.IsComplete)
            {
                builder.OpenComponent<TelerikSvgIcon>(19);
                builder.AddComponentParameter(20, "Icon", (ISvgIcon)SvgIcon.Check);
                builder.AddComponentParameter(21, "ThemeColor", "success");
                builder.AddComponentParameter(22, "Class", "icon-spacing");
                builder.CloseComponent();
            }

            if (step.ShouldShowNumber)
            {
                builder.OpenElement(23, "span");
                builder.AddAttribute(24, "style", "margin-left: 0.5rem;");
                builder.AddContent(25, step.Count);
                builder.CloseElement();
            }

            builder.OpenElement(26, "span");
            builder.AddAttribute(27, "style", "margin-left: 0.5rem;");
            builder.AddContent(28, step.Name);
            builder.CloseElement();
            builder.CloseElement();
        }

        // The card needs a connection that reports Connected. A connection that exists but is
        // disconnected still has its permissions tested, but they are not shown.
        if (_joinByIdGraph?.Connected == true)
        {
            builder.OpenComponent<PermissionCard>(29);
            builder.AddComponentParameter(30, "GrantedPermissions", _grantedPermissions);
            builder.AddComponentParameter(31, "MissingPermissions", _missingPermissions);
            builder.CloseComponent();
        }

        // Closes the content div. The actions div that follows is a sibling inside the outer tile
        // div.
        builder.CloseElement();
        builder.AddMarkupContent(32, "\n\n  ");
        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "class", "home-tile-actions");
        builder.OpenComponent<TelerikButton>(35);
        builder.AddComponentParameter(36, "Icon", (object)SvgIcon.Gear);
        builder.AddComponentParameter(37, "ThemeColor", "primary");
        builder.AddComponentParameter(38, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NavManager.NavigateTo(NavItems.JoinById.Url)));
        builder.AddAttribute(39, "ChildContent", (RenderFragment)(content => content.AddContent(40, "Configure JOIN By ID")));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        _configurationSteps.Add(new ConfigurationStep
        {
            Name = "Calendar Authentication",
            IsComplete = false
        });

        _configurationSteps.Add(new ConfigurationStep
        {
            Name = "Add Calendar Groups",
            IsComplete = false
        });

        // The lookup happens here so the first render already knows about the connection, while
        // the permission lists are still empty.
        _joinByIdGraph = Config.GraphConnections.FirstOrDefault(x => x.Id == Config.JoinById.GraphConnectionId);
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // The tile first renders at 0% with both steps incomplete. Because OnAfterRenderAsync
            // does not re-render by itself, StateHasChanged is needed to show the updated steps.
            await UpdateConfigurationSteps();
            StateHasChanged();
        }
    }

    private async Task UpdateConfigurationSteps()
    {
        // The connection is looked up again so the update uses the current Config.
        _joinByIdGraph = Config.GraphConnections.FirstOrDefault(x => x.Id == Config.JoinById.GraphConnectionId);

        // First throws if the step is missing, unlike the FirstOrDefault lookup used below.
        var calendarAuthStep = _configurationSteps.First(s => s.Name == "Calendar Authentication");
        calendarAuthStep.IsTested = true;
        calendarAuthStep.IsComplete = _joinByIdGraph?.Connected == true;

        if (_joinByIdGraph is not null)
        {
            // The test runs only when a connection was found, so with no connection both
            // permission lists stay empty. Granted keeps the JOIN By ID permissions that the test
            // reported, and missing is the remainder of that required set.
            var testResult = await GraphConnectionTestHelper.TestGraphCredentials(_joinByIdGraph);
            _grantedPermissions = GraphPermissionMapping.GetValidPermissions(GraphPermissionMapping.JoinByIdPermissions, testResult.GrantedPermissions);
            _missingPermissions = GraphPermissionMapping.GetMissingPermissions(GraphPermissionMapping.JoinByIdPermissions, _grantedPermissions);
        }

        var calendarGroupStep = _configurationSteps.FirstOrDefault(s => s.Name == "Add Calendar Groups");
        if (calendarGroupStep != null)
        {
            calendarGroupStep.IsTested = true;
            // Completion is set only to true here. With zero groups the step keeps its earlier
            // IsComplete value.
            calendarGroupStep.Count = Config.JoinById.JoinByIdGroups.Count;
            if (calendarGroupStep.Count > 0)
            {
                calendarGroupStep.IsComplete = true;
            }
        }
    }

    private int CompletedCount => _configurationSteps.Count(s => s.IsComplete);
    private int TotalCount => _configurationSteps.Count;
    /// <summary>
    /// The division happens in double and the cast truncates. For example, 1 of 2 gives 50, and 1
    /// of 3 gives 33.3, which is stored as 33.
    /// </summary>
    private int ProgressPercent => (int)((double)CompletedCount / TotalCount * 100);

    /// <summary>
    /// Required input. Every lookup above reads from it.
    /// </summary>
    [Parameter]
    [EditorRequired]
    public FullConfig Config { get; set; } = default!;

    [Inject]
    private IGraphConnectionTestHelper GraphConnectionTestHelper { get; set; } = default!;

    [Inject]
    private NavigationManager NavManager { get; set; } = default!;
}
