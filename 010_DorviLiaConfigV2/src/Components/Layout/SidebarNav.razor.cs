/*
 * Renders the sidebar: primary links, collapsible groups of links, then bottom links, each as a
 * NavLink with an icon and a title. Whether each group is open is kept in a dictionary keyed by
 * group title. That dictionary is stored as JSON in browser local storage through the JS functions
 * getLocalStorageItem and setLocalStorageItem. Loading is attempted in OnAfterRenderAsync after
 * every render until it succeeds. From then on, every parameter update forces open the group that
 * contains the current page, and every toggle writes the whole dictionary back.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using DorviLia.ConfigV2.Helpers.Navigation;
using DorviLia.Core.Library.Log.ModernLog;
using System.Text.Json;
using Telerik.Blazor.Components;
using Telerik.SvgIcons;

namespace DorviLia.ConfigV2.Components.Layout;

[Authorize(Policy = "ConfigAccess")]
public class SidebarNav : ComponentBase
{
	[Inject]
	private ILogger<SidebarNav> Logger { get; set; }

	[Inject]
	private IJSRuntime JsRuntime { get; set; }

	[Parameter]
	public bool Expanded { get; set; }

	[Parameter]
	public IReadOnlyList<PageItem> PrimaryItems { get; set; } = Array.Empty<PageItem>();

	[Parameter]
	public IReadOnlyList<PageItem> BottomItems { get; set; } = Array.Empty<PageItem>();

	[Parameter]
	public IReadOnlyList<SidebarNavGroup> NavigationGroups { get; set; } = Array.Empty<SidebarNavGroup>();

	[Parameter]
	public PageItem CurrentPage { get; set; }

	[Parameter]
	public EventCallback<PageItem> NavigationSelected { get; set; }

	/// <summary>
	/// Group title to expanded flag; a title with no entry counts as collapsed. Keys are compared
	/// case-sensitively, and LoadState replaces the whole instance.
	/// </summary>
	private Dictionary<string, bool> _groupExpansion = new(StringComparer.InvariantCulture);

	private readonly string _storageId = "sidebar-state";

	/// <summary>
	/// Stays false until LoadState succeeds. Until then OnAfterRenderAsync keeps retrying, and
	/// OnParametersSet does not touch the dictionary.
	/// </summary>
	private bool _stateLoaded;

	private string SidebarClass => Expanded ? "veldelor-sidebar veldelor-sidebar--expanded" : "veldelor-sidebar";

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.OpenElement(0, "aside");
		builder.AddAttribute(1, "class", SidebarClass);
		builder.OpenElement(2, "nav");
		builder.AddAttribute(3, "class", "veldelor-sidebar-nav");
		builder.AddAttribute(4, "aria-label", "Primary");

		foreach (var item in PrimaryItems)
		{
			// Each link sits in its own region, so the sequence numbers 0–11 used inside
			// RenderNavLink are scoped to it and do not clash with the numbers in this method,
			// even across loop passes.
			builder.OpenRegion(5);
			RenderNavLink(builder, item, "veldelor-sidebar-link veldelor-sidebar-link--home");
			builder.CloseRegion();
		}

		foreach (var group in NavigationGroups)
		{
			var expanded = IsGroupExpanded(group.Title);

			builder.OpenElement(6, "section");
			builder.AddAttribute(7, "class", "veldelor-sidebar-group");

			builder.OpenElement(8, "button");
			builder.AddAttribute(9, "type", "button");
			builder.AddAttribute(10, "class", "veldelor-sidebar-group-toggle");
			builder.AddAttribute(11, "aria-expanded", expanded);
			// The lambda captures the per-iteration foreach variable, so each button toggles its
			// own group's title.
			builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleGroup(group.Title)));
			builder.OpenElement(13, "span");
			builder.AddContent(14, group.Title);
			builder.CloseElement();
			builder.AddMarkupContent(15, "\n");
			builder.OpenComponent<TelerikSvgIcon>(16);
			builder.AddComponentParameter(17, "Icon", SvgIcon.ChevronDown);
			builder.AddComponentParameter(18, "Class", expanded ? "veldelor-sidebar-group-icon veldelor-sidebar-group-icon--expanded" : "veldelor-sidebar-group-icon");
			builder.CloseComponent();
			builder.CloseElement();

			// Collapsed groups render only their toggle button; their links are left out of the
			// markup entirely.
			if (expanded)
			{
				builder.OpenElement(19, "div");
				builder.AddAttribute(20, "class", "veldelor-sidebar-group-items");
				foreach (var item in group.Items)
				{
					builder.OpenRegion(21);
					RenderNavLink(builder, item, "veldelor-sidebar-link");
					builder.CloseRegion();
				}
				builder.CloseElement();
			}

			builder.CloseElement();
		}

		foreach (var item in BottomItems)
		{
			builder.OpenRegion(22);
			RenderNavLink(builder, item, "veldelor-sidebar-link veldelor-sidebar-link--home");
			builder.CloseRegion();
		}

		builder.CloseElement();
		builder.CloseElement();
	}

	private void RenderNavLink(RenderTreeBuilder builder, PageItem item, string cssClass)
	{
		builder.OpenComponent<NavLink>(0);
		builder.AddComponentParameter(1, "href", item.Url);
		// NavLinkMatch.All makes the link active only when the whole URL matches, not just a
		// prefix.
		builder.AddComponentParameter(2, "Match", NavLinkMatch.All);
		builder.AddComponentParameter(3, "class", cssClass);
		builder.AddComponentParameter(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnNavigationSelected(item)));
		builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(content =>
		{
			content.OpenComponent<TelerikSvgIcon>(6);
			content.AddComponentParameter(7, "Icon", item.Icon);
			content.AddComponentParameter(8, "Variant", item.IconVariant);
			content.CloseComponent();
			content.AddMarkupContent(9, "\n");
			content.OpenElement(10, "span");
			content.AddContent(11, item.Title);
			content.CloseElement();
		}));
		builder.CloseComponent();
	}

	protected override void OnParametersSet()
	{
		// Skipped before loading because LoadState would replace the dictionary anyway;
		// OnAfterRenderAsync applies the same step right after a successful load.
		if (_stateLoaded)
		{
			EnsureActiveGroupExpanded();
		}
	}

	protected override async Task OnAfterRenderAsync(bool firstRender)
	{
		// This runs after every render, not just the first; a failed load returns false, so the
		// next render tries again.
		if (_stateLoaded)
		{
			return;
		}
		if (!(await LoadState()))
		{
			return;
		}
		// Applied after loading, so a stored collapsed state cannot hide the current page's group.
		// The flag is set before re-rendering so the render this triggers does not load again.
		EnsureActiveGroupExpanded();
		_stateLoaded = true;
		await InvokeAsync(StateHasChanged);
	}

	private Task OnNavigationSelected(PageItem item)
    {
        return NavigationSelected.InvokeAsync(item);
    }

	private async Task ToggleGroup(string title)
	{
		// The flip starts from the effective value, so an unknown title becomes true. Example: the
		// first click on "Reports" reads false and stores true.
		_groupExpansion[title] = !IsGroupExpanded(title);
		// Save failures are only logged, so the in-memory toggle still takes effect for this
		// session.
		await SaveState();
	}

	private bool IsGroupExpanded(string title)
	{
		if (!_groupExpansion.TryGetValue(title, out var value))
		{
			return false;
		}

		return value;
	}

	private void EnsureActiveGroupExpanded()
	{
        if (CurrentPage == null)
        {
            return;
        }

		foreach (var group in NavigationGroups)
		{
			// URLs are compared case-insensitively. This only opens groups and never closes
			// others, and a page listed in several groups opens each of them.
			if (group.Items.Any(item => string.Equals(item.Url, CurrentPage.Url, StringComparison.InvariantCultureIgnoreCase)))
			{
				_groupExpansion[group.Title] = true;
			}
		}
	}

	private async Task<bool> LoadState()
	{
		try
		{
			string json = await JsRuntime.InvokeAsync<string>("getLocalStorageItem", [_storageId]);

			// An empty or whitespace value keeps the current dictionary and still counts as a
			// successful load. A stored JSON null deserializes to null and yields an empty
			// dictionary.
			if (!string.IsNullOrWhiteSpace(json))
			{
				var dict = JsonSerializer.Deserialize<Dictionary<string, bool>>(json);
				// The entries are copied into a new dictionary so the InvariantCulture comparer is
				// used; the deserialized dictionary has the default comparer.
				_groupExpansion = dict == null
					? new Dictionary<string, bool>(StringComparer.InvariantCulture)
					: new Dictionary<string, bool>(dict, StringComparer.InvariantCulture);
			}

			return true;
		}
		catch (Exception ex)
		{
			Logger.JalviviaDebug($"Failed to load state for side nav: {ex.Message}");
			return false;
		}
	}

	private async Task SaveState()
	{
		try
		{
			string json = JsonSerializer.Serialize(_groupExpansion);
			await JsRuntime.InvokeVoidAsync("setLocalStorageItem", [_storageId, json]);
		}
		catch (Exception ex)
		{
			Logger.JalviviaDebug($"Failed to save state for side nav: {ex.Message}");
		}
	}
}
