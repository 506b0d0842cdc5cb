/*
 * Manages JOIN By ID settings. The page loads the saved config and the graph connection whose Id
 * matches JoinById.GraphConnectionId. While JOIN By ID is unconfigured it shows a wizard;
 * finishing the wizard saves and deploys the result, then returns to the home page. Once
 * configured, it shows a selection form and a read-only graph card. Selection changes are
 * debounced by one second, then saved along with the current DataFreshness value. Outdated,
 * validation and other errors are reported through the message box.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using DorviLia.Appliance.Core.Library.Exceptions;
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using DorviLia.BlazorComponentLibrary.Components;
using DorviLia.ConfigV2.Components.Graph;
using DorviLia.ConfigV2.Components.JoinById;
using DorviLia.ConfigV2.Components.Layout;
using DorviLia.ConfigV2.Components.Utils;
using DorviLia.ConfigV2.Helpers.Navigation;
using DorviLia.ConfigV2.Services;
using System.ComponentModel.DataAnnotations;

namespace DorviLia.ConfigV2.Components.Pages
{
	[Authorize(Policy = "ConfigAccess")]
	[Route("joinbyid")]
	[Layout(typeof(MainLayout))]
	public class JoinById : ComponentBase
	{
		private VeldelorMessageBox _messageBox = null!;
		/// <summary>
		/// Stays null if loading fails or no connection matches the configured Id.
		/// </summary>
		private Config.Library.Models.V2.GraphConnection? _graphConnection;
		private Config.Library.Models.V2.FullConfig? _config;

		private bool _loading;

		[Inject] private IConfigV2RepoService ConfigRepo { get; set; } = null!;

		[Inject] private NavigationManager NavManager { get; set; } = null!;

		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			builder.OpenComponent<VeldelorMessageBox>(0);
			builder.AddComponentReferenceCapture(1, value => _messageBox = (VeldelorMessageBox)value);
			builder.CloseComponent();

			if (_loading)
			{
				builder.OpenComponent<LoadingBox>(2);
				builder.CloseComponent();
				return;
			}

			if (_config == null) return;

			if (!_config.JoinById.Configured)
			{
				builder.OpenComponent<JoinByIdWizard>(3);
				// The wizard receives the result of DeepClone rather than _config itself, and its
				// finished config comes back through OnWizardFinished.
				builder.AddComponentParameter(4, "Config", _config.DeepClone());
				builder.AddComponentParameter(5, "OnWizardFinished",
					EventCallback.Factory.Create<Config.Library.Models.V2.FullConfig>(this, OnWizardFinished));
				builder.CloseComponent();
				return;
			}

			builder.AddMarkupContent(6, "<h2 class=\"mb-4 border-bottom\"><strong>Select calendar groups to use for JOIN By ID</strong></h2>\n    ");
			builder.OpenComponent<JoinByIdForm>(7);
			builder.AddComponentParameter(8, "OnSelectionChange",
				EventCallback.Factory.Create<Config.Library.Models.V2.JoinByIdConfig>(this, OnSelectionChange));
			builder.AddComponentParameter(9, "Config", _config);
			builder.AddComponentParameter(10, "GraphConnection", _graphConnection);
			builder.CloseComponent();
			builder.AddMarkupContent(11, "\n    <div class=\"mb-4\"></div>\n    ");
			builder.OpenComponent<GraphExpandableCard>(12);
			builder.AddComponentParameter(13, "Config", _config);
			// The graph connection is shown here for reference only; this page does not edit it.
			builder.AddComponentParameter(14, "Editable", false);
			builder.AddComponentParameter(15, "GraphConnection", _graphConnection);
			builder.CloseComponent();
		}

		protected override async Task OnInitializedAsync()
		{
			try
			{
				_loading = true;
				_config = await ConfigRepo.GetSavedConfig();

				_graphConnection = _config.GraphConnections.Find(x => x.Id == _config.JoinById.GraphConnectionId);
			}
			catch (Exception ex)
			{
				_messageBox?.ShowError("Failed to load the config. " + ex.Message);
			}
			_loading = false;
		}

		/// <summary>
		/// Counts selection changes, so each debounced call can tell whether a newer change
		/// followed it.
		/// </summary>
		private int _selectionChangeCounter;

		/// <summary>
		/// Returns true when another change arrived during the wait. For example, a change at 0 s
		/// takes number 1 and one at 0.5 s takes number 2. The first call wakes at 1 s, sees 2 ≠ 1
		/// and returns true. The second wakes at 1.5 s, sees 2 = 2 and returns false.
		/// </summary>
		private async Task<bool> DelaySaveUntilNoClicksFor1Sec()
		{
			var selectionChangeNr = Interlocked.Increment(ref _selectionChangeCounter);
			await Task.Delay(TimeSpan.FromSeconds(1));
			return selectionChangeNr != _selectionChangeCounter;
		}

		private async Task OnSelectionChange(Config.Library.Models.V2.JoinByIdConfig joinByIdConfig)
		{
			// Only the last change in a burst is saved, once a full second passes with no newer
			// change.
			if (await DelaySaveUntilNoClicksFor1Sec()) return;
			if (_config == null) return;

			try
			{
				var config = _config;
				// The returned DataFreshness replaces the stored one, so the next save sends the
				// latest value.
				config.DataFreshness = await ConfigRepo.SaveAndDeploy(joinByIdConfig, _config.DataFreshness);
			}
			catch (OutdatedException)
			{
				_messageBox?.ShowError("Could not save because the data on this page is outdated. Please refresh the page and try again.");
			}
			catch (ValidationException ex)
			{
				_messageBox?.ShowError("Validation failed: " + ex.Message);
			}
			catch (Exception ex)
			{
				_messageBox?.ShowError("Failed to save: " + ex.Message);
			}
		}

		private async Task OnWizardFinished(Config.Library.Models.V2.FullConfig configFromWizard)
		{
			try
			{
				// No DataFreshness argument is passed here, unlike the selection save.
				await ConfigRepo.SaveAndDeploy(configFromWizard);
				// Reached only if the save succeeds; forceLoad false navigates within the app
				// without a full page reload.
				NavManager.NavigateTo(NavItems.Home.Url, forceLoad: false);
			}
			catch (OutdatedException)
			{
				_messageBox?.ShowError("Could not save because the data on this page is outdated. Please refresh the page and try again.");
			}
			catch (ValidationException ex)
			{
				_messageBox?.ShowError("Validation failed: " + ex.Message);
			}
			catch (Exception ex)
			{
				_messageBox?.ShowError("Failed to save: " + ex.Message);
			}
		}
	}
}
