/*
 * Shows a routed Blazor page saying that configuration has moved. When the deployed auth config
 * records that Keycloak was bootstrapped during an upgrade and its credentials are still flagged
 * for display, the page also shows those credentials with copy buttons. OnInitializedAsync reads
 * and decrypts AuthTypeInformation once and caches it, with a show flag and the password, in
 * fields that the render helpers and the continue handler share. The render tree is built by hand
 * with RenderTreeBuilder and split into header, body and action helpers. Continue first clears the
 * display flag, re-encrypts the config and saves and deploys it in one transaction, then reloads
 * the app.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Config.Models;
using DorviLia.BlazorComponentLibrary.Components;
using DorviLia.Config.Library.DB;
using DorviLia.Config.Library.Models.DatabaseModels;
using DorviLia.Core.Library.Log.ModernLog;
using System.Data;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using Telerik.SvgIcons;

namespace DorviLia.ConfigV2.Components.Pages;

[Authorize(Policy = "ConfigAccess")]
[AllowAnonymous]
[Layout(typeof(Layout.MigrationLayout))]
[Route("/config-migrated")]
public class ConfigMigrated : ComponentBase
{
    /// <summary>
    /// Fixed user names shown next to the stored bootstrap password; only the password comes from
    /// config.
    /// </summary>
    private const string BootstrapUser = "dorvilia";
    private const string BootstrapAdminUser = "admin";
    /// <summary>
    /// The mask always has this many asterisks whatever the real password length, so the masked
    /// text does not reveal the length.
    /// </summary>
    private const int MaskedPasswordLength = 16;

    private AuthTypeInformation? _authTypeInformation;

    private bool _showBootstrapCredentials;

    private string? _bootstrapPassword;
    /// <summary>
    /// Gives CopyButton a non-null value; it is empty whenever the credentials are not shown.
    /// </summary>
    private string BootstrapPassword => _bootstrapPassword ?? string.Empty;

    private static string MaskedBootstrapPassword => new('*', MaskedPasswordLength);

    [Inject]
    private NavigationManager NavigationManager { get; set; } = null!;

    [Inject]
    private ILogger<ConfigMigrated> Logger { get; set; } = null!;

    [Inject]
    private IConfigReader ConfigReader { get; set; } = null!;

    [Inject]
    private IDbHandlerConfigV1 ConfigDbHandler { get; set; } = null!;


    [Inject]
    private IDbConnectionFactory DbConnectionFactory { get; set; } = null!;

    /// <summary>
    /// The config read is synchronous, so this returns a completed task. Credentials are shown only
    /// when all three checks pass: bootstrapped during upgrade, ShowCredentials still true, and a
    /// non-blank password. For example, a whitespace-only password hides the whole credentials
    /// block.
    /// </summary>
    protected override Task OnInitializedAsync()
    {
        try
        {
            var deployedConfig = ConfigReader.GetConfigDirect();
            _authTypeInformation = deployedConfig.GetSingleConfiguration<AuthTypeInformation>(ConfigIds.AuthTypeInformation);
            // Decrypted before the password is read; HideBootstrapCredentials encrypts this same
            // cached object again before saving it.
            _authTypeInformation?.Decrypt();

            var bootstrapMigration = _authTypeInformation?.KeycloakBootstrapMigration;
            _showBootstrapCredentials = bootstrapMigration?.BootstrappedDuringUpgrade == true
                                        && bootstrapMigration.ShowCredentials
                                        && !string.IsNullOrWhiteSpace(bootstrapMigration.BootstrapPassword);
            _bootstrapPassword = _showBootstrapCredentials
                ? bootstrapMigration?.BootstrapPassword
                : null;
        }
        catch(Exception e)
        {
            // Any read or decrypt failure is logged, and the page falls back to the plain continue
            // view instead of failing to render.
            Logger.JalviviaError(e, "Failed to read Keycloak bootstrap migration credentials from deployed config.");
            _showBootstrapCredentials = false;
            _bootstrapPassword = null;
        }
        return Task.CompletedTask;
    }

    private async Task NavigateToConfigv2()
    {
        // Awaited first so the flag is saved before the forced reload; errors inside are logged
        // and swallowed, so navigation still happens.
        await HideBootstrapCredentials();

        // forceLoad makes the browser do a full request to the base URI instead of client-side
        // routing.
        NavigationManager.NavigateTo(NavigationManager.BaseUri, forceLoad: true);
    }

    private async Task HideBootstrapCredentials()
    {
        try
        {
            // Nothing is written when the credentials were never shown, so a plain continue leaves
            // the database untouched.
            if (!_showBootstrapCredentials || _authTypeInformation?.KeycloakBootstrapMigration == null)
            {
                return;
            }

            // Only ShowCredentials changes; the rest of the cached object is written back as read,
            // after re-encryption.
            _authTypeInformation.KeycloakBootstrapMigration.ShowCredentials = false;
            _authTypeInformation.Encrypt();
            // The whole AuthTypeInformation is stored as JSON under config id 160 and stamped with
            // the current UTC time.
            var configToSave = new Config
            {
                ConfigId = 160,
                Value = JsonConvert.SerializeObject(_authTypeInformation),
                DataFreshness = DateTime.UtcNow
            };
            using IDbConnection db = DbConnectionFactory.GetDbConnection();
            db.Open();
            using IDbTransaction transaction = db.BeginTransaction();

            // Update and deploy share one transaction, so the change is committed only if both
            // calls succeed. If an exception is thrown before Commit, the using blocks dispose the
            // transaction uncommitted.
            await ConfigDbHandler.UpdateConfigs([configToSave], transaction);
            await ConfigDbHandler.DeployConfiguration("Hide Keycloak bootstrap migration credentials", transaction);
            transaction.Commit();

        }
        catch(Exception e)
        {
            Logger.JalviviaError(e, "An error occured while trying to update keycloak bootstrap data");
        }
    }

    /// <summary>
    /// The page shell is a section holding one Telerik card whose content comes from
    /// RenderCardContent.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "migration-page");
        builder.OpenComponent<TelerikCard>(2);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)RenderCardContent);
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void RenderCardContent(RenderTreeBuilder builder)
    {
        // Each lambda gets its own builder, so its sequence numbers start again at 0.
        builder.OpenComponent<CardHeader>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(header =>
            header.AddMarkupContent(0, "<div class=\"k-d-flex k-align-items-center k-gap-4\"><div><h1 class=\"k-h2 k-m-0\">Config has been moved</h1>\n          <p class=\"k-m-0 k-mt-1 k-text-subtle\">The new configuration tool is now available at /configv2</p></div></div>")));
        builder.CloseComponent();

        builder.OpenComponent<CardBody>(2);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)RenderCardBody);
        builder.CloseComponent();

        builder.OpenComponent<CardActions>(4);
        builder.AddComponentParameter(5, "Layout", CardActionsLayout.Center);
        builder.AddAttribute(6, "ChildContent", (RenderFragment)RenderCardActions);
        builder.CloseComponent();
    }

    private void RenderCardBody(RenderTreeBuilder builder)
    {
        // Helper output is wrapped in regions so that each helper can number its frames from 0
        // without clashing with this method's numbers.
        if (!_showBootstrapCredentials)
        {
            builder.OpenRegion(0);
            RenderInfoCard(builder, "veldelor-card veldelor-card--info",
                "<div class=\"k-d-flex k-align-items-center k-gap-3\"><span>Continue to open the new configuration experience.</span></div>");
            builder.CloseRegion();
            return;
        }

        builder.OpenRegion(1);
        RenderInfoCard(builder, "veldelor-card veldelor-card--info k-mb-5",
            "<div class=\"k-d-flex k-align-items-start k-gap-3\"><div><strong>Keycloak authentication was enabled during upgrade.</strong>\n                <p class=\"k-m-0 k-mt-1\">Use these credentials the first time you sign in. They will be hidden after you continue.</p></div></div>");
        builder.CloseRegion();

        // A grid of four fields in which both the user and the admin entries copy the same
        // bootstrap password and show it masked.
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "migration-credentials-grid");

        builder.OpenRegion(4);
        RenderCredentialField(builder, "User", BootstrapUser, null);
        builder.CloseRegion();

        builder.OpenRegion(5);
        RenderCredentialField(builder, "Password", BootstrapPassword, MaskedBootstrapPassword);
        builder.CloseRegion();

        builder.OpenRegion(6);
        RenderCredentialField(builder, "Admin user", BootstrapAdminUser, null);
        builder.CloseRegion();

        builder.OpenRegion(7);
        RenderCredentialField(builder, "Admin password", BootstrapPassword, MaskedBootstrapPassword);
        builder.CloseRegion();

        builder.CloseElement();
    }

    private static void RenderInfoCard(RenderTreeBuilder builder, string cssClass, string markup)
    {
        builder.OpenComponent<TelerikCard>(0);
        builder.AddComponentParameter(1, "Class", cssClass);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<CardBody>(0);
            card.AddAttribute(1, "ChildContent", (RenderFragment)(body => body.AddMarkupContent(0, markup)));
            card.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders a labelled CopyButton that copies contentToCopy; when displayContent is null, no
    /// DisplayContent parameter is passed, as for the user names.
    /// </summary>
    private static void RenderCredentialField(RenderTreeBuilder builder, string label, string contentToCopy, string? displayContent)
    {
        builder.OpenElement(0, "div");
        builder.AddMarkupContent(1, $"<label class=\"k-label k-form-label\">{label}</label>\n            ");
        builder.OpenComponent<CopyButton>(2);
        builder.AddComponentParameter(3, "ContentToCopy", contentToCopy);
        if (displayContent != null)
        {
            builder.AddComponentParameter(4, "DisplayContent", displayContent);
        }
        builder.AddComponentParameter(5, "Width", "100%");
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// The callback is bound to this component, so the page re-renders after NavigateToConfigv2
    /// runs.
    /// </summary>
    private void RenderCardActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<TelerikButton>(0);
        builder.AddComponentParameter(1, "Icon", (object)SvgIcon.ArrowRight);
        builder.AddComponentParameter(2, "ThemeColor", "primary");
        builder.AddComponentParameter(3, "Size", "lg");
        builder.AddComponentParameter(4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, NavigateToConfigv2));
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(button =>
            button.AddMarkupContent(0, "\n        Continue to ConfigV2\n      ")));
        builder.CloseComponent();
    }
}
