/*
 * Supplies the SIP domain specifics that the shared list configuration needs: UI labels and
 * element ids, the text shown for each item, input validation, and the API calls that fetch,
 * create and delete domains for a tenant. Each data method takes the API client and tenant id from
 * its caller, so the class keeps no state of its own.
 */
using DorviLia.Appliance.Core.Library.Connect.ConfigApi.CustomerSipDomain.V4;
using DorviLia.Appliance.Core.Library.Connect.ProvisioningApi;
using DorviLia.ConfigV2.Helpers;

namespace DorviLia.ConfigV2.Components.NetworkAndSip.Models;

public class SipDomainConfiguration : SipListConfiguration<CustomerSipDomainItemV4>
{
    public override string Title => "SIP Domains";

    public override string Description =>
        $"SIP domains belonging to your video deployment are used to identify video systems from your company's environment. " +
        $"All video systems using these domains are by default allowed to use the DorviLia CONNECT service. " +
        $"Format should be the full domain like; 'YOUR-SUBDOMAIN.rooms.webex.com', 'YOUR-DOMAIN.com', 'subdomain.YOUR-DOMAIN.com'. \n\n " +
        $"The following domains are not allowed: webex.com, rooms.webex.com, usgov.webex.com, call.vg, joingw.com.";

    public override string PlaceholderText => "Add your SIP domain";
    public override string AddButtonId => "add-sip-domain-item";
    public override string ValidationErrorMessage => "Not a valid domain. Example 'mydomain.com'.";
    public override string ColumnTitle => "SIP Domain";
    public override string InputId => "sip-domain-input";

    /// <summary>
    /// Each row shows the item's FromSipDomain text.
    /// </summary>
    public override string GetDisplayValue(CustomerSipDomainItemV4 item)
    {
        return item.FromSipDomain;
    }

    /// <summary>
    /// Delegates entirely to the helper's SIP domain check, so the rules for which input is
    /// accepted live there.
    /// </summary>
    public override bool ValidateInput(string input, InputValidationHelper validationHelper)
    {
        return validationHelper.IsValidSipDomain(input);
    }

    public override async Task<List<CustomerSipDomainItemV4>> FetchDataAsync(IConnectApiClient apiClient, string tenantId)
    {
        var response = await apiClient.ConfigCustomerSipDomainGet(new CustomerSipDomainGetRequestV4 { TenantId = tenantId });
        // Returns the list as the API reports it, without filtering or sorting.
        return response.SipDomains;
    }

    public override async Task<CustomerSipDomainItemV4> SaveItemAsync(IConnectApiClient apiClient, string tenantId, string inputText)
    {
        // Id is left null to mark the item as new. The caller gets the item returned after the
        // save, not the one built here, so it carries whatever Id the service assigned.
        var saveResponse = await apiClient.ConfigCustomerSipDomainSave(new CustomerSipDomainSaveRequestV4
        {
            ItemToSave = new CustomerSipDomainItemV4
            {
                Id = null,
                TenantId = tenantId,
                FromSipDomain = inputText,
            },
        });

        return saveResponse.ItemAfterSave;
    }

    public override async Task DeleteItemAsync(IConnectApiClient apiClient, string tenantId, CustomerSipDomainItemV4 item)
    {
        // A null item, a null Id, or an Id of zero or less all fail this lifted comparison and
        // throw instead of calling the API. For example, Id 0 throws, while Id 5 sends a delete
        // for 5.
        if (item?.Id > 0)
        {
            var deleteRequest = new CustomerSipDomainDeleteRequestV4
            {
                TenantId = tenantId,
                Id = item.Id.Value
            };

            await apiClient.ConfigCustomerSipDomainDelete(deleteRequest);
        }
        else
        {
            throw new InvalidOperationException("Item ID is empty");
        }
    }
}
