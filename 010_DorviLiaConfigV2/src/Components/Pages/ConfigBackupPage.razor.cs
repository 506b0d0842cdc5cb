/*
 * Renders a page with an export card and an import card for the full configuration. Export reads
 * the saved config from the repo service, serializes it to indented JSON and exposes it as a
 * base64 data URI behind a download link. Import is two steps: selecting a file parses it into a
 * FullConfig held in a field, and the import button then copies DataFreshness from the current
 * saved config, sets the local-connection flag on each video system, validates, and saves and
 * deploys. A shared busy flag keeps export and import from overlapping, and the captured message
 * box reports progress and errors.
 */
#nullable enable

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Newtonsoft.Json;
using DorviLia.BlazorComponentLibrary.Components;
using DorviLia.Appliance.Core.Library.Exceptions;
using DorviLia.Config.Library.Models.V2;
using DorviLia.Config.Library.Utils;
using DorviLia.ConfigV2.Components.Layout;
using DorviLia.ConfigV2.Services;
using Telerik.Blazor.Components;
using Telerik.SvgIcons;

namespace DorviLia.ConfigV2.Components.Pages {
	[Authorize(Policy = nameof(DorviLia.Core.Models.AuthPolicies.ConfigAccess))]
	[Route("configbackup")]
	[Layout(typeof(MainLayout))]
	public class ConfigBackupPage : ComponentBase
	{
		[Inject] private ConfigV2FeatureVisibilityService FeatureVisibilityService { get; set; } = default!;
		[Inject] private ConfigValidator ConfigValidator { get; set; } = default!;
		[Inject] private IConfigV2RepoService ConfigRepo { get; set; } = default!;

		/// <summary>
		/// Passed to the file select as AllowedExtensions, so the picker offers only .json files.
		/// </summary>
		private readonly List<string> _allowedExtensions = [".json"];

		/// <summary>
		/// Captured from the render tree, so it is null until the first render; every use goes
		/// through the null-conditional operator.
		/// </summary>
		private VeldelorMessageBox? _messageBox;
		/// <summary>
		/// Holds the parsed upload between file selection and the import button. It is cleared on
		/// each new selection and after a successful import.
		/// </summary>
		private FullConfig? _importConfig;
		private string? _selectedFileName;
		/// <summary>
		/// Filled only by a successful export. The download link renders only when this and the
		/// file name are both non-blank.
		/// </summary>
		private string? _downloadHref;
		private string? _downloadFileName;
		/// <summary>
		/// Set while an export or import awaits. A second click during that time returns without
		/// doing anything.
		/// </summary>
		private bool _busy;

		/// <summary>
		/// Sequence numbers are fixed literals and the conditional blocks have their own numbers,
		/// so the renderer can diff the two optional sections correctly.
		/// </summary>
		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			builder.OpenComponent<VeldelorMessageBox>(0);
			builder.AddComponentReferenceCapture(1, value => _messageBox = (VeldelorMessageBox)value);
			builder.CloseComponent();

			builder.OpenElement(2, "div");
			builder.AddAttribute(3, "class", "config-backup-shell");
			builder.OpenElement(4, "div");
			builder.AddAttribute(5, "class", "config-backup-grid");

			// export card
			builder.OpenElement(6, "section");
			builder.AddAttribute(7, "class", "config-card");
			builder.AddMarkupContent(8, "<div class=\"config-card__header\"><span class=\"config-card__badge config-card__badge--export\">EXPORT</span>\n        <h3>Download Current Config</h3></div>\n      ");
			builder.AddMarkupContent(9, "<p class=\"config-card__text\">Creates a JSON snapshot from the current database state.</p>\n      ");
			builder.OpenElement(10, "div");
			builder.AddAttribute(11, "class", "config-card__actions");
			builder.OpenComponent<TelerikButton>(12);
			builder.AddComponentParameter(13, "ThemeColor", "primary");
			builder.AddComponentParameter(14, "Icon", (object)SvgIcon.Download);
			builder.AddComponentParameter(15, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportConfig));
			builder.AddAttribute(16, "ChildContent", (RenderFragment)(content => content.AddMarkupContent(17, "\n          Export JSON\n        ")));
			builder.CloseComponent();
			builder.CloseElement();
			if (!string.IsNullOrWhiteSpace(_downloadHref) && !string.IsNullOrWhiteSpace(_downloadFileName))
			{
				builder.OpenElement(18, "div");
				builder.AddAttribute(19, "class", "config-card__download");
				builder.OpenElement(20, "a");
				builder.AddAttribute(21, "href", _downloadHref);
				builder.AddAttribute(22, "download", _downloadFileName);
				builder.AddAttribute(23, "class", "telerik-blazor k-button k-button-solid k-rounded-md k-button-md k-button-solid-primary");
				builder.AddMarkupContent(24, "\n            Download ");
				builder.AddContent(25, _downloadFileName);
				builder.CloseElement();
				builder.CloseElement();
			}
			builder.CloseElement();

			// import card
			builder.OpenElement(26, "section");
			builder.AddAttribute(27, "class", "config-card");
			builder.AddMarkupContent(28, "<div class=\"config-card__header\"><span class=\"config-card__badge config-card__badge--import\">IMPORT</span>\n        <h3>Upload and Apply Config</h3></div>\n      ");
			builder.AddMarkupContent(29, "<p class=\"config-card__text\">Upload a JSON export file and apply it to the database.</p>\n      ");
			// The dropzone Id must match the file select's DropZoneId below, or dropped files will
			// not reach the picker.
			builder.OpenComponent<TelerikDropZone>(30);
			builder.AddComponentParameter(31, "Id", "config-import-dropzone");
			builder.AddComponentParameter(32, "NoteText", "Add .json file");
			builder.AddComponentParameter(33, "HintText", "Drag JSON here, or click Select file.");
			builder.AddComponentParameter(34, "Height", "140px");
			builder.AddComponentParameter(35, "Class", "config-backup-dropzone");
			builder.CloseComponent();
			builder.OpenComponent<TelerikFileSelect>(36);
			builder.AddComponentParameter(37, "DropZoneId", "config-import-dropzone");
			builder.AddComponentParameter(38, "AllowedExtensions", _allowedExtensions);
			builder.AddComponentParameter(39, "OnSelect", EventCallback.Factory.Create<FileSelectEventArgs>(this, OnFileSelected));
			// Only one file can be chosen, and OnFileSelected reads just the first entry.
			builder.AddComponentParameter(40, "Multiple", false);
			builder.CloseComponent();
			if (!string.IsNullOrWhiteSpace(_selectedFileName))
			{
				builder.OpenElement(41, "div");
				builder.AddAttribute(42, "class", "config-card__selected-file");
				builder.AddContent(43, "Selected file: ");
				builder.OpenElement(44, "b");
				builder.AddContent(45, _selectedFileName);
				builder.CloseElement();
				builder.CloseElement();
			}
			builder.OpenElement(46, "div");
			builder.AddAttribute(47, "class", "config-card__actions");
			builder.OpenComponent<TelerikButton>(48);
			builder.AddComponentParameter(49, "ThemeColor", "primary");
			builder.AddComponentParameter(50, "Icon", (object)SvgIcon.Upload);
			builder.AddComponentParameter(51, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ImportConfig));
			builder.AddAttribute(52, "ChildContent", (RenderFragment)(content => content.AddMarkupContent(53, "\n          Import And Apply\n        ")));
			builder.CloseComponent();
			builder.CloseElement();
			builder.CloseElement();

			builder.CloseElement();
			builder.CloseElement();
		}

		private async Task ExportConfig()
		{
			if (_busy) return;
			try
			{
				_busy = true;
				_messageBox?.ShowLoading("Exporting configuration...");

				var fullConfig = await ConfigRepo.GetSavedConfig();
				var json = JsonConvert.SerializeObject(fullConfig, Formatting.Indented);
				// The UTF-8 bytes are base64 encoded so the JSON can sit inside a data URI. The
				// whole export lives in the link's href and grows by about a third.
				var base64 = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(json));

				// The name uses the UTC time in the form configv2-export-yyyyMMdd-HHmmss.json, so
				// each export gets its own timestamped name.
				_downloadFileName = $"configv2-export-{DateTime.UtcNow:yyyyMMdd-HHmmss}.json";
				_downloadHref = $"data:application/json;base64,{base64}";

				_messageBox?.ShowSuccess("Configuration exported. Click the download link.");
			}
			catch (Exception ex)
			{
				// On failure the earlier href and file name are not cleared, so a link from a
				// previous successful export stays visible.
				_messageBox?.ShowError($"Failed to export configuration. {ex.Message}", closeButtonVisible: true);
			}
			finally
			{
				_busy = false;
			}
		}

		private async Task OnFileSelected(FileSelectEventArgs args)
		{
			// Both fields are reset first, so a failed read leaves no stale config behind, and
			// ImportConfig will refuse to run.
			_importConfig = null;
			_selectedFileName = null;

			try
			{
				var file = args.Files.FirstOrDefault();
				if (file == null) return;

				// The name is set before parsing, so it stays displayed even when the content then
				// fails to load.
				_selectedFileName = file.Name;
				using var ms = new MemoryStream();
				await file.Stream.CopyToAsync(ms);
				var json = System.Text.Encoding.UTF8.GetString(ms.ToArray());
				// Malformed JSON throws and is reported by the catch below. A JSON null literal
				// instead returns null and is handled by the check that follows.
				_importConfig = JsonConvert.DeserializeObject<FullConfig>(json);

				if (_importConfig == null)
				{
					_messageBox?.ShowError("Invalid JSON file.", closeButtonVisible: true);
					return;
				}

				_messageBox?.ShowSuccess("Configuration file loaded. Press 'Import And Apply' to continue.");
			}
			catch (Exception ex)
			{
				_messageBox?.ShowError("Failed to read file. " + ex.Message, closeButtonVisible: true);
			}
		}

		private async Task ImportConfig()
		{
			if (_busy) return;
			// This check runs before the busy flag is set, so a missing file only shows an error
			// and never blocks other actions.
			if (_importConfig == null)
			{
				_messageBox?.ShowError("Select a valid JSON file first.", closeButtonVisible: true);
				return;
			}

			try
			{
				_busy = true;
				_messageBox?.ShowLoading("Importing and applying configuration...");

				//import file does not have dataFreshness
				//we have to bring the current one over
				var fullConfig = _importConfig;
				// The saved config is fetched on every attempt, so DataFreshness always comes from
				// the state at the time of import.
				var curConfig = await ConfigRepo.GetSavedConfig();
				fullConfig.DataFreshness = curConfig.DataFreshness;
				fullConfig = null;//so we dont continue to work on this. this is just for the above
				// The flag is computed from the imported config itself and written to every video
				// system before validation, so the validator sees the relaxed setting.
				var allowMissingLocalConnectionDetails = !FeatureVisibilityService.ShouldShowOnPremFeatures(_importConfig);
				foreach (var videoSystem in _importConfig.VideoSystems)
					videoSystem.AllowMissingLocalConnectionDetails = allowMissingLocalConnectionDetails;

				// Validation runs before the save, so a ValidationException here stops the import
				// before anything is deployed.
				ConfigValidator.ValidateConfig2(_importConfig);
				await ConfigRepo.SaveAndDeploy(_importConfig);

				_messageBox?.ShowSuccess("Configuration imported and applied.");
				// The upload is cleared only after success. On any failure, the already changed
				// config stays loaded and can be retried without choosing the file again.
				_importConfig = null;
				_selectedFileName = null;
			}
			catch (OutdatedException)
			{
				// An OutdatedException gets its own message telling the user to refresh; other
				// errors fall through to the handlers below.
				_messageBox?.ShowError("Could not import because current data is outdated. Refresh page and try again.", closeButtonVisible: true);
			}
			catch (System.ComponentModel.DataAnnotations.ValidationException vex)
			{
				_messageBox?.ShowError($"Validation failed. {vex.Message}", closeButtonVisible: true);
			}
			catch (Exception ex)
			{
				_messageBox?.ShowError($"Failed to import configuration. {ex.Message}", closeButtonVisible: true);
			}
			finally
			{
				// The finally block releases the busy flag whether the import succeeded or failed.
				_busy = false;
			}
		}

	}
}
