/*
 * Shows and edits the network settings page: proxy server details with per-service switches, and
 * an external address the portal is reachable under. On initialisation the saved config is loaded,
 * and its proxy section and address are copied into editing state that the hand-built render tree
 * binds to, so the saved values stay apart until a save succeeds. Proxy saves validate data
 * annotations, deploy only the proxy with a freshness value and refresh both copies; address saves
 * go through a confirmation window, deploy the whole config and then stop the host application. A
 * test button checks the unsaved proxy values through a separate service, and busy flags disable
 * inputs and buttons while work is running.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.Exceptions;
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using DorviLia.BlazorComponentLibrary.Components;
using DorviLia.Config.Library.Models.V2;
using DorviLia.ConfigV2.Components.Layout;
using DorviLia.ConfigV2.Components.Utils;
using DorviLia.ConfigV2.Helpers;
using DorviLia.ConfigV2.Services;
using DorviLia.Core.Library.Log.ModernLog;
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using Telerik.SvgIcons;

namespace DorviLia.ConfigV2.Components.Pages
{
    /// <summary>
    /// Routable component at "network", reachable only for users meeting the named authorization
    /// policy and rendered inside the main layout; its markup is written by hand in BuildRenderTree
    /// rather than as a Razor template.
    /// </summary>
    [Authorize(Policy = "ConfigAccess")]
    [Route("network")]
    [Layout(typeof(MainLayout))]
    public class Network : ComponentBase
    {
        /// <summary>
        /// Captured from the render tree once the message box has rendered and null before that,
        /// which is why every use goes through ?. and a message raised before that point is
        /// dropped.
        /// </summary>
        private VeldelorMessageBox? _messageBox;
        /// <summary>
        /// Supplied by an ancestor component; when no ancestor cascades one, the proxy test runs
        /// without its warning dialog.
        /// </summary>
        [CascadingParameter]
        private DialogFactory? Dialogs { get; set; }

        [Inject]
        private ILogger<Network> Logger { get; set; }

        /// <summary>
        /// Used only after a confirmed, successful external address save, to stop the host.
        /// </summary>
        [Inject]
        private IHostApplicationLifetime ApplicationLifetime { get; set; }

        [Inject]
        private INetworkProxyTestService NetworkProxyTestService { get; set; }

        [Inject]
        private IConfigV2RepoService ConfigRepo { get; set; }

        /// <summary>
        /// Saved configuration as last loaded or deployed; its NetworkProxy is what
        /// HasUnsavedChanges compares against, and its DataFreshness goes with each proxy save.
        /// </summary>
        private FullConfig? _config;
        /// <summary>
        /// Editing copy of the proxy section that the form inputs write into; null until a load
        /// succeeds, and while null the form is not rendered.
        /// </summary>
        private NetworkProxyConfig? _editingNetworkProxy;
        /// <summary>
        /// Text in the external address box, kept apart from _config.ExternalAddress until the
        /// confirmed save stores its normalised form.
        /// </summary>
        private string _editingExternalAddress = string.Empty;
        /// <summary>
        /// Shows the loading box in place of the form while a load is pending.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Disables every input and save button and switches the save labels to progress text while
        /// a save is running.
        /// </summary>
        private bool _saving;
        /// <summary>
        /// Drives the Visible parameter of the confirmation window.
        /// </summary>
        private bool _showExternalAddressConfirmation;
        /// <summary>
        /// Disables the proxy buttons and switches the test label while a proxy test is running.
        /// </summary>
        private bool _testingProxy;
        /// <summary>
        /// Render key of the password field; incrementing it after each load and proxy save makes
        /// the renderer drop the old field instance and build a new one, so text held inside that
        /// component is replaced by the model's current password.
        /// </summary>
        private int _passwordFieldKey;

        /// <summary>
        /// True only when both the saved and the edited proxy exist and their hash codes differ, so
        /// whether an edit counts as a change depends on how NetworkProxyConfig computes
        /// GetHashCode.
        /// </summary>
        private bool HasUnsavedChanges =>
            _config?.NetworkProxy is not null &&
            _editingNetworkProxy is not null &&
            _config.NetworkProxy.GetHashCode() != _editingNetworkProxy.GetHashCode();

        /// <summary>
        /// Both save buttons, proxy and external address, take this colour, so each is highlighted
        /// as primary only while the proxy has unsaved changes.
        /// </summary>
        private string SaveButtonThemeColor => HasUnsavedChanges ? "primary" : "base";

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The message box is rendered first and in every state, including loading and after a
            // failed load, so errors can be shown whatever the form is doing.
            builder.OpenComponent<VeldelorMessageBox>(0);
            builder.AddComponentReferenceCapture(1, value => _messageBox = (VeldelorMessageBox)value);
            builder.CloseComponent();

            // Three outcomes: the loading box while a load is pending, the form once both config
            // and editing copy exist, or nothing here when a load failed and left them null.
            if (_loading)
            {
                builder.OpenComponent<LoadingBox>(2);
                builder.CloseComponent();
            }
            else if (_config is not null && _editingNetworkProxy is not null)
            {
                // EditForm hands its EditContext to the child content, which ignores it because
                // the form body reads component fields directly; the Model is the editing proxy
                // copy, so the validator inside checks that object.
                RenderFragment<EditContext> formContent = _ => RenderForm;
                builder.OpenComponent<EditForm>(3);
                builder.AddComponentParameter(4, "Model", _editingNetworkProxy);
                builder.AddComponentParameter(5, "ChildContent", formContent);
                builder.CloseComponent();
            }

            // The confirmation window sits outside the loading branch so it exists in any state;
            // VisibleChanged writes back into _showExternalAddressConfirmation so closing it from
            // the window itself keeps the flag in step.
            builder.OpenComponent<TelerikWindow>(6);
            builder.AddComponentParameter(7, "Modal", true);
            builder.AddComponentParameter(8, "Width", "420px");
            builder.AddComponentParameter(9, "Visible", _showExternalAddressConfirmation);
            builder.AddComponentParameter(10, "VisibleChanged", EventCallback.Factory.Create<bool>(this, (bool value) => _showExternalAddressConfirmation = value));
            builder.AddComponentParameter(11, "WindowTitle", (RenderFragment)(title => title.AddContent(0, "Confirm external address change")));
            builder.AddComponentParameter(12, "WindowContent", (RenderFragment)(content => content.AddMarkupContent(0, "<p>Setting the external address will cause a restart of the configuration portal, do you want to continue?</p>")));
            builder.AddComponentParameter(13, "WindowFooter", (RenderFragment)RenderConfirmationFooter);
            builder.CloseComponent();
        }

        private void RenderForm(RenderTreeBuilder builder)
        {
            // Validates the EditForm model, the editing proxy copy, against its data annotation
            // attributes as fields change.
            builder.OpenComponent<DataAnnotationsValidator>(0);
            builder.CloseComponent();

            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "class", "network-proxy-shell");

            builder.OpenComponent<Collapsible>(3);
            builder.AddComponentParameter(4, "Title", "Proxy");
            builder.AddComponentParameter(5, "HeaderContent", (RenderFragment)(header => RenderHelpButton(header, 0, "proxy")));
            builder.AddComponentParameter(6, "Content", (RenderFragment)RenderProxyContent);
            builder.CloseComponent();

            builder.OpenComponent<Collapsible>(7);
            builder.AddComponentParameter(8, "Title", "External Address");
            builder.AddComponentParameter(9, "HeaderContent", (RenderFragment)(header => RenderHelpButton(header, 0, "proxy")));
            builder.AddComponentParameter(10, "Content", (RenderFragment)RenderExternalAddressContent);
            builder.CloseComponent();

            builder.CloseElement();
        }

        /// <summary>
        /// Builds the proxy section: address and port on one row, username, password field, six
        /// usage switches, then Save, Close and Test buttons. Each helper call gets its own outer
        /// sequence number and opens a region, so the numbers inside the helper start again at 0
        /// without clashing with these.
        /// </summary>
        private void RenderProxyContent(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "network-proxy-content");

            builder.OpenElement(2, "section");
            builder.AddAttribute(3, "class", "network-proxy-form-section");
            builder.AddMarkupContent(4, "<div class=\"network-proxy-section-heading\"><h2>Proxy Server</h2></div>");

            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "network-proxy-form");

            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "network-proxy-address-row");
            // The setter lambdas write straight into the editing copy, so typing never touches
            // _config.NetworkProxy; the expression lambda names the same property for EditForm
            // field tracking.
            RenderTextField(builder, 9, "network-proxy-field", "proxy-server-address", "Server Address", "https://proxy.example.com",
                _editingNetworkProxy!.ServerAddress,
                value => _editingNetworkProxy!.ServerAddress = value,
                () => _editingNetworkProxy!.ServerAddress);
            // The port is edited as text, since ServerPort goes through the string-typed text box
            // helper.
            RenderTextField(builder, 10, "network-proxy-field network-proxy-field--port", "proxy-server-port", "Port", "Port",
                _editingNetworkProxy!.ServerPort,
                value => _editingNetworkProxy!.ServerPort = value,
                () => _editingNetworkProxy!.ServerPort);
            builder.CloseElement();

            RenderTextField(builder, 11, "network-proxy-field", "proxy-server-username", "Server Username", null,
                _editingNetworkProxy!.ServerUsername,
                value => _editingNetworkProxy!.ServerUsername = value,
                () => _editingNetworkProxy!.ServerUsername);

            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "network-proxy-field");
            // The password field reports changes through a plain Action rather than an
            // EventCallback, so OnProxyPasswordUpdated has to request the re-render itself.
            builder.OpenComponent<VeldelorPasswordField>(14);
            builder.AddComponentParameter(15, "LabelText", "Server Password");
            builder.AddComponentParameter(16, "Editable", !_saving);
            builder.AddComponentParameter(17, "Password", _editingNetworkProxy!.ServerPassword);
            builder.AddComponentParameter(18, "OnPasswordUpdate", new Action<string>(OnProxyPasswordUpdated));
            builder.AddComponentParameter(19, "ValueExpression", (Expression<Func<string>>)(() => _editingNetworkProxy!.ServerPassword));
            // Ties this component instance to _passwordFieldKey; when LoadConfig or
            // SaveNetworkProxy increments it, a new instance is created that starts from the
            // current Password value.
            builder.SetKey(_passwordFieldKey);
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(20, "section");
            builder.AddAttribute(21, "class", "network-proxy-usage");
            builder.AddMarkupContent(22, "<div class=\"network-proxy-section-heading\"><h2>Use Proxy For</h2></div>");

            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "network-proxy-usage-grid");
            // Each switch has its own id for its label and its own help section name; toggling
            // writes the matching UseFor flag on the editing copy.
            RenderUsageItem(builder, 25, "proxy-calendar-api", "Calendar API", "proxy-calendar-api",
                _editingNetworkProxy!.UseForCalendarApi,
                value => _editingNetworkProxy!.UseForCalendarApi = value,
                () => _editingNetworkProxy!.UseForCalendarApi);
            RenderUsageItem(builder, 26, "proxy-connect-api", "CONNECT API", "proxy-connect-api",
                _editingNetworkProxy!.UseForConnectApi,
                value => _editingNetworkProxy!.UseForConnectApi = value,
                () => _editingNetworkProxy!.UseForConnectApi);
            RenderUsageItem(builder, 27, "on-premise-devices", "On Premise Devices", "proxy-onprem-devices",
                _editingNetworkProxy!.UseForOnPremDevices,
                value => _editingNetworkProxy!.UseForOnPremDevices = value,
                () => _editingNetworkProxy!.UseForOnPremDevices);
            RenderUsageItem(builder, 28, "mcu", "MCU / Gateway", "proxy-mcu-gateway",
                _editingNetworkProxy!.UseForMcu,
                value => _editingNetworkProxy!.UseForMcu = value,
                () => _editingNetworkProxy!.UseForMcu);
            RenderUsageItem(builder, 29, "license-and-upgrades", "License / Upgrades", "proxy-license-upgrades",
                _editingNetworkProxy!.UseForLicenseAndUpgrades,
                value => _editingNetworkProxy!.UseForLicenseAndUpgrades = value,
                () => _editingNetworkProxy!.UseForLicenseAndUpgrades);
            RenderUsageItem(builder, 30, "webex-api", "Webex API", "proxy-webex-api",
                _editingNetworkProxy!.UseForWebexApi,
                value => _editingNetworkProxy!.UseForWebexApi = value,
                () => _editingNetworkProxy!.UseForWebexApi);
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "network-proxy-actions");
            // Save, Close and Test are all disabled while a save or a test is running, so a test
            // cannot overlap a save; only the action in flight changes its label.
            RenderButton(builder, 33, "save-network-proxy", SvgIcon.Check, SaveButtonThemeColor, !_saving && !_testingProxy,
                EventCallback.Factory.Create<MouseEventArgs>(this, SaveNetworkProxy), _saving ? "Saving..." : "Save");
            // Close discards edits by reloading the saved config from the repository rather than
            // restoring from _config.
            RenderButton(builder, 34, null, SvgIcon.X, null, !_saving && !_testingProxy,
                EventCallback.Factory.Create<MouseEventArgs>(this, ReloadConfig), "Close");
            RenderButton(builder, 35, null, SvgIcon.Link, "primary", !_saving && !_testingProxy,
                EventCallback.Factory.Create<MouseEventArgs>(this, TestNetworkProxy), _testingProxy ? "Testing..." : "Test Proxy");
            builder.CloseElement();
        }

        private void RenderExternalAddressContent(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "network-proxy-content");

            builder.OpenElement(2, "section");
            builder.AddAttribute(3, "class", "network-proxy-form-section");
            builder.AddMarkupContent(4, "<div class=\"network-proxy-section-heading\"><h2>External Address</h2></div>");

            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "network-proxy-form");

            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "network-proxy-address-row");
            // Bound to _editingExternalAddress, a component field and not the EditForm model, so
            // its value is checked by NormalizeExternalAddress when Save or Yes is pressed.
            RenderTextField(builder, 9, "network-proxy-field", "external-address", "External Address", "config.portal.com",
                _editingExternalAddress,
                value => _editingExternalAddress = value,
                () => _editingExternalAddress);
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "network-proxy-actions");
            // This Save only opens the confirmation window, after validating the address; the
            // actual save runs from the window's Yes button.
            RenderButton(builder, 12, "save-external-address", SvgIcon.Check, SaveButtonThemeColor, !_saving,
                EventCallback.Factory.Create<MouseEventArgs>(this, ShowExternalAddressConfirmation), _saving ? "Saving..." : "Save");
            builder.CloseElement();
        }

        private void RenderConfirmationFooter(RenderTreeBuilder builder)
        {
            // Yes and No are both disabled during a save; Yes performs the save and, on success,
            // stops the application.
            RenderButton(builder, 0, "confirm-external-address-save", null, "primary", !_saving,
                EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmExternalAddressSave), "Yes");
            RenderButton(builder, 1, "cancel-external-address-save", null, null, !_saving,
                EventCallback.Factory.Create<MouseEventArgs>(this, CancelExternalAddressSave), "No");
        }

        private void RenderTextField(RenderTreeBuilder builder, int sequence, string cssClass, string id, string label, string? placeholder,
            string value, Action<string> setValue, Expression<Func<string>> valueExpression)
        {
            // The region gives this helper its own sequence number space, so the fixed numbers 0
            // to 14 below stay stable however many times and from wherever the helper is called.
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", cssClass);

            builder.OpenElement(2, "label");
            builder.AddAttribute(3, "class", "k-label k-form-label");
            builder.AddAttribute(4, "for", id);
            builder.AddContent(5, label);
            builder.CloseElement();

            builder.OpenComponent<TelerikTextBox>(6);
            builder.AddComponentParameter(7, "Id", id);
            builder.AddComponentParameter(8, "Enabled", !_saving);
            if (placeholder is not null)
                builder.AddComponentParameter(9, "Placeholder", placeholder);
            builder.AddComponentParameter(10, "Width", "100%");
            builder.AddComponentParameter(11, "Size", "lg");
            builder.AddComponentParameter(12, "Value", value);
            builder.AddComponentParameter(13, "ValueChanged", EventCallback.Factory.Create<string>(this, setValue));
            builder.AddComponentParameter(14, "ValueExpression", valueExpression);
            builder.CloseComponent();

            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Emits one switch with a label whose for attribute matches the switch id, followed by a
        /// help button for the given section; the switch is disabled during a save.
        /// </summary>
        private void RenderUsageItem(RenderTreeBuilder builder, int sequence, string id, string label, string helpSection,
            bool value, Action<bool> setValue, Expression<Func<bool>> valueExpression)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "network-proxy-usage-item");

            builder.OpenComponent<TelerikSwitch<bool>>(2);
            builder.AddComponentParameter(3, "Id", id);
            builder.AddComponentParameter(4, "Enabled", !_saving);
            builder.AddComponentParameter(5, "Value", value);
            builder.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<bool>(this, setValue));
            builder.AddComponentParameter(7, "ValueExpression", valueExpression);
            builder.CloseComponent();

            builder.OpenElement(8, "label");
            builder.AddAttribute(9, "for", id);
            builder.AddContent(10, label);
            builder.CloseElement();

            RenderHelpButton(builder, 11, helpSection);

            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Help button for the network page, passing the page name and the section; static because
        /// it reads no component state, and also called from header fragments with sequence 0.
        /// </summary>
        private static void RenderHelpButton(RenderTreeBuilder builder, int sequence, string section)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<VeldelorHelpButton>(0);
            builder.AddComponentParameter(1, "Page", "network");
            builder.AddComponentParameter(2, "Section", section);
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Generic button helper; parameters left null are not set, so the button keeps its own
        /// defaults for id, icon and theme colour. ButtonType.Button keeps a click from submitting
        /// an enclosing form, so saving happens only through the OnClick handlers.
        /// </summary>
        private static void RenderButton(RenderTreeBuilder builder, int sequence, string? id, object? icon, string? themeColor,
            bool enabled, EventCallback<MouseEventArgs> onClick, string text)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<TelerikButton>(0);
            if (id is not null)
                builder.AddComponentParameter(1, "Id", id);
            if (icon is not null)
                builder.AddComponentParameter(2, "Icon", icon);
            builder.AddComponentParameter(3, "ButtonType", ButtonType.Button);
            if (themeColor is not null)
                builder.AddComponentParameter(4, "ThemeColor", themeColor);
            builder.AddComponentParameter(5, "Enabled", enabled);
            builder.AddComponentParameter(6, "OnClick", onClick);
            builder.AddComponentParameter(7, "ChildContent", (RenderFragment)(content => content.AddContent(0, text)));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        protected override async Task OnInitializedAsync()
        {
            await LoadConfig();
        }

        /// <summary>
        /// Fetches the saved config and rebuilds all editing state from it, both on initialisation
        /// and from Close. A missing proxy section or address is filled with a new object or an
        /// empty string, so both editing copies exist after a successful load and the form can
        /// render. A failure is shown and logged, and the finally block clears the loading flag
        /// whether or not the load worked.
        /// </summary>
        private async Task LoadConfig()
        {
            try
            {
                // Set before the first await so the render that happens while GetSavedConfig is
                // pending shows the loading box.
                _loading = true;
                _config = await ConfigRepo.GetSavedConfig();
                _config.NetworkProxy ??= new NetworkProxyConfig();
                _editingNetworkProxy = _config.NetworkProxy.DeepClone();
                _config.ExternalAddress ??= string.Empty;
                _editingExternalAddress = _config.ExternalAddress.DeepClone();
                // Forces the password field to be rebuilt with the reloaded password.
                _passwordFieldKey++;
            }
            catch (Exception ex)
            {
                string msg = "Failed to load the config. " + ex.Message;
                _messageBox?.ShowError(msg);
                Logger.JalviviaError(ex, msg);
            }
            finally
            {
                _loading = false;
            }
        }

        /// <summary>
        /// Saves only the proxy section. Validation runs first and throws ValidationException for
        /// any failed annotation, so invalid data never reaches the repository. The freshness value
        /// from the last load or save goes with the request and the returned one replaces it, so
        /// the next save sends the value from this one; an OutdatedException gets a
        /// refresh-the-page message and is not logged.
        /// </summary>
        private async Task SaveNetworkProxy()
        {
            if (_config is null || _editingNetworkProxy is null)
                return;

            try
            {
                _saving = true;
                // validateAllProperties true makes the validator check every annotation attribute,
                // not only Required ones.
                Validator.ValidateObject(_editingNetworkProxy, new ValidationContext(_editingNetworkProxy), validateAllProperties: true);
                _messageBox?.ShowInformation("Saving network proxy settings");

                _config.DataFreshness = await ConfigRepo.SaveAndDeploy(_editingNetworkProxy, _config.DataFreshness);

                // After a successful deploy the saved snapshot takes the edited values and the
                // editing copy is rebuilt from that snapshot.
                _config.NetworkProxy = _editingNetworkProxy.DeepClone();
                _editingNetworkProxy = _config.NetworkProxy.DeepClone();
                // Rebuilds the password field so it shows the password now held in the editing
                // copy.
                _passwordFieldKey++;
                _messageBox?.ShowSuccess("Network proxy settings saved");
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
                string msg = "Failed to save network proxy settings. " + ex.Message;
                _messageBox?.ShowError(msg);
                Logger.JalviviaError(ex, msg);
            }
            finally
            {
                _saving = false;
            }
        }

        /// <summary>
        /// Returns true only when the address was normalised, stored in _config and deployed; each
        /// failure path shows an error and returns false, and ConfirmExternalAddressSave uses that
        /// result to decide whether to stop the host. Unlike the proxy save, the whole config
        /// object is passed to the repository.
        /// </summary>
        private async Task<bool> SaveExternalAddress()
        {
            if (_config is null || _editingExternalAddress is null)
                return false;

            try
            {
                _saving = true;
                // Validation happens here, before anything is written to _config, so a
                // ValidationException skips both the assignment and the save.
                string normalizedAddress = NormalizeExternalAddress(_editingExternalAddress);

                _messageBox?.ShowInformation("Saving External Address");

                _config.ExternalAddress = normalizedAddress;

                await ConfigRepo.SaveAndDeploy(_config);
                _editingExternalAddress = _config.ExternalAddress.DeepClone();
                _messageBox?.ShowSuccess("External address saved");
                return true;
            }
            catch (OutdatedException)
            {
                _messageBox?.ShowError("Could not save because the data on this page is outdated. Please refresh the page and try again.");
                return false;
            }
            catch (ValidationException ex)
            {
                _messageBox?.ShowError("Validation failed: " + ex.Message);
                return false;
            }
            catch (Exception ex)
            {
                string msg = "Failed to save external address. " + ex.Message;
                _messageBox?.ShowError(msg);
                Logger.JalviviaError(ex, msg);
                return false;
            }
            finally
            {
                _saving = false;
            }
        }

        /// <summary>
        /// Checks the address before showing the window, so an invalid FQDN produces an error
        /// straight away and the user is never asked to confirm it; the normalised result is
        /// discarded here and computed again by SaveExternalAddress.
        /// </summary>
        private void ShowExternalAddressConfirmation()
        {
            try
            {
                NormalizeExternalAddress(_editingExternalAddress);
            }
            catch (ValidationException ex)
            {
                _messageBox?.ShowError("Validation failed: " + ex.Message);
                return;
            }

            _showExternalAddressConfirmation = true;
        }

        private async Task ConfirmExternalAddressSave()
        {
            // The window is hidden before the save starts, so it is already closed when the save's
            // first await lets the page re-render.
            _showExternalAddressConfirmation = false;

            if (await SaveExternalAddress())
            {
                Logger.JalviviaInformation("External address saved. Stopping configuration portal so external URL settings are reloaded.");
                // Reached only after a successful save; a failed save leaves the application
                // running with the error shown.
                ApplicationLifetime.StopApplication();
            }
        }

        private void CancelExternalAddressSave()
        {
            _showExternalAddressConfirmation = false;
        }

        /// <summary>
        /// Trims surrounding whitespace and accepts a blank entry as an empty string, so saving a
        /// blank box clears the address with no FQDN check. For example "  config.portal.com "
        /// becomes "config.portal.com" and is then checked, while "   " returns "" at once.
        /// </summary>
        private static string NormalizeExternalAddress(string externalAddress)
        {
            string normalizedAddress = externalAddress.Trim();

            if (string.IsNullOrWhiteSpace(normalizedAddress))
                return string.Empty;

            ValidateExternalAddress(normalizedAddress);
            return normalizedAddress;
        }

        /// <summary>
        /// Throws instead of returning a flag, so callers handle a bad address in the same
        /// ValidationException catch as other validation failures.
        /// </summary>
        private static void ValidateExternalAddress(string externalAddress)
        {
            bool isValid = DomainValidator.IsValidFqdn(externalAddress);

            if (!isValid)
                throw new ValidationException("Incorrect FQDN format");
        }

        /// <summary>
        /// Ignored until a config has loaded. A plain Action from the child does not re-render this
        /// component, so InvokeAsync runs StateHasChanged on the renderer's context and the
        /// returned task is discarded.
        /// </summary>
        private void OnProxyPasswordUpdated(string value)
        {
            if (_editingNetworkProxy is null)
                return;

            _editingNetworkProxy.ServerPassword = value;
            _ = InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Tests the unsaved editing values, so settings can be tried before they are saved. The
        /// warning dialog is awaited first, so the test starts only after the user dismisses it; a
        /// failed result is shown as an error, and an exception is also logged.
        /// </summary>
        private async Task TestNetworkProxy()
        {
            if (_editingNetworkProxy is null)
                return;

            try
            {
                _testingProxy = true;
                await ShowNetworkProxyTestWarning();
                _messageBox?.ShowInformation("Testing network proxy settings");

                // Success picks the message style; the message text itself comes from the test
                // service.
                var result = await NetworkProxyTestService.Test(_editingNetworkProxy);
                if (result.Success)
                    _messageBox?.ShowSuccess(result.Message);
                else
                    _messageBox?.ShowError(result.Message);
            }
            catch (Exception ex)
            {
                string msg = "Failed to test network proxy settings. " + ex.Message;
                _messageBox?.ShowError(msg);
                Logger.JalviviaError(ex, msg);
            }
            finally
            {
                _testingProxy = false;
            }
        }

        /// <summary>
        /// Does nothing when no DialogFactory was cascaded, in which case the test starts without a
        /// warning.
        /// </summary>
        private async Task ShowNetworkProxyTestWarning()
        {
            if (Dialogs is null)
                return;

            await Dialogs.AlertAsync("The proxy needs to be able to reach this server for the test to succeed.", "Warning");
        }

        /// <summary>
        /// Clears existing messages before reloading so stale success or error text does not stay
        /// beside the reloaded values.
        /// </summary>
        private async Task ReloadConfig()
        {
            _messageBox?.Clear();
            await LoadConfig();
        }
    }
}
