/*
 * Renders the signed-in configuration layout: a top bar, a sidebar built from the pages that the
 * primary calendar choice, feature visibility and license flags allow, an optional header and the
 * routed page body. OnInitializedAsync loads the user name, the stored primary calendar, feature
 * visibility and license flags, and then builds the navigation. Later changes (API key saved,
 * calendar changed, config deployed, location changed) update those fields and call
 * RefreshNavigation, which rebuilds NavigablePages, NavigationGroups and _currentPage together.
 * Outside cloud mode, while the license API key dialog is open, the setup component is hidden and
 * the update check waits. Location and config-deployment handlers are attached during
 * initialization and detached in Dispose.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Routing;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.BlazorComponentLibrary.Components;
using DorviLia.Config.Library.Models.V2;
using DorviLia.ConfigV2.ConfigurationSetup;
using DorviLia.ConfigV2.Helpers;
using DorviLia.ConfigV2.Helpers.Navigation;
using DorviLia.ConfigV2.Services;
using DorviLia.Core.Library;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.DalroTra.Models;
using Telerik.Blazor.Components;
using NotificationModel = Telerik.Blazor.Components.NotificationModel;

namespace DorviLia.ConfigV2.Components.Layout;

[Authorize(Policy = "ConfigAccess")]
public class MainLayout : LayoutComponentBase, IDisposable
{
    /// <summary>
    /// Read once per process from the SUITE_CLOUD environment variable, defaulting to false. When
    /// true, the upgrade dialog, the upgrade notice, the update check and the API key prompt are
    /// all skipped.
    /// </summary>
    private static readonly bool _isSuiteCloud = EnvironmentVariable.GetBool("SUITE_CLOUD", false);

    /// <summary>
    /// Relative paths whose pages render without VeldelorHeader. Matching ignores case, so
    /// "advancedoperations" and "AdvancedOperations" both hide the header.
    /// </summary>
    private static readonly HashSet<string> _headerExcludedPages = new(StringComparer.InvariantCultureIgnoreCase) { "wipeandresync", "AdvancedOperations" };

    /// <summary>
    /// Toggled by the top bar menu button and passed to SidebarNav as Expanded.
    /// </summary>
    private bool _expanded;
    private string _name;
    private VeldelorMessageBox _messageBox;
    private PrimaryCalendarOption _primaryCalendar;
    /// <summary>
    /// Set by RefreshLicenseFeatureFlags. When true, the Registrar page is added by
    /// GetAvailablePages.
    /// </summary>
    private bool _hasLicenseWithRegistrarSipDomain;
    /// <summary>
    /// Set by RefreshLicenseFeatureFlags. When true, the ConnectApi page is added by
    /// GetAvailablePages.
    /// </summary>
    private bool _hasLicenseWithConnectOption;
    private List<VersionInfo> _versionsFromLicense;
    /// <summary>
    /// First entry of the new-release list. When non-null, it drives both the upgrade notice button
    /// and the dialog's Release parameter.
    /// </summary>
    private VersionInfo _latestRelease;
    private bool _showUpgradeDialog;
    /// <summary>
    /// Adds the on-premises pages in GetAvailablePages. Set on init from the service and again from
    /// each deployed config.
    /// </summary>
    private bool _showOnPremFeatures;
    private bool _showDevTools;
    /// <summary>
    /// Stays false until InitializeLicenseApiKeyGate runs, so neither the key dialog nor
    /// ConfigurationSetup renders before the key check is done.
    /// </summary>
    private bool _licenseApiKeyGateReady;
    private bool _showLicenseApiKeyConfigurationDialog;
    private readonly List<PageItem> _primaryNavItems = [];
    private readonly List<PageItem> _bottomNavItems = [];

    [Inject] private SoftwareUpgradeService SoftwareUpgradeService { get; set; }
    [Inject] private Microsoft.Extensions.Logging.ILogger<MainLayout> Logger { get; set; }
    [Inject] private ConfigV2FeatureVisibilityService FeatureVisibilityService { get; set; }
    [Inject] private ILicenseReader LicenseReader { get; set; }
    [Inject] private ILicenseApiKeyService LicenseApiKeyService { get; set; }
    [Inject] private IConfigSetupRepository ConfigSetupRepo { get; set; }
    [Inject] private ConfigNotificationService ConfigNotificationService { get; set; }
    [Inject] private AppConfigHelper AppConfigHelper { get; set; }
    [Inject] private NavigationManager NavManager { get; set; }

    /// <summary>
    /// Captured from the rendered TelerikNotification and used by OnConfigDeployed to show the
    /// "Config applied" toast.
    /// </summary>
    public required TelerikNotification NotificationReference { get; set; }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // Error banner that stays hidden until the Blazor runtime reveals it on an unhandled
        // error. The Reload link reloads the app root.
        __builder.AddMarkupContent(0, "<div id=\"blazor-error-ui\" data-nosnippet b-ysag8h75qb><span b-ysag8h75qb>An unhandled error has occurred.</span>\n  <a href=\"\" class=\"reload\" b-ysag8h75qb>Reload</a>\n  <a class=\"dismiss\" b-ysag8h75qb>🗙</a></div>\n\n");
        __builder.OpenComponent<global::Telerik.Blazor.Components.TelerikRootComponent>(1);
        __builder.AddAttribute(2, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            // Cascades _primaryCalendar to every descendant. Reassigning it in
            // OnPrimaryCalendarChanged and re-rendering pushes the new value down to child pages.
            __builder2.OpenComponent<global::Microsoft.AspNetCore.Components.CascadingValue<DorviLia.ConfigV2.ConfigurationSetup.PrimaryCalendarOption>>(3);
            __builder2.AddComponentParameter(4, "Value", _primaryCalendar);
            __builder2.AddComponentParameter(5, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
            if (!_isSuiteCloud)
            {
                __builder3.OpenComponent<DorviLia.ConfigV2.Components.Layout.SoftwareUpgradeDialog>(6);
                __builder3.AddComponentParameter(7, "Release", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<DorviLia.DalroTra.Models.VersionInfo>(_latestRelease));
                __builder3.AddComponentParameter(8, "Visible", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(_showUpgradeDialog));
                // Two-way binding: when the dialog closes itself, _showUpgradeDialog is written
                // back, so a later ShowUpgradeComp call can reopen it.
                __builder3.AddComponentParameter(9, "VisibleChanged", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<System.Boolean>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.Boolean>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, (__value) => _showUpgradeDialog = __value, _showUpgradeDialog))));
                __builder3.CloseComponent();
            }

            // Nothing in this block renders until the gate is ready. This prevents
            // ConfigurationSetup from flashing before the API key check has decided whether the
            // dialog must show.
            if (_licenseApiKeyGateReady)
            {
                __builder3.OpenComponent<DorviLia.ConfigV2.Components.License.LicenseApiKeyConfigurationDialog>(10);
                __builder3.AddComponentParameter(11, "Visible", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(_showLicenseApiKeyConfigurationDialog));
                __builder3.AddComponentParameter(12, "VisibleChanged", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<System.Boolean>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.Boolean>(this, OnLicenseApiKeyConfigurationDialogVisibilityChanged)));
                __builder3.AddComponentParameter(13, "ApiKeySaved", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, OnLicenseApiKeySaved)));
                __builder3.CloseComponent();
                // ConfigurationSetup appears only once the key dialog is closed, so setup never
                // runs without a license API key outside cloud mode.
                if (!_showLicenseApiKeyConfigurationDialog)
                {
                    __builder3.OpenComponent<DorviLia.ConfigV2.Components.ConfigurationSetup.ConfigurationSetup>(14);
                    __builder3.AddComponentParameter(15, "PrimaryCalendarChanged", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<DorviLia.ConfigV2.ConfigurationSetup.PrimaryCalendarOption>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<DorviLia.ConfigV2.ConfigurationSetup.PrimaryCalendarOption>(this, OnPrimaryCalendarChanged)));
                    __builder3.CloseComponent();
                }

            }

            __builder3.OpenComponent<global::Telerik.Blazor.Components.TelerikAppBar>(16);
            __builder3.AddComponentParameter(17, "Class", "veldelor-topbar");
            __builder3.AddComponentParameter(18, "ThemeColor", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>("primary"));
            __builder3.AddAttribute(19, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                __builder4.OpenComponent<global::Telerik.Blazor.Components.AppBarSection>(20);
                __builder4.AddAttribute(21, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                    __builder5.OpenElement(22, "div");
                    __builder5.AddAttribute(23, "class", "veldelor-topbar-left");
                    __builder5.AddAttribute(24, "b-ysag8h75qb");
                    __builder5.OpenComponent<global::Telerik.Blazor.Components.TelerikButton>(25);
                    __builder5.AddComponentParameter(26, "ThemeColor", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>("primary"));
                    // Flips _expanded. Because the callback's receiver is this layout, Blazor
                    // re-renders the layout after it runs, and SidebarNav gets the new value.
                    __builder5.AddComponentParameter(27, "OnClick", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => _expanded = !_expanded)));
                    __builder5.AddComponentParameter(28, "Icon", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Object>(global::Telerik.SvgIcons.SvgIcon.Menu));
                    __builder5.AddComponentParameter(29, "Class", "veldelor-topbar-menu");
                    __builder5.AddComponentParameter(30, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>("lg"));
                    __builder5.CloseComponent();
                    __builder5.CloseElement();
                }
                ));
                __builder4.CloseComponent();
                __builder4.AddMarkupContent(31, "\n\n    ");
                __builder4.OpenComponent<global::Telerik.Blazor.Components.AppBarSection>(32);
                __builder4.AddAttribute(33, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                    __builder5.AddMarkupContent(34, "<a href=\"\" class=\"veldelor-topbar-brand\" b-ysag8h75qb><img src=\"https://www.vendor.example/hs-fs/hubfs/navbar_logo_white.png?width=220&amp;height=77&amp;name=navbar_logo_white.png\" b-ysag8h75qb></a>");
                }
                ));
                __builder4.CloseComponent();
                __builder4.AddMarkupContent(35, "\n\n    ");
                __builder4.OpenComponent<global::Telerik.Blazor.Components.AppBarSpacer>(36);
                __builder4.CloseComponent();
                __builder4.AddMarkupContent(37, "\n\n    ");
                __builder4.OpenComponent<global::Telerik.Blazor.Components.AppBarSection>(38);
                __builder4.AddAttribute(39, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                    __builder5.OpenElement(40, "div");
                    __builder5.AddAttribute(41, "class", "veldelor-topbar-right");
                    __builder5.AddAttribute(42, "b-ysag8h75qb");
                    // The notice appears only when an update check found a release. Clicking it
                    // reopens the dialog through ShowUpgradeComp.
                    if (!_isSuiteCloud && _latestRelease != null)
                    {
                        __builder5.OpenElement(43, "button");
                        __builder5.AddAttribute(44, "type", "button");
                        __builder5.AddAttribute(45, "class", "veldelor-appbar-action veldelor-upgrade-notice");
                        __builder5.AddAttribute(46, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ShowUpgradeComp));
                        __builder5.AddAttribute(47, "b-ysag8h75qb");
                        __builder5.AddMarkupContent(48, "\n            New version available: ");
                        __builder5.AddContent(49, _latestRelease.Version);
                        __builder5.CloseElement();
                    }

                    // The name comes from the authenticated identity and is skipped when it is
                    // null or blank.
                    if (!string.IsNullOrWhiteSpace(_name))
                    {
                        __builder5.OpenElement(50, "span");
                        __builder5.AddAttribute(51, "class", "veldelor-topbar-user");
                        __builder5.AddAttribute(52, "b-ysag8h75qb");
                        __builder5.AddContent(53, _name);
                        __builder5.CloseElement();
                    }

                    __builder5.OpenElement(54, "button");
                    __builder5.AddAttribute(55, "type", "button");
                    __builder5.AddAttribute(56, "class", "veldelor-appbar-action");
                    __builder5.AddAttribute(57, "onclick", global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, LogOut));
                    __builder5.AddAttribute(58, "b-ysag8h75qb");
                    __builder5.AddMarkupContent(59, "<span b-ysag8h75qb>Log out</span>\n          ");
                    __builder5.OpenComponent<global::Telerik.Blazor.Components.TelerikSvgIcon>(60);
                    __builder5.AddComponentParameter(61, "Icon", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Telerik.SvgIcons.ISvgIcon>(global::Telerik.SvgIcons.SvgIcon.ArrowRight));
                    __builder5.AddComponentParameter(62, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>("lg"));
                    __builder5.CloseComponent();
                    __builder5.CloseElement();
                    __builder5.CloseElement();
                }
                ));
                __builder4.CloseComponent();
            }
            ));
            __builder3.CloseComponent();
            __builder3.AddMarkupContent(63, "\n\n    ");
            __builder3.OpenElement(64, "div");
            __builder3.AddAttribute(65, "class", "veldelor-layout");
            __builder3.AddAttribute(66, "b-ysag8h75qb");
            __builder3.OpenComponent<DorviLia.ConfigV2.Components.Layout.SidebarNav>(67);
            __builder3.AddComponentParameter(68, "Expanded", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(_expanded));
            // _currentPage is never null after RefreshNavigation, because SelectCurrentPage falls
            // back to the Home item.
            __builder3.AddComponentParameter(69, "CurrentPage", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<DorviLia.ConfigV2.Helpers.Navigation.PageItem>(_currentPage));
            __builder3.AddComponentParameter(70, "PrimaryItems", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IReadOnlyList<DorviLia.ConfigV2.Helpers.Navigation.PageItem>>(_primaryNavItems));
            __builder3.AddComponentParameter(71, "BottomItems", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IReadOnlyList<DorviLia.ConfigV2.Helpers.Navigation.PageItem>>(_bottomNavItems));
            // Groups contain only pages that passed the in-development filter, and empty groups
            // have already been dropped.
            __builder3.AddComponentParameter(72, "NavigationGroups", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Collections.Generic.IReadOnlyList<DorviLia.ConfigV2.Components.Layout.SidebarNavGroup>>(NavigationGroups));
            // The sidebar reports the clicked item here. The layout re-renders because the
            // callback targets this component.
            __builder3.AddComponentParameter(73, "NavigationSelected", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<DorviLia.ConfigV2.Helpers.Navigation.PageItem>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<DorviLia.ConfigV2.Helpers.Navigation.PageItem>(this, OnNavigationSelected)));
            __builder3.CloseComponent();
            __builder3.AddMarkupContent(74, "\n\n      ");
            __builder3.OpenElement(75, "div");
            __builder3.AddAttribute(76, "class", "veldelor-layout-content");
            __builder3.AddAttribute(77, "b-ysag8h75qb");
            __builder3.OpenComponent<DorviLia.BlazorComponentLibrary.Components.VeldelorMessageBox>(78);
            __builder3.AddComponentReferenceCapture(79, (__value) => {
            _messageBox = (DorviLia.BlazorComponentLibrary.Components.VeldelorMessageBox)__value;
        }
        );
            __builder3.CloseComponent();
            __builder3.AddMarkupContent(80, "\n        ");
            __builder3.OpenElement(81, "div");
            __builder3.AddAttribute(82, "class", "veldelor-page-shell");
            __builder3.AddAttribute(83, "b-ysag8h75qb");
            // Decided from the live URI on each render, not from _currentPage.
            if (ShouldShowHeader())
            {
                __builder3.OpenComponent<DorviLia.ConfigV2.Components.Utils.VeldelorHeader>(84);
                __builder3.AddComponentParameter(85, "CurrentPageItem", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<DorviLia.ConfigV2.Helpers.Navigation.PageItem>(_currentPage));
                __builder3.CloseComponent();
            }

            __builder3.OpenElement(86, "div");
            __builder3.AddAttribute(87, "class", "veldelor-page-body");
            __builder3.AddAttribute(88, "b-ysag8h75qb");
            // A null current page, or one not marked InDevelopment, renders Body directly. An
            // in-development page renders directly only when IsCurrentDevelopmentPageAvailable
            // allows it. Otherwise the body is wrapped in RenderInDevelopmentModeOnly, with its
            // unavailable-page warning turned on.
            if (_currentPage?.InDevelopment != true || IsCurrentDevelopmentPageAvailable())
            {
                __builder3.AddContent(89, Body);
            }
            else
            {
                __builder3.OpenComponent<DorviLia.ConfigV2.Components.Utils.RenderInDevelopmentModeOnly>(90);
                __builder3.AddComponentParameter(91, "ShowPageUnavailableWarning", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(true));
                __builder3.AddAttribute(92, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                    __builder4.AddContent(93, Body);
                }
                ));
                __builder3.CloseComponent();
            }

            __builder3.CloseElement();
            __builder3.CloseElement();
            __builder3.CloseElement();
            __builder3.CloseElement();
        }
        ));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(94, "\n\n  ");
            __builder2.OpenComponent<global::Telerik.Blazor.Components.TelerikNotification>(95);
            __builder2.AddComponentParameter(96, "HorizontalPosition", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Telerik.Blazor.Components.NotificationHorizontalPosition>(global::Telerik.Blazor.Components.NotificationHorizontalPosition.Right));
            __builder2.AddComponentParameter(97, "VerticalPosition", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Telerik.Blazor.Components.NotificationVerticalPosition>(global::Telerik.Blazor.Components.NotificationVerticalPosition.Top));
            __builder2.AddComponentParameter(98, "Class", "MyTelerikNotification");
            // Assigns NotificationReference on render, so it is usable only after the first render
            // has completed.
            __builder2.AddComponentReferenceCapture(99, (__value) => {
            NotificationReference = (Telerik.Blazor.Components.TelerikNotification)__value;
        }
        );
            __builder2.CloseComponent();
        }
        ));
        __builder.CloseComponent();
    }
    #pragma warning restore 1998
    #nullable restore
    /// <summary>
    /// Supplied by the cascading authentication state above this layout. OnInitializedAsync throws
    /// if it is absent.
    /// </summary>
    [global::Microsoft.AspNetCore.Components.CascadingParameter]
    #nullable disable
    private Task<AuthenticationState> _authenticationStateTask { get; set; }

    #nullable enable
    /// <summary>
    /// Chosen by SelectCurrentPage from all available pages, including in-development ones hidden
    /// from the sidebar. The sidebar can also set it directly through OnNavigationSelected.
    /// </summary>
    private PageItem _currentPage { get; set; } = null;

    private List<PageItem> NavigablePages { get; set; } = [];

    private List<SidebarNavGroup> NavigationGroups { get; set; } = [];

    /// <summary>
    /// Order matters. The key gate is set before the first await, because Blazor renders the
    /// component when initialization first yields. The calendar, feature visibility and license
    /// flags must all be loaded before RefreshNavigation, because GetAvailablePages reads each of
    /// them.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Failing here gives a clear error instead of a null dereference at the await below.
        if (_authenticationStateTask == null)
        {
            throw new Exception("AuthenticationStateTask was null when initializing page");
        }
        InitializeLicenseApiKeyGate();

        var authenticationState = await _authenticationStateTask;
        _name = authenticationState.User.Identity?.Name;

        var tempCalendar = await ConfigSetupRepo.LoadConfigSetup<string>("PrimaryCalendar");
        _primaryCalendar = PrimaryCalendarOptions.Parse(tempCalendar);
        await RefreshFeatureVisibility();
        await RefreshLicenseFeatureFlags();
        RefreshNavigation();
        // While the key dialog is open, the update check is deferred. OnLicenseApiKeySaved runs it
        // once a key is saved.
        if (!_isSuiteCloud && !_showLicenseApiKeyConfigurationDialog) await GetSoftwareUpdateInfo();

        // Removing before adding keeps a repeated initialization from attaching the location
        // handler twice.
        NavManager.LocationChanged -= this.LocationChangedHandler;
        NavManager.LocationChanged += this.LocationChangedHandler;
        ConfigNotificationService.OnConfigDeployed += OnConfigDeployed;
        await base.OnInitializedAsync();
    }

    private void SelectCurrentPage()
    {
        // The URL comparison ignores case. A URL matching no available page, such as a page
        // removed after a license or calendar change, falls back to Home.
        _currentPage = GetAvailablePages().FirstOrDefault(p => string.Equals(p.Url, GetCurrentPage(), StringComparison.InvariantCultureIgnoreCase)) ?? NavItems.Home;
    }

    /// <summary>
    /// Returns the path after the base URI with any query string removed; for example, with a base
    /// of 20 characters, "devices" is what follows character 20. An empty remainder, as at the app
    /// root, becomes "/".
    /// </summary>
    private string GetCurrentPage()
    {
        var currentUrlRaw = NavManager.Uri.Split("?")[0];
        // The start index is capped at the full URI length. When the URI is no longer than the
        // base, the slice starts at the end and yields empty text, which maps to "/".
        var page = currentUrlRaw[Math.Min(NavManager.Uri.Length, NavManager.BaseUri.Length)..];
        return string.IsNullOrWhiteSpace(page)
               ? "/"
               : page;
    }

    /// <summary>
    /// Re-selects the current page on every navigation. InvokeAsync marshals the re-render onto the
    /// renderer's context, since the event can be raised outside it.
    /// </summary>
    private void LocationChangedHandler(System.Object? sender, LocationChangedEventArgs e)
    {
        SelectCurrentPage();
        InvokeAsync(StateHasChanged);
    }

    private void OnNavigationSelected(PageItem item)
    {
        _currentPage = item;
    }

    private void InitializeLicenseApiKeyGate()
    {
        // The prompt is needed only outside cloud mode and when the stored key is null, empty or
        // whitespace.
        _showLicenseApiKeyConfigurationDialog = !_isSuiteCloud && string.IsNullOrWhiteSpace(LicenseApiKeyService.GetCurrentApiKey());
        _licenseApiKeyGateReady = true;
    }

    /// <summary>
    /// Bound to the dialog's VisibleChanged. Setting the flag false lets ConfigurationSetup render
    /// on the next pass.
    /// </summary>
    private Task OnLicenseApiKeyConfigurationDialogVisibilityChanged(bool visible)
    {
        _showLicenseApiKeyConfigurationDialog = visible;
        return InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// A newly saved key can change the license, so the flags are refreshed before
    /// RefreshNavigation rebuilds the page list. The deferred update check then runs.
    /// </summary>
    private async Task OnLicenseApiKeySaved()
    {
        await RefreshLicenseFeatureFlags();
        RefreshNavigation();
        if (!_isSuiteCloud) await GetSoftwareUpdateInfo();
        await InvokeAsync(StateHasChanged);
    }

    private async Task RefreshLicenseFeatureFlags()
    {
        var license = await LicenseReader.GetCurrentLicenseAsync();
        // A non-empty registrar value in the license enables the Registrar page.
        _hasLicenseWithRegistrarSipDomain = !string.IsNullOrEmpty(LicenseReader.GetSuiteRegistrar(license));
        _hasLicenseWithConnectOption = LicenseReader.HasFCOption(license);
    }

    private async Task GetSoftwareUpdateInfo()
    {
        if (_isSuiteCloud) return;
        try
        {
            // Any failure leaves the previous release values in place and is only logged. An empty
            // result clears _latestRelease and hides the notice.
            _versionsFromLicense = await SoftwareUpgradeService.GetNewReleasesAsync();

            _latestRelease = _versionsFromLicense.FirstOrDefault();

            // Opens the upgrade dialog automatically as soon as a release is found.
            if (_latestRelease != null) ShowUpgradeComp();
        }
        catch (Exception e)
        {
            Logger.JalviviaError($"Failed to get software update info {e.Message}");
        }
    }

    /// <summary>
    /// Shared by the update check and the top bar notice button. It does nothing in cloud mode or
    /// when no release is known.
    /// </summary>
    private void ShowUpgradeComp()
    {
        if (_isSuiteCloud) return;
        if (_latestRelease != null)
        {
            _showUpgradeDialog = true;
        }
    }
    
    private async Task RefreshFeatureVisibility()
    {
        _showOnPremFeatures = await FeatureVisibilityService.ShouldShowOnPremFeaturesAsync();
        // When development content is enabled globally, the dev-tools service is not awaited at
        // all.
        _showDevTools = AppConfigHelper.ShowDevelopmentContent() || await FeatureVisibilityService.ShouldShowDevToolsAsync();
    }

    /// <summary>
    /// Filters out in-development pages the user may not see before grouping. SelectCurrentPage
    /// still searches every available page, so a hidden page can remain current.
    /// </summary>
    private void RefreshNavigation()
    {
        var availablePages = GetAvailablePages();
        NavigablePages = availablePages
                        .Where(item => !item.InDevelopment || IsDevelopmentPageAvailable(item))
                        .ToList();
        NavigationGroups = BuildNavigationGroups(NavigablePages);
        SelectCurrentPage();
    }

    private bool ShouldShowHeader()
    {
        var currentPage = NavManager.ToBaseRelativePath(NavManager.Uri);
        return !_headerExcludedPages.Contains(currentPage);
    }

    /// <summary>
    /// The calendar choice decides which integration page appears and whether the join-by-id pages
    /// exist, so navigation is rebuilt before re-rendering.
    /// </summary>
    private Task OnPrimaryCalendarChanged(PrimaryCalendarOption option)
    {
        _primaryCalendar = option;
        RefreshNavigation();
        return InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Builds the list in sidebar order from the fixed pages, then adds pages based on feature
    /// visibility, calendar choice and license flags. Exactly one integration item is included,
    /// chosen by GetIntegrationNavItem.
    /// </summary>
    private List<PageItem> GetAvailablePages()
    {
        var pages = new List<PageItem>
        {
            NavItems.Home,
            NavItems.SystemStatus,
            NavItems.Devices,
            NavItems.ClickToJoin,
            NavItems.TrueViewEngage,
            NavItems.LookAndFeel,
            NavItems.EmailTemplates,
            NavItems.NetworkAndSip,
            NavItems.AdvancedKeys,
            GetIntegrationNavItem(),
            NavItems.WebexIntegration,
            NavItems.MicrosoftTeams,
            NavItems.MeetingInviteDiagnostics,
            NavItems.ConfigBackup,
            NavItems.Logs,
            NavItems.DevTools,
            NavItems.Advanced,
        };

        if (_showOnPremFeatures)
        {
            pages.Add(NavItems.CertificateSettings);
            pages.Add(NavItems.Network);
            pages.Add(NavItems.CiscoMeetingServer);
            pages.Add(NavItems.VmrPools);
            pages.Add(NavItems.CiscoVideoSystems);
            pages.Add(NavItems.ConferenceSettings);
        }

        // Insert positions assume the fixed prefix. JoinById goes to index 3, ahead of
        // ClickToJoin. Index 5 then falls after ClickToJoin, so the order becomes JoinById,
        // ClickToJoin, ScanToJoin, TrueViewEngage.
        if (PrimaryCalendarOptions.SupportsJoinById(_primaryCalendar))
        {
            pages.Insert(3, NavItems.JoinById);
            pages.Insert(5, NavItems.ScanToJoin);
        }

        if (_hasLicenseWithRegistrarSipDomain)
        {
            pages.Add(NavItems.Registrar);
        }

        if (_hasLicenseWithConnectOption)
        {
            pages.Add(NavItems.ConnectApi);
        }

        return pages;
    }

    /// <summary>
    /// Each group lists candidates in the candidate order, not the page order, and keeps only those
    /// present in pages. Only one of the three calendar integration items is ever available, so at
    /// most one of them appears under Integrations.
    /// </summary>
    private List<SidebarNavGroup> BuildNavigationGroups(IEnumerable<PageItem> pages)
    {
        var visiblePages = pages.ToList();
        var features = new List<PageItem>
        {
            NavItems.JoinById,
            NavItems.ClickToJoin,
            NavItems.ScanToJoin,
            NavItems.Registrar,
            NavItems.TrueViewEngage,
            NavItems.VmrPools,
        };
        var integrations = new List<PageItem>
        {
            NavItems.Microsoft365Integration,
            NavItems.GoogleCalendarIntegration,
            NavItems.ExchangeIntegration,
            NavItems.CiscoMeetingServer,
            NavItems.WebexIntegration,
            NavItems.CiscoVideoSystems,
            NavItems.MicrosoftTeams,
            NavItems.ConnectApi,
        };
        var groups = new List<SidebarNavGroup>
        {
            CreateGroup("Features", visiblePages, features.ToArray()),
            CreateGroup("Integrations", visiblePages, integrations.ToArray()),
            CreateGroup("Customization", visiblePages, NavItems.LookAndFeel, NavItems.EmailTemplates, NavItems.NetworkAndSip, NavItems.ConferenceSettings),
        };

        // Groups with no visible pages are dropped, so the sidebar never shows an empty heading.
        return groups.Where(group => group.Items.Count > 0).ToList();
    }

    /// <summary>
    /// Matches candidates to visible pages by URL, ignoring case. The match is a nested scan over
    /// both lists, and duplicates in candidates would be kept.
    /// </summary>
    private static SidebarNavGroup CreateGroup(string title, IEnumerable<PageItem> visiblePages, params PageItem[] candidates)
    {
        var items = candidates
                    .Where(candidate => visiblePages.Any(page => string.Equals(page.Url, candidate.Url, StringComparison.InvariantCultureIgnoreCase)))
                    .ToList();
        return new SidebarNavGroup(title, items);
    }

    private bool IsCurrentDevelopmentPageAvailable()
        => _currentPage is not null && IsDevelopmentPageAvailable(_currentPage);

    /// <summary>
    /// With development content enabled, every in-development page is allowed. Otherwise only the
    /// page whose URL is "devtools" is allowed, and only when _showDevTools is set.
    /// </summary>
    private bool IsDevelopmentPageAvailable(PageItem page)
        => AppConfigHelper.ShowDevelopmentContent() ||
           (string.Equals(page.Url, "devtools", StringComparison.InvariantCultureIgnoreCase) && _showDevTools);

    private PageItem GetIntegrationNavItem()
    {
        // Any calendar value not matched in the first two arms falls through to the default
        // integration item.
        return _primaryCalendar switch
        {
            PrimaryCalendarOption.GoogleCalendar => NavItems.GoogleCalendarIntegration,
            PrimaryCalendarOption.MicrosoftExchangeEws => NavItems.ExchangeIntegration,
            _ => NavItems.Microsoft365Integration,
        };
    }

    private void LogOut()
    {
        // forceLoad true makes a full browser request to "logout" instead of client-side routing,
        // so the server handles it.
        NavManager.NavigateTo("logout", true);
    }


    /// <summary>
    /// Detaches both handlers so the navigation manager and notification service stop calling into
    /// a disposed layout.
    /// </summary>
    public void Dispose()
    {
        NavManager.LocationChanged -= this.LocationChangedHandler;
        ConfigNotificationService.OnConfigDeployed -= OnConfigDeployed;
    }

    /// <summary>
    /// Uses the deployed config directly rather than the async service lookups. License flags and
    /// the calendar are not re-read here. The toast and re-render follow the navigation rebuild.
    /// </summary>
    private void OnConfigDeployed(FullConfig config)
    {
        _showOnPremFeatures = FeatureVisibilityService.ShouldShowOnPremFeatures(config);
        _showDevTools = AppConfigHelper.ShowDevelopmentContent() || FeatureVisibilityService.ShouldShowDevTools(config);
        RefreshNavigation();
        NotificationReference.Show(new NotificationModel { Text = "Config applied to running services", ThemeColor = "success", Icon = global::Telerik.SvgIcons.SvgIcon.Check });
        InvokeAsync(StateHasChanged);
    }
}
