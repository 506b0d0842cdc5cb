/*
 * Lets a signed-in user export the saved configuration as a downloadable JSON file and import such
 * a file to save and deploy it. Export reads the config from the repo service, serializes it with
 * Newtonsoft.Json, and offers it as a base64 data URI link, which is rendered only once those
 * fields are set. Import takes two steps: selecting a file parses it into _importConfig, and the
 * Import button then saves and deploys that object. Both buttons share the _busy flag, so one
 * operation cannot start while the other is awaiting. Results and errors are reported through the
 * captured message box.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using DorviLia.ConfigV2.Services;
using DorviLia.Appliance.Core.Library.Exceptions;
using DorviLia.BlazorComponentLibrary.Components;
using DorviLia.Config.Library.Models.V2;
using Telerik.Blazor.Components;
using Telerik.SvgIcons;

namespace DorviLia.ConfigV2.Components.Pages
{
  [Authorize]
  [Route("configtransfer")]
  public class ConfigTransferPage : ComponentBase
  {
    [Inject]
    private IConfigV2RepoService ConfigRepo { get; set; }

    /// <summary>
    /// Passed to TelerikFileSelect so only files ending in .json can be picked; the content is
    /// still checked when it is parsed.
    /// </summary>
    private readonly List<string> _allowedExtensions = new List<string> { ".json" };
    private VeldelorMessageBox _messageBox;
    /// <summary>
    /// Holds the parsed upload between selection and import; null means nothing valid is waiting,
    /// and ImportConfig checks for that before doing anything.
    /// </summary>
    private FullConfig _importConfig;
    private string _selectedFileName;
    private string _downloadHref;
    private string _downloadFileName;
    /// <summary>
    /// Set while an export or import is awaiting; a click that arrives during that await returns at
    /// once instead of starting a second operation.
    /// </summary>
    private bool _busy;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
      builder.OpenComponent<VeldelorMessageBox>(0);
      // Captures the message box instance once it renders; the handlers call it through ?. because
      // it is null until then.
      builder.AddComponentReferenceCapture(1, value => _messageBox = (VeldelorMessageBox)value);
      builder.CloseComponent();

      builder.OpenElement(2, "div");
      builder.AddAttribute(3, "class", "config-transfer-shell");
      builder.OpenElement(4, "div");
      builder.AddAttribute(5, "class", "config-transfer-grid");

      builder.OpenElement(6, "section");
      builder.AddAttribute(7, "class", "config-card");
      builder.AddMarkupContent(8, "<div class=\"config-card__header\"><span class=\"config-card__badge config-card__badge--export\">EXPORT</span> <h3>Download Current Config</h3></div>");
      builder.AddMarkupContent(9, "<p class=\"config-card__text\">Creates a JSON snapshot from the current database state.</p>");
      builder.OpenElement(10, "div");
      builder.AddAttribute(11, "class", "config-card__actions");
      builder.OpenComponent<TelerikButton>(12);
      builder.AddAttribute(13, "ThemeColor", "primary");
      builder.AddAttribute(14, "Icon", (object)SvgIcon.Download);
      builder.AddAttribute(15, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportConfig));
      builder.AddAttribute(16, "ChildContent", (RenderFragment)(content => content.AddContent(17, "Export JSON")));
      builder.CloseComponent();
      builder.CloseElement();

      // The link appears only after an export has succeeded, because both fields are assigned
      // together there; a later failed export leaves the earlier link in place.
      if (!string.IsNullOrWhiteSpace(_downloadHref) && !string.IsNullOrWhiteSpace(_downloadFileName))
      {
        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "config-card__download");
        builder.OpenElement(20, "a");
        builder.AddAttribute(21, "href", _downloadHref);
        builder.AddAttribute(22, "download", _downloadFileName);
        builder.AddAttribute(23, "class", "telerik-blazor k-button k-button-solid k-rounded-md k-button-md k-button-solid-primary");
        builder.AddContent(24, "Download ");
        builder.AddContent(25, _downloadFileName);
        builder.CloseElement();
        builder.CloseElement();
      }
      builder.CloseElement();

      builder.OpenElement(26, "section");
      builder.AddAttribute(27, "class", "config-card");
      builder.AddMarkupContent(28, "<div class=\"config-card__header\"><span class=\"config-card__badge config-card__badge--import\">IMPORT</span> <h3>Upload and Apply Config</h3></div>");
      builder.AddMarkupContent(29, "<p class=\"config-card__text\">Upload a JSON export file and apply it to the database.</p>");

      builder.OpenComponent<TelerikDropZone>(30);
      builder.AddAttribute(31, "Id", "config-import-dropzone");
      builder.AddAttribute(32, "NoteText", "Add .json file");
      builder.AddAttribute(33, "HintText", "Drag JSON here, or click Select file.");
      builder.AddAttribute(34, "Height", "140px");
      builder.AddAttribute(35, "Class", "config-transfer-dropzone");
      builder.CloseComponent();

      builder.OpenComponent<TelerikFileSelect>(36);
      builder.AddAttribute(37, "DropZoneId", "config-import-dropzone");
      builder.AddAttribute(38, "AllowedExtensions", _allowedExtensions);
      builder.AddAttribute(39, "OnSelect", EventCallback.Factory.Create<FileSelectEventArgs>(this, OnFileSelected));
      builder.AddAttribute(40, "Multiple", false);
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
      builder.AddAttribute(49, "ThemeColor", "primary");
      builder.AddAttribute(50, "Icon", (object)SvgIcon.Upload);
      builder.AddAttribute(51, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ImportConfig));
      builder.AddAttribute(52, "ChildContent", (RenderFragment)(content => content.AddContent(53, "Import And Apply")));
      builder.CloseComponent();
      builder.CloseElement();

      builder.CloseElement();
      builder.CloseElement();
      builder.CloseElement();
    }

    private async Task ExportConfig()
    {
      if (_busy)
      {
        return;
      }

      try
      {
        _busy = true;
        _messageBox?.ShowLoading("Exporting configuration...");

        var config = await ConfigRepo.GetSavedConfig();
        // Indented formatting keeps the file readable; the text is then UTF-8 and base64 encoded
        // so the whole document fits into the href without escaping.
        var json = Newtonsoft.Json.JsonConvert.SerializeObject(config, Newtonsoft.Json.Formatting.Indented);
        var bytes = Encoding.UTF8.GetBytes(json);
        var base64 = Convert.ToBase64String(bytes);

        // The name carries the UTC time of the export as year-month-day and hour-minute-second, so
        // exports made at different seconds get distinct names.
        _downloadFileName = $"configv2-export-{DateTime.UtcNow:yyyyMMdd-HHmmss}.json";
        _downloadHref = $"data:application/json;base64,{base64}";
        _messageBox?.ShowSuccess("Configuration exported. Click the download link.");
      }
      catch (Exception ex)
      {
        _messageBox?.ShowError($"Failed to export configuration. {ex.Message}");
      }
      finally
      {
        _busy = false;
      }
    }

    private async Task OnFileSelected(FileSelectEventArgs args)
    {
      // Cleared first so that an empty or failed selection never leaves an earlier file's config
      // ready for import.
      _importConfig = null;
      _selectedFileName = null;

      try
      {
        var file = args.Files.FirstOrDefault();
        if (file == null)
        {
          return;
        }

        // Set before reading, so the name is still shown when the content then fails to parse.
        _selectedFileName = file.Name;

        // The whole file is buffered in memory and decoded as UTF-8 before parsing.
        using var stream = new MemoryStream();
        await file.Stream.CopyToAsync(stream);
        var content = Encoding.UTF8.GetString(stream.ToArray());

        // Malformed JSON throws and reaches the catch below; input that parses to nothing, such as
        // the literal null, returns null instead and is reported here.
        _importConfig = Newtonsoft.Json.JsonConvert.DeserializeObject<FullConfig>(content);
        if (_importConfig == null)
        {
          _messageBox?.ShowError("Invalid JSON file.");
          return;
        }

        _messageBox?.ShowSuccess("Configuration file loaded. Press 'Import And Apply' to continue.");
      }
      catch (Exception ex)
      {
        _messageBox?.ShowError($"Failed to read file. {ex.Message}");
      }
    }

    private async Task ImportConfig()
    {
      if (_busy)
      {
        return;
      }

      if (_importConfig == null)
      {
        _messageBox?.ShowError("Select a valid JSON file first.");
        return;
      }

      try
      {
        _busy = true;
        _messageBox?.ShowLoading("Importing and applying configuration...");

        // localConfig refers to the same object as _importConfig, so the freshness value set on it
        // is part of what SaveAndDeploy receives. The upload takes the DataFreshness that is
        // currently saved rather than the one written into the file at export; OutdatedException
        // below is how the repo reports outdated data.
        var localConfig = _importConfig;
        var currentConfig = await ConfigRepo.GetSavedConfig();
        localConfig.DataFreshness = currentConfig.DataFreshness;

        await ConfigRepo.SaveAndDeploy(_importConfig);

        _messageBox?.ShowSuccess("Configuration imported and applied.");
        // Clearing the loaded config after success means a further import needs a new file
        // selection.
        _importConfig = null;
        _selectedFileName = null;
      }
      catch (OutdatedException)
      {
        _messageBox?.ShowError("Could not import because current data is outdated. Refresh page and try again.");
      }
      catch (System.ComponentModel.DataAnnotations.ValidationException ex)
      {
        _messageBox?.ShowError($"Validation failed. {ex.Message}");
      }
      catch (Exception ex)
      {
        _messageBox?.ShowError($"Failed to import configuration. {ex.Message}");
      }
      finally
      {
        _busy = false;
      }
    }
  }
}
