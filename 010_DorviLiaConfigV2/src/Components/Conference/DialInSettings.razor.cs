/*
 * Shows and edits the dial-in section of the saved configuration, behind the "ConfigAccess"
 * authorization policy. The page loads the configuration once and shows a loading box, an error
 * with a retry button, or the form. The form has one switch per entry in a static option table and
 * a numeric box for minutes before start. A changed value is applied to a deep clone of the
 * dial-in section, then validated and saved with the freshness token from the loaded config. The
 * clone and the new token replace the cached values only after a successful save. A shared _saving
 * flag disables every input and turns further edits into no-ops until the save ends.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using DorviLia.Appliance.Core.Library.Exceptions;
using DorviLia.Config.Library.Models.V2;
using DorviLia.ConfigV2.Components.Utils;
using DorviLia.ConfigV2.Services;
using System.ComponentModel.DataAnnotations;
using Telerik.Blazor.Components;

namespace DorviLia.ConfigV2.Components.Conference;

[Authorize(Policy = "ConfigAccess")]
public class DialInSettings : ComponentBase
{
    /// <summary>
    /// Added as an empty attribute on each rendered element so that scoped styles keyed on this
    /// attribute match.
    /// </summary>
    private const string CssScope = "b-it3lc7dg6u";

    /// <summary>
    /// Starts true so the first render, before OnInitializedAsync finishes, shows the loading box
    /// instead of an empty form.
    /// </summary>
    private bool _loading = true;
    private TelerikNotification? _notification;
    private FullConfig? _config;
    private bool _saving;
    /// <summary>
    /// Non-null only after a failed load; rendering then shows the warning and retry button in
    /// place of the form.
    /// </summary>
    private string? _loadError;

    [Inject]
    private ILogger<DialInSettings> Logger { get; set; } = default!;

    [Inject]
    private IConfigV2RepoService ConfigRepo { get; set; } = default!;

    /// <summary>
    /// Each entry ties an element id and label to a getter and setter for one boolean on
    /// DialInConfig. Both the render loop and SaveSwitch read this table, so a new switch needs
    /// only a new entry. Ids must be unique because they serve as render keys and label targets.
    /// </summary>
    private static readonly SwitchOption[] Switches =
    {
        new("dial-in-sendatstartbuffer", "Send dial-in info at start buffer", s => s.SendAtStartBuffer, (s, v) => s.SendAtStartBuffer = v),
        new("dial-in-internalguests", "Send dial-in info to internal guests", s => s.InternalGuests, (s, v) => s.InternalGuests = v),
        new("dial-in-internalguestsstaticvmr", "Send dial-in info to internal guests (Static VMR)", s => s.InternalGuestsStaticVmr, (s, v) => s.InternalGuestsStaticVmr = v),
        new("dial-in-externalguests", "Send dial-in info to external guests", s => s.ExternalGuests, (s, v) => s.ExternalGuests = v),
        new("dial-in-externalguestsstaticvmr", "Send dial-in info to external guests (Static VMR)", s => s.ExternalGuestsStaticVmr, (s, v) => s.ExternalGuestsStaticVmr = v),
        new("dial-in-organizer", "Send dial-in info to organizer", s => s.Organizer, (s, v) => s.Organizer = v),
        new("dial-in-organizerstaticvmr", "Send dial-in info to organizer (Static VMR)", s => s.OrganizerStaticVmr, (s, v) => s.OrganizerStaticVmr = v),
        new("dial-in-updatesenderscalendar", "Update sender's calendar", s => s.UpdateSendersCalendar, (s, v) => s.UpdateSendersCalendar = v),
        new("dial-in-organizerwebex", "Send dial-in info to organizer (Cisco Webex)", s => s.OrganizerWebex, (s, v) => s.OrganizerWebex = v),
        new("dial-in-internalguestswebex", "Send dial-in info to internal guests (Cisco Webex)", s => s.InternalGuestsWebex, (s, v) => s.InternalGuestsWebex = v),
        new("dial-in-externalguestswebex", "Send dial-in info to external guests (Cisco Webex)", s => s.ExternalGuestsWebex, (s, v) => s.ExternalGuestsWebex = v),
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Rendered ahead of every state branch so the reference captured below exists even when
        // loading fails; ShowMessage is null-tolerant for renders before the capture.
        builder.OpenComponent<TelerikNotification>(0);
        builder.AddComponentParameter(1, "HorizontalPosition", NotificationHorizontalPosition.Right);
        builder.AddComponentParameter(2, "VerticalPosition", NotificationVerticalPosition.Bottom);
        builder.AddComponentReferenceCapture(3, value => _notification = (TelerikNotification)value);
        builder.CloseComponent();

        if (_loading)
        {
            builder.OpenComponent<LoadingBox>(4);
            builder.CloseComponent();
            return;
        }

        if (_loadError != null)
        {
            builder.OpenComponent<WarningBox>(5);
            builder.AddComponentParameter(6, "WarningText", _loadError);
            builder.CloseComponent();

            builder.OpenComponent<TelerikButton>(7);
            // LoadConfig sets _loading again, so the loading box shows while the retry runs.
            builder.AddComponentParameter(8, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadConfig));
            builder.AddComponentParameter(9, "ChildContent", (RenderFragment)(content => content.AddContent(10, "Retry")));
            builder.CloseComponent();
            return;
        }

        // Reached only if GetSavedConfig returned null without throwing; then only the
        // notification is rendered.
        if (_config is null)
        {
            return;
        }

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "dial-in-settings");
        builder.AddAttribute(13, CssScope);

        foreach (var option in Switches)
        {
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "dial-in-switch-row");
            builder.AddAttribute(16, CssScope);
            // Keys each row by its option id so rows keep their identity across re-renders.
            builder.SetKey(option.Id);

            builder.OpenComponent<TelerikSwitch<bool>>(17);
            builder.AddComponentParameter(18, "Id", option.Id);
            // Reads from the cached config, not from local state. After a failed save the cache is
            // unchanged, so the next render puts the switch back to the saved value.
            builder.AddComponentParameter(19, "Value", option.Get(_config.DialIn));
            // The foreach variable is fresh on each pass, so each callback captures its own
            // option.
            builder.AddComponentParameter(20, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => SaveSwitch(option, value)));
            builder.AddComponentParameter(21, "Enabled", !_saving);
            builder.CloseComponent();

            builder.OpenElement(22, "label");
            builder.AddAttribute(23, "for", option.Id);
            builder.AddAttribute(24, "class", "k-label");
            builder.AddAttribute(25, CssScope);
            builder.AddContent(26, option.Label);
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.OpenElement(27, "div");
        builder.AddAttribute(28, CssScope);

        builder.OpenElement(29, "label");
        builder.AddAttribute(30, "for", "dial-in-minutes-before-start");
        builder.AddAttribute(31, "class", "k-label k-form-label");
        builder.AddAttribute(32, CssScope);
        builder.AddContent(33, "Send dial-in info (minutes before start)");
        builder.CloseElement();

        builder.OpenComponent<TelerikNumericTextBox<int>>(34);
        builder.AddComponentParameter(35, "Id", "dial-in-minutes-before-start");
        builder.AddComponentParameter(36, "Value", _config.DialIn.MinutesBeforeStart);
        builder.AddComponentParameter(37, "ValueChanged", EventCallback.Factory.Create<int>(this, value => SaveMinutes(value)));
        // Min 0 and Decimals 0 limit the box to whole, non-negative minutes.
        builder.AddComponentParameter(38, "Min", 0);
        builder.AddComponentParameter(39, "Decimals", 0);
        builder.AddComponentParameter(40, "Enabled", !_saving);
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();
    }

    private void ShowMessage(string text, string themeColor, int closeAfter = 0)
    {
        // Clears earlier notices so that only the newest message is visible.
        _notification?.HideAll();
        _notification?.Show(new NotificationModel
        {
            Text = text,
            ThemeColor = themeColor,
            Closable = true,
            CloseAfter = closeAfter
        });
    }

    protected override Task OnInitializedAsync() => LoadConfig();

    private async Task LoadConfig()
    {
        // Clears any earlier error so a retry starts from the loading state.
        _loading = true;
        _loadError = null;
        try
        {
            _config = await ConfigRepo.GetSavedConfig();
        }
        catch (Exception e)
        {
            // The exception text is appended so the user can see the cause next to the retry
            // button.
            _loadError = "Failed to load dial-in settings. " + e.Message;
            Logger.LogError(e, "Failed to load dial-in settings");
        }
        finally
        {
            // Runs on success and on failure, so the page always leaves the loading box.
            _loading = false;
        }
    }

    private Task SaveSwitch(SwitchOption option, bool value)
    {
        // Skips the save when there is no config, when a save is already running, or when the
        // value matches the cached one. For example, a switch that reports true while the cache
        // holds true causes no save.
        if (_config is null || _saving || option.Get(_config.DialIn) == value)
        {
            return Task.CompletedTask;
        }

        // Works on a clone so the cached config stays as saved until the server accepts the
        // change.
        var updated = _config.DialIn.DeepClone()!;
        option.Set(updated, value);
        return Save(updated);
    }

    private Task SaveMinutes(int value)
    {
        if (_config is null || _saving || _config.DialIn.MinutesBeforeStart == value)
        {
            return Task.CompletedTask;
        }

        var updated = _config.DialIn.DeepClone()!;
        updated.MinutesBeforeStart = value;
        return Save(updated);
    }

    private async Task Save(DialInConfig settings)
    {
        if (_config is null)
        {
            return;
        }

        // Set before the first await so the re-render disables every input while the save runs.
        _saving = true;
        _notification?.HideAll();
        try
        {
            // validateAllProperties checks every data-annotation attribute, not only Required. A
            // failure throws ValidationException before any save call is made.
            Validator.ValidateObject(settings, new ValidationContext(settings), validateAllProperties: true);
            // Sends the freshness token from the last load or save along with the new settings;
            // the empty strings are passed as they stand.
            var freshness = await ConfigRepo.SaveAndDeploy(
                settings,
                _config.DataFreshness,
                string.Empty,
                string.Empty);
            // The token and settings are updated only here, after success, so the next save sends
            // the token the server just returned.
            _config.DataFreshness = freshness;
            _config.DialIn = settings;
            // Success notices close after 3000 milliseconds; the error messages below pass 0.
            ShowMessage("Dial-in settings saved", "success", 3000);
        }
        catch (OutdatedException)
        {
            // The cache and token are left as they were, so the inputs return to their last saved
            // values.
            ShowMessage("Could not save because the data on this page is outdated. Please refresh the page and try again.", "error", 0);
        }
        catch (ValidationException e)
        {
            ShowMessage("Validation failed: " + e.Message, "error", 0);
        }
        catch (Exception e)
        {
            ShowMessage("Failed to save dial-in settings. " + e.Message, "error", 0);
            Logger.LogError(e, "Failed to save dial-in settings");
        }
        finally
        {
            // Cleared in finally so the inputs are enabled again after every outcome.
            _saving = false;
        }
    }

    /// <summary>
    /// Row description read by the render loop and by SaveSwitch.
    /// </summary>
    private record SwitchOption(
        string Id,
        string Label,
        Func<DialInConfig, bool> Get,
        Action<DialInConfig, bool> Set);
}
