/*
 * Defines the contract that a generic SIP list editor relies on for its labels, input check and
 * server round trips, plus a whitelist implementation backed by the calling SIP whitelist V4
 * requests. The editor reads the display strings, calls ValidateInput before SaveItemAsync, and
 * mirrors each successful save or delete in its own list. Every async method builds one request
 * carrying the tenant id and returns the server's result. Deleting needs an item whose Id is
 * positive.
 */
using DorviLia.Appliance.Core.Library.Connect.ConfigApi.CallingSipWhitelist.V4;
using DorviLia.Appliance.Core.Library.Connect.ProvisioningApi;
using DorviLia.ConfigV2.Helpers;

namespace DorviLia.ConfigV2.Components.NetworkAndSip.Models;

/// <summary>
/// T is the item type the server returns; an implementation supplies the UI strings and API calls
/// so one component can host different lists.
/// </summary>
public abstract class SipListConfiguration<T>
{
    public abstract string Title { get; }
    public abstract string Description { get; }
    public abstract string PlaceholderText { get; }
    public abstract string AddButtonId { get; }
    public abstract string ValidationErrorMessage { get; }
    public abstract string ColumnTitle { get; }
    /// <summary>
    /// The component uses this to name an item in its log message when a delete fails.
    /// </summary>
    public abstract string GetDisplayValue(T item);
    public abstract string InputId { get; }

    /// <summary>
    /// The component checks only this and its blacklist before saving, so anything that must not
    /// reach the server has to fail here.
    /// </summary>
    public abstract bool ValidateInput(string input, InputValidationHelper validationHelper);
    /// <summary>
    /// The component adds to and removes from the returned list in place, so it must be mutable.
    /// </summary>
    public abstract Task<List<T>> FetchDataAsync(IConnectApiClient apiClient, string tenantId);
    /// <summary>
    /// The returned item is appended to the component's list, so it needs the server-assigned Id
    /// that a later delete requires.
    /// </summary>
    public abstract Task<T> SaveItemAsync(IConnectApiClient apiClient, string tenantId, string inputText);
    public abstract Task DeleteItemAsync(IConnectApiClient apiClient, string tenantId, T item);
}

public class WhitelistConfiguration : SipListConfiguration<CallingSipWhitelistItemV4>
{
    public override string Title => "Whitelisted URIs";
    public override string Description => "Video system SIP URIs that are not part of your video SIP Domain but still allowed to dial in to CONNECT meetings using your DorviLia CONNECT tenant. Format should be 'identity@company.com'.";
    public override string PlaceholderText => "Add URI to the whitelist";
    public override string AddButtonId => "add-whitelist-item";
    public override string ValidationErrorMessage => "Not a valid URI. Example 'my.room@mydomain.com'.";
    public override string ColumnTitle => "SIP URI";
    public override string InputId => "whitelist-input";

    public override string GetDisplayValue(CallingSipWhitelistItemV4 item) => item.CallingSipPattern;

    public override bool ValidateInput(string input, InputValidationHelper validationHelper) =>
        validationHelper.IsValidUriForWhitelist(input);

    /// <summary>
    /// Returns the response's list object unchanged rather than a copy, so later edits by the
    /// component act on that object.
    /// </summary>
    public override async Task<List<CallingSipWhitelistItemV4>> FetchDataAsync(IConnectApiClient apiClient, string tenantId)
    {
        var response = await apiClient.ConfigCallingSipWhitelistGet(new CallingSipWhitelistGetRequestV4 { TenantId = tenantId });
        return response.WhitelistedSips;
    }

    public override async Task<CallingSipWhitelistItemV4> SaveItemAsync(IConnectApiClient apiClient, string tenantId, string inputText)
    {
        // Id is left unset so the server creates a new entry, and the typed text is sent
        // untrimmed.
        var request = new CallingSipWhitelistSaveRequestV4
        {
            ItemToSave = new CallingSipWhitelistItemV4
            {
                TenantId = tenantId,
                CallingSipPattern = inputText
            }
        };
        var response = await apiClient.ConfigCallingSipWhitelistSave(request);
        // The server's copy is returned instead of the request item because only it can carry the
        // assigned Id.
        return response.ItemAfterSave;
    }

    public override async Task DeleteItemAsync(IConnectApiClient apiClient, string tenantId, CallingSipWhitelistItemV4 item)
    {
        // This lifted comparison is false for a null item, a null Id, or an Id of zero or below;
        // for example, Id null goes to the throw.
        if (item?.Id > 0)
        {
            var request = new CallingSipWhitelistDeleteRequestV4 { TenantId = tenantId, Id = item.Id.Value };
            await apiClient.ConfigCallingSipWhitelistDelete(request);
        }
        else
        {
            // The component catches this, shows a generic error and keeps the item in its list.
            throw new InvalidOperationException("Item ID is empty");
        }
    }
}
