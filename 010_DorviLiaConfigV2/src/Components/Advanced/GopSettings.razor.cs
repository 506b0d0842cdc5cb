/*
 * Reads, saves and deletes one tenant setting, chosen by SettingKey, through a Connect API client
 * that is created on first load and then reused. The value is a GOP override held as text, where
 * only an unsigned 32-bit whole number may be saved. _savedGop mirrors what the server last
 * returned, and null means no override is stored. Save and delete share the IsBusy guard and one
 * error field, and each clears the success flags left by the other.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using System.Globalization;
using System.Net;
using DorviLia.Appliance.Core.Library.Connect.ConfigApi.TenantSettings.V4;
using DorviLia.Appliance.Core.Library.Connect.ProvisioningApi;
using DorviLia.ConfigV2.Components.Utils;
using Telerik.Blazor.Components;

namespace DorviLia.ConfigV2.Components.Advanced;

[Authorize(Policy = "ConfigAccess")]
public partial class GopSettings
{
    [Parameter, EditorRequired]
    public string SettingKey { get; set; } = string.Empty;

    [Parameter, EditorRequired]
    public string Label { get; set; } = string.Empty;

    [Parameter, EditorRequired]
    public string InputId { get; set; } = string.Empty;

    /// <summary>
    /// Stays null if the factory call throws, and then save and delete return at once.
    /// </summary>
    private IConnectApiClient? _connectApiClient;
    private bool _loading = true;
    private bool _saving;
    private bool _deleting;
    private bool _deletedSuccessfully;
    private bool _savedSuccessfully;
    private string _gopInput = string.Empty;
    private string? _savedGop;
    private string? _loadError;
    private string? _saveError;
    private string ValidationId => InputId + "-validation";
    private bool IsBusy => _saving || _deleting;
    private string? GopInput
    {
        get => _gopInput;
        set { _gopInput = value!; _saveError = null; _savedSuccessfully = false; _deletedSuccessfully = false; }
    }
    /// <summary>
    /// With NumberStyles.None, signs and spaces fail and values above 4294967295 overflow, so the
    /// accepted range is 0 to 4294967295.
    /// </summary>
    private static bool TryParseGop(string? value, out uint gop) =>
        uint.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out gop);
    /// <summary>
    /// Empty input shows no message, but CanSave still stays false for it.
    /// </summary>
    private string? GopValidationError => !string.IsNullOrEmpty(_gopInput) && !TryParseGop(_gopInput, out _) ? "Enter a value from 0 to 4294967295." : null;
    /// <summary>
    /// Compares the canonical form, so with "7" saved, typing "007" parses to 7, matches, and does
    /// not enable saving.
    /// </summary>
    private bool CanSave => !_loading && !IsBusy && _loadError == null && TryParseGop(_gopInput, out var parsed)
        && parsed.ToString(CultureInfo.InvariantCulture) != _savedGop;

    protected override Task OnInitializedAsync() => LoadGopOverwriteAsync();

    private async Task LoadGopOverwriteAsync()
    {
        _loading = true;
        _loadError = null;
        _savedSuccessfully = false;
        try
        {
            // Keeps the client from an earlier successful load instead of creating a new one.
            _connectApiClient ??= ConnectApiClientFactory.Create();
            var response = await _connectApiClient.ConfigTenantSettingGet(new TenantSettingGetRequestV4
            {
                SettingKey = SettingKey
            });
            // May be null, which shows as an empty input and leaves delete disabled.
            _savedGop = response.SettingValue;
            _gopInput = _savedGop ?? string.Empty;
        }
        catch (Exception ex)
        {
            _loadError = "Failed to load the GOP overwrite. Please try again.";
            Logger.LogError(ex, "Failed to load GOP override {SettingKey}", SettingKey);
        }
        finally
        {
            _loading = false;
        }
    }

    private async Task SaveGopOverwriteAsync()
    {
        // Parses again to get the number that CanSave computed but did not keep.
        if (!CanSave || _connectApiClient == null || !TryParseGop(_gopInput, out var gop))
        {
            return;
        }

        _saving = true;
        _deletedSuccessfully = false;
        _saveError = null;
        _savedSuccessfully = false;
        try
        {
            var response = await _connectApiClient.ConfigTenantSettingSave(new TenantSettingSaveRequestV4
            {
                SettingKey = SettingKey,
                SettingValue = gop.ToString(CultureInfo.InvariantCulture)
            });
            // A status other than OK is treated as failure without logging, and the typed input
            // stays.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                _saveError = "Failed to save the GOP overwrite. Please try again.";
                return;
            }
            // Uses the value the server echoes back, not the typed text.
            _savedGop = response.SettingValue;
            _gopInput = _savedGop ?? string.Empty;
            _savedSuccessfully = true;
        }
        catch (Exception ex)
        {
            _saveError = "Failed to save the GOP overwrite. Please try again.";
            Logger.LogError(ex, "Failed to save GOP override {SettingKey}", SettingKey);
        }
        finally
        {
            _saving = false;
        }
    }

    private async Task DeleteGopOverwriteAsync()
    {
        // Returns without doing anything when no override is stored.
        if (_loading || IsBusy || _loadError != null || _savedGop == null || _connectApiClient == null)
        {
            return;
        }
        _deleting = true;
        _saveError = null;
        _savedSuccessfully = false;
        _deletedSuccessfully = false;
        try
        {
            await _connectApiClient.ConfigTenantSettingDelete(new TenantSettingDeleteRequestV4
            {
                SettingKey = SettingKey
            });
            _savedGop = null;
            _gopInput = string.Empty;
            _deletedSuccessfully = true;
        }
        catch (Exception ex)
        {
            _saveError = "Failed to delete the GOP override. Please try again.";
            Logger.LogError(ex, "Failed to delete GOP override {SettingKey}", SettingKey);
        }
        finally
        {
            _deleting = false;
        }
    }
}
