/*
 * Shows a modal window that offers to upgrade to a given release. It displays the running and
 * available versions, a backup warning, an optional status line and three buttons. Starting an
 * upgrade gets a web proxy from the factory and passes it with the release to the upgrade service.
 * When the service reports a status page URL, the browser is sent there with a full page load.
 * While an upgrade is starting, all buttons are disabled and the window's own close requests are
 * ignored. "What's new" is enabled only when the release notes path is an absolute https URL.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using DorviLia.Config.Library.Models.V2;
using DorviLia.Config.Library.Services;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.DalroTra.Models;
using DorviLia.ConfigV2.Helpers;
using Telerik.Blazor.Components;

namespace DorviLia.ConfigV2.Components.Layout;

[Authorize(Policy = "ConfigAccess")]
public class SoftwareUpgradeDialog : ComponentBase
{
    [Inject]
    private ILogger<SoftwareUpgradeDialog> Logger { get; set; } = default!;

    [Inject]
    private IConfigV2WebProxyFactory ProxyFactory { get; set; } = default!;

    [Inject]
    private IUpgradeSuiteContainerService UpgradeService { get; set; } = default!;

    [Inject]
    private NavigationManager NavManager { get; set; } = default!;

    [Parameter]
    public VersionInfo? Release { get; set; }

    [Parameter]
    public bool Visible { get; set; }

    [Parameter]
    public EventCallback<bool> VisibleChanged { get; set; }

    /// <summary>
    /// Set when an upgrade starts and cleared only in the catch block. After a successful start it
    /// stays true, keeping the dialog locked until the browser navigates away.
    /// </summary>
    private bool _upgradeInProgress;
    private string _upgradeStatus = string.Empty;

    private string? ReleaseNotesUrl =>
        Uri.TryCreate(Release?.ReleaseNotesPath, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps
            ? uri.ToString()
            : null;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<TelerikWindow>(0);
        builder.AddComponentParameter(1, "Visible", Visible);
        // The window's own visibility changes go through OnVisibleChanged instead of straight to
        // the parent, so they can be dropped while an upgrade is starting.
        builder.AddComponentParameter(2, "VisibleChanged", EventCallback.Factory.Create<bool>(this, OnVisibleChanged));
        builder.AddComponentParameter(3, "Width", "520px");
        builder.AddComponentParameter(4, "Modal", true);
        builder.AddComponentParameter(5, "WindowTitle", (RenderFragment)(title =>
        {
            title.AddContent(6, "New version available");
        }));
        builder.AddComponentParameter(7, "WindowContent", (RenderFragment)RenderWindowContent);
        builder.CloseComponent();
    }

    private void RenderWindowContent(RenderTreeBuilder content)
    {
        content.OpenElement(0, "div");
        content.AddAttribute(1, "class", "veldelor-upgrade-dialog");

        content.OpenElement(2, "div");
        content.AddAttribute(3, "class", "veldelor-upgrade-dialog__version");
        content.AddMarkupContent(4, "<span>Your version</span>");
        content.OpenElement(5, "strong");
        content.AddContent(6, ProgramVersion.Version.GetVersion());
        content.CloseElement();
        content.CloseElement();

        content.OpenElement(7, "div");
        content.AddAttribute(8, "class", "veldelor-upgrade-dialog__version");
        content.AddMarkupContent(9, "<span>Available version</span>");
        content.OpenElement(10, "strong");
        // With no Release the available version renders as empty text.
        content.AddContent(11, Release?.Version);
        content.CloseElement();
        content.CloseElement();

        content.AddMarkupContent(12, "<p>Back up your system before upgrading. The portal will restart during the upgrade.</p>");

        // The status paragraph appears only once a status or error message has been set.
        if (!string.IsNullOrWhiteSpace(_upgradeStatus))
        {
            content.OpenElement(13, "p");
            content.AddAttribute(14, "role", "status");
            content.AddContent(15, _upgradeStatus);
            content.CloseElement();
        }

        content.OpenElement(16, "div");
        content.AddAttribute(17, "class", "veldelor-upgrade-dialog__actions");

        content.OpenComponent<TelerikButton>(18);
        content.AddComponentParameter(19, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, StartUpgradeAsync));
        content.AddComponentParameter(20, "Enabled", !_upgradeInProgress);
        content.AddComponentParameter(21, "ThemeColor", "primary");
        content.AddComponentParameter(22, "ChildContent", (RenderFragment)(text =>
        {
            text.AddContent(23, _upgradeInProgress ? "Starting upgrade…" : "Upgrade now");
        }));
        content.CloseComponent();

        content.AddMarkupContent(24, "\n");

        content.OpenComponent<TelerikButton>(25);
        content.AddComponentParameter(26, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenWhatsNewAsync));
        // Needs both conditions: no upgrade in progress and a usable https release notes URL.
        content.AddComponentParameter(27, "Enabled", !_upgradeInProgress && ReleaseNotesUrl != null);
        content.AddComponentParameter(28, "ChildContent", (RenderFragment)(text =>
        {
            text.AddContent(29, "What's new");
        }));
        content.CloseComponent();

        content.AddMarkupContent(30, "\n");

        content.OpenComponent<TelerikButton>(31);
        content.AddComponentParameter(32, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsync));
        content.AddComponentParameter(33, "Enabled", !_upgradeInProgress);
        content.AddComponentParameter(34, "ChildContent", (RenderFragment)(text =>
        {
            text.AddContent(35, "Later");
        }));
        content.CloseComponent();

        content.CloseElement();
        content.CloseElement();
    }

    private Task OnVisibleChanged(bool visible)
    {
        // The change is dropped and the parent is not told, so the Visible value the parent passes
        // does not change while the upgrade starts.
        if (_upgradeInProgress)
        {
            return Task.CompletedTask;
        }

        return VisibleChanged.InvokeAsync(visible);
    }

    private Task CloseAsync()
    {
        // There is no in-progress check here; the only buttons that reach it are disabled during
        // an upgrade.
        return VisibleChanged.InvokeAsync(false);
    }

    private async Task OpenWhatsNewAsync()
    {
        // Read again at click time, since Release may have changed after the button was rendered.
        var notesUrl = ReleaseNotesUrl;
        if (notesUrl == null)
        {
            return;
        }

        // The dialog is closed first, then forceLoad does a full browser load of the external
        // notes page.
        await CloseAsync();
        NavManager.NavigateTo(notesUrl, forceLoad: true);
    }

    private async Task StartUpgradeAsync()
    {
        // Guards against a missing release and against a second click before the button re-renders
        // as disabled.
        if (Release == null || _upgradeInProgress)
        {
            return;
        }

        _upgradeInProgress = true;
        // These values show up once the handler yields at its first await, which disables the
        // buttons and changes the label while the service works.
        _upgradeStatus = "Preparing upgrade…";

        try
        {
            var webProxy = ProxyFactory.CreateWebProxyForUpgradeService();

            // CancellationToken.None means an upgrade, once started, cannot be cancelled from this
            // dialog.
            await UpgradeService.StartUpgradeAsync(
                Release,
                webProxy,
                CancellationToken.None,
                onStatusPageReady: statusPageUrl =>
                {
                    // A full page load to the status page takes the browser away from this app.
                    NavManager.NavigateTo(statusPageUrl, forceLoad: true);
                });
        }
        catch (Exception ex)
        {
            Logger.JalviviaError($"Failed to start software upgrade: {ex.Message}");
            _upgradeStatus = $"Failed to start upgrade: {ex.Message}";
            _upgradeInProgress = false;
        }
    }
}
