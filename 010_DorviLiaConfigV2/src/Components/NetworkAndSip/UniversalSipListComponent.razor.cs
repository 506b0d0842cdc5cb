/*
 * Renders an editable, tenant-scoped SIP list whose labels, validation and server calls all come
 * from the Configuration parameter. OnInitialized creates the API client, and the first render
 * triggers the initial fetch. AddItem and RemoveItem call the server first and only on success
 * update the local _items list and rebind the grid. Failures are logged and reported through the
 * message box, while the fetch flags tell the markup whether to show the loader, the list or a
 * failure state.
 */
using System;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.Connect.ProvisioningApi;
using DorviLia.BlazorComponentLibrary.Components;
using DorviLia.ConfigV2.Components.NetworkAndSip.Models;
using DorviLia.ConfigV2.Helpers;
using DorviLia.Core.Library.Log.ModernLog;
using Telerik.Blazor.Components;

namespace DorviLia.ConfigV2.Components.NetworkAndSip;

[Authorize(Policy = "ConfigAccess")]
public partial class UniversalSipListComponent<T> : ComponentBase
{
    [Inject] private ILogger<UniversalSipListComponent<T>> _logger { get; set; }
    [Inject] private IConnectApiClientFactory ConnectApiClientFactory { get; set; }
    [Inject] private InputValidationHelper InputValidationHelper { get; set; }

    /// <summary>
    /// Set in OnInitialized; reached through ConnectApiClient, which throws if it is used before
    /// then.
    /// </summary>
    private IConnectApiClient? _connectApiClient;

    [Parameter]
    public required string CustomerTenantId { get; set; }

    [Parameter]
    public required SipListConfiguration<T> Configuration { get; set; }

    /// <summary>
    /// Optional set of disallowed entries, compared with the trimmed input while ignoring case.
    /// </summary>
    [Parameter]
    public IReadOnlyCollection<string>? Blacklist { get; set; }

    private IConnectApiClient ConnectApiClient => _connectApiClient ?? throw new InvalidOperationException("ConnectApiClient not initialized");

    private string _inputText = string.Empty;
    private List<T> _items = [];
    private bool _hasFetched;
    private bool _hasFetchFailed;
    /// <summary>
    /// Starts as true so the loader shows until the first fetch ends, whether it succeeds or fails.
    /// </summary>
    private bool _loaderVisible = true;
    private TelerikGrid<T>? _gridRef;

    /// <summary>
    /// Assigned from markup after rendering; the null-conditional calls skip the message until it
    /// exists.
    /// </summary>
    private VeldelorMessageBox? _messageBox;

    protected override void OnInitialized()
    {
        _connectApiClient = ConnectApiClientFactory.Create();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        await base.OnAfterRenderAsync(firstRender);

        if (firstRender)
        {
            // Fetching after the first render means the element references are already set;
            // StateHasChanged is needed because this handler does not re-render by itself.
            await FetchData();
            StateHasChanged();
        }
    }

    private async Task FetchData()
    {
        // All three flags are reset so a repeated fetch shows the loader again and clears an
        // earlier failure.
        _hasFetched = false;
        _hasFetchFailed = false;
        _loaderVisible = true;
        try
        {
            // If this throws, _items keeps its previous contents.
            _items = await Configuration.FetchDataAsync(ConnectApiClient, CustomerTenantId);
            _hasFetched = true;
        }
        catch (Exception ex)
        {
            _hasFetchFailed = true;
            _logger.JalviviaWarning(ex, $"Failed with '{ex.Message}' when trying to fetch {typeof(T).Name} for tenant '{CustomerTenantId}'.");
            _messageBox?.ShowError("Unable to fetch data");
        }
        finally
        {
            _loaderVisible = false;
        }
    }

    private async Task AddItem()
    {
        if (!Configuration.ValidateInput(_inputText, InputValidationHelper))
        {
            _messageBox?.ShowError(Configuration.ValidationErrorMessage);
            return;
        }

        // For example, " Example.com " trims to "Example.com" and matches the entry "example.com",
        // though validation above saw the untrimmed text.
        if (Blacklist != null && Blacklist.Contains(_inputText.Trim(), StringComparer.OrdinalIgnoreCase))
        {
            _messageBox?.ShowError($"'{_inputText}' is not an allowed domain.");
            return;
        }

        try
        {
            var savedItem = await Configuration.SaveItemAsync(ConnectApiClient, CustomerTenantId, _inputText);
            _items.Add(savedItem);
            _gridRef?.Rebind();
            StateHasChanged();
            // The input is cleared only after a save succeeds, so failing text stays in the box,
            // and the exception message is shown to the user.
            _inputText = string.Empty;
        }
        catch (Exception ex)
        {
            _messageBox?.ShowError(ex.Message);
            _logger.JalviviaError(ex, $"Failed with '{ex.Message}' when trying to add {typeof(T).Name} '{_inputText}' for tenant '{CustomerTenantId}'.");
        }
    }

    private async Task RemoveItem(T item)
    {
        try
        {
            await Configuration.DeleteItemAsync(ConnectApiClient, CustomerTenantId, item);
            // Removal uses T's Equals, so with reference equality only the same instance held in
            // _items is removed.
            _items.Remove(item);
            _gridRef?.Rebind();
            StateHasChanged();
        }
        catch (Exception ex)
        {
            // Unlike add, a failed delete shows only a generic message, and the exception details
            // go to the log.
            ShowGenericSomethingWentWrongMessage();
            _logger.JalviviaError(ex, $"Failed with '{ex.Message}' when trying to delete {typeof(T).Name} '{Configuration.GetDisplayValue(item)}'.");
        }
    }

    private void ShowGenericSomethingWentWrongMessage()
    {
        _messageBox?.ShowError("Something went wrong, contact DorviLia if problem persists.");
    }
}
