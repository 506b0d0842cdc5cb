/*
 * Shows the customer's SIP domain list. On initialization it reads the tenant id from the first
 * PAPI credential. It then renders one UniversalSipListComponent for CustomerSipDomainItemV4
 * inside a div, passing that tenant id, a configuration object and a fixed domain blacklist.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using DorviLia.Appliance.Core.Library.Connect.ConfigApi.CustomerSipDomain.V4;
using DorviLia.Appliance.Core.Library.Connect.ProvisioningApi.CredentialsManager;
using DorviLia.ConfigV2.Components.Layout;
using DorviLia.ConfigV2.Components.NetworkAndSip;
using DorviLia.ConfigV2.Components.NetworkAndSip.Models;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.ConfigV2.Components.Pages;

[Authorize(Policy = "ConfigAccess")]
[Route("networkandsip")]
[Layout(typeof(MainLayout))]
public class NetworkAndSip : ComponentBase
{
  [Inject] private ILogger<NetworkAndSip> Logger { get; set; } = null!;
    [Inject] private ICredentialsManager CredentialsManager { get; set; } = null!;
  
    private readonly SipDomainConfiguration _sipDomainConfiguration = new();
    /// <summary>
    /// Stays null when the credential lookup in OnInitialized fails, and is then passed to the list
    /// component as null.
    /// </summary>
    private string _customerTenantId = null!;

    /// <summary>
    /// Static, so every page instance shares this one list, which the list component receives as
    /// its Blacklist parameter.
    /// </summary>
    private static readonly IReadOnlyCollection<string> _sipDomainBlacklist =
    [
        "webex.com",
        "rooms.webex.com",
        "usgov.webex.com",
        "call.vg",
        "joingw.com"
    ];

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.OpenComponent<UniversalSipListComponent<CustomerSipDomainItemV4>>(1);
        builder.AddComponentParameter(2, "CustomerTenantId", _customerTenantId);
        builder.AddComponentParameter(3, "Configuration", (SipListConfiguration<CustomerSipDomainItemV4>)_sipDomainConfiguration);
        builder.AddComponentParameter(4, "Blacklist", _sipDomainBlacklist);
        builder.CloseComponent();
        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        try
        {
            // First() throws when there are no credentials; the catch below logs that instead of
            // failing the page.
            _customerTenantId = CredentialsManager.GetAllPapiCredentials().First().TenantId;
        }
        catch (Exception ex)
        {
            Logger.JalviviaError("Failed to get papi credentials: {ex}", [ex.Message]);;
        }
    }
}
