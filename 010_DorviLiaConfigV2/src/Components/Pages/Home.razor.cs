/*
 * Shows the dashboard for users who pass the "ConfigAccess" policy. On initialization it loads the
 * saved full config once and shows a loading box while waiting. It then renders a four-column
 * Telerik tile layout, choosing each tile from which features are configured and from the cascaded
 * primary calendar. A message box is rendered first in every state so that load errors have
 * somewhere to appear. After each render that has a config, the pending view transition is ended.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using DorviLia.BlazorComponentLibrary.Components;
using DorviLia.ConfigV2.Components.ClickToJoin;
using DorviLia.ConfigV2.Components.GoCalls;
using DorviLia.ConfigV2.Components.JoinById;
using DorviLia.ConfigV2.Components.Layout;
using DorviLia.ConfigV2.Components.License;
using DorviLia.ConfigV2.Components.Utils;
using DorviLia.ConfigV2.ConfigurationSetup;
using DorviLia.ConfigV2.Helpers.Navigation;
using DorviLia.ConfigV2.Services;
using Telerik.Blazor.Components;

namespace DorviLia.ConfigV2.Components.Pages
{
	/// <summary>
	/// The page answers both the root path and "home".
	/// </summary>
	[Authorize(Policy = "ConfigAccess")]
	[Route("/")]
	[Route("home")]
	[Layout(typeof(MainLayout))]
	public class Home : ComponentBase
	{
		/// <summary>
		/// Assigned by the reference capture during rendering, so it is unset until the first
		/// render has run.
		/// </summary>
		private VeldelorMessageBox _messageBox = null!;
		/// <summary>
		/// Stays null if loading fails, which leaves the page showing only the message box.
		/// </summary>
		private Config.Library.Models.V2.FullConfig? Config;
		private bool _loading;

		/// <summary>
		/// The cascaded calendar choice decides whether the JOIN By ID and Scan to JOIN tiles
		/// appear, and it also keys the tile layout.
		/// </summary>
		[CascadingParameter] private PrimaryCalendarOption _primaryCalendar { get; set; }

		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			// Rendered before any early return so it exists while loading, after a failure and
			// once loaded.
			builder.OpenComponent<VeldelorMessageBox>(0);
			builder.AddComponentReferenceCapture(1, value => _messageBox = (VeldelorMessageBox)value);
			builder.CloseComponent();

			if (_loading)
			{
				builder.OpenComponent<LoadingBox>(2);
				builder.CloseComponent();
				return;
			}

			if (Config == null) return;

			builder.OpenElement(3, "div");
			builder.AddAttribute(4, "class", "home-overview");
			builder.OpenComponent<TelerikTileLayout>(5);
			builder.AddComponentParameter(6, "Columns", 4);
			builder.AddComponentParameter(7, "ColumnWidth", "25%");
			builder.AddComponentParameter(8, "RowHeight", "150px");
			builder.AddComponentParameter(9, "Reorderable", false);
			builder.AddComponentParameter(10, "Resizable", true);
			builder.AddComponentParameter(11, "Class", "home-tiles");
			// Tiles render in a fixed order: JOIN By ID, Click to JOIN, Scan to JOIN, then
			// License, each two rows high.
			builder.AddAttribute(12, "TileLayoutItems", (RenderFragment)(tiles =>
			{
				// The JOIN By ID tile depends on calendar support; Configured then picks the
				// status tile or the setup-progress tile.
				if (PrimaryCalendarOptions.SupportsJoinById(_primaryCalendar))
				{
					if (Config.JoinById.Configured)
					{
						tiles.OpenComponent<TileLayoutItem>(13);
						tiles.AddComponentParameter(14, "HeaderText", "JOIN By ID Status");
						tiles.AddComponentParameter(15, "RowSpan", 2);
						tiles.AddAttribute(16, "Content", (RenderFragment)(content =>
						{
							content.OpenComponent<JoinByIdStatusTile>(17);
							content.CloseComponent();
						}));
						tiles.CloseComponent();
					}
					else
					{
						tiles.OpenComponent<TileLayoutItem>(18);
						tiles.AddComponentParameter(19, "HeaderText", "JOIN By ID Setup Progress");
						tiles.AddComponentParameter(20, "RowSpan", 2);
						tiles.AddAttribute(21, "Content", (RenderFragment)(content =>
						{
							content.OpenComponent<JoinByIdConfigurationTile>(22);
							// Only the setup-progress tiles and the license tile receive the
							// config; the status tiles get no parameters.
							content.AddComponentParameter(23, "Config", Config);
							content.CloseComponent();
						}));
						tiles.CloseComponent();
					}
				}

				if (Config.OneButtonToPushConfig.Configured)
				{
					tiles.OpenComponent<TileLayoutItem>(24);
					tiles.AddComponentParameter(25, "HeaderText", "Click to JOIN Status");
					tiles.AddComponentParameter(26, "RowSpan", 2);
					tiles.AddAttribute(27, "Content", (RenderFragment)(content =>
					{
						content.OpenComponent<ClickToJoinStatusTile>(28);
						content.CloseComponent();
					}));
					tiles.CloseComponent();
				}
				else
				{
					tiles.OpenComponent<TileLayoutItem>(29);
					tiles.AddComponentParameter(30, "HeaderText", "Click to JOIN Setup Progress");
					tiles.AddComponentParameter(31, "RowSpan", 2);
					tiles.AddAttribute(32, "Content", (RenderFragment)(content =>
					{
						content.OpenComponent<ClickToJoinSetupProgress>(33);
						content.AddComponentParameter(34, "Config", Config);
						content.CloseComponent();
					}));
					tiles.CloseComponent();
				}

				// For example, with Google Calendar and no JOIN By ID support, only the Click to
				// JOIN and License tiles remain.
				if (_primaryCalendar != PrimaryCalendarOption.GoogleCalendar)
				{
					tiles.OpenComponent<TileLayoutItem>(35);
					tiles.AddComponentParameter(36, "HeaderText", "Scan to JOIN");
					tiles.AddComponentParameter(37, "RowSpan", 2);
					tiles.AddAttribute(38, "Content", (RenderFragment)(content =>
					{
						content.OpenComponent<GoCallUsageStatusTile>(39);
						content.CloseComponent();
					}));
					tiles.CloseComponent();
				}

				// The License tile is rendered regardless of configuration or calendar.
				tiles.OpenComponent<TileLayoutItem>(40);
				tiles.AddComponentParameter(41, "HeaderText", "License");
				tiles.AddComponentParameter(42, "RowSpan", 2);
				tiles.AddAttribute(43, "Content", (RenderFragment)(content =>
				{
					content.OpenComponent<LicenseInformation>(44);
					content.AddComponentParameter(45, "Config", Config);
					content.CloseComponent();
				}));
				tiles.CloseComponent();
			}));
			// Keys the tile layout by calendar, so a change of calendar makes Blazor rebuild the
			// layout instead of diffing into the old tiles.
			builder.SetKey(_primaryCalendar);
			builder.CloseComponent();
			builder.CloseElement();
		}

		protected override async Task OnInitializedAsync()
		{
			try
			{
				// Set before the await, so the render that happens while the load is pending shows
				// the LoadingBox.
				_loading = true;
				Config = await configRepo.GetSavedConfig();
			}
			catch (Exception ex)
			{
				_messageBox?.ShowError("Failed to load the config. " + ex.Message);
			}

			// Cleared after both success and failure; the render that follows initialization then
			// shows either the tiles or nothing.
			_loading = false;
		}

		protected override async Task OnAfterRenderAsync(bool firstRender)
		{
			if (Config != null)
			{
				// Runs after every render once a config is present, not just the first one.
				await ViewTransition.EndAsync();
			}
		}

		[Inject] private Toolbelt.Blazor.ViewTransition.IViewTransition ViewTransition { get; set; } = null!;

		[Inject] private IConfigV2RepoService configRepo { get; set; } = null!;
	}
}
