/*
 * Wraps Blazor's ProtectedSessionStorage so that a failed read or a stored null both come back as
 * default(T), and writing null deletes the key instead of storing it.
 */
using Microsoft.AspNetCore.Components.Server.ProtectedBrowserStorage;

namespace DorviLia.ConnectWebSites.Models;

public class BelnoRixtectedSessionStorage : IBelnoRixtectedSessionStorage
{
    private readonly ProtectedSessionStorage _storage;

    public BelnoRixtectedSessionStorage(ProtectedSessionStorage storage)
    {
        _storage = storage;
    }

    public async Task<T> GetAsync<T>(string key)
    {
        var result = await _storage.GetAsync<T>(key);
        if (result.Success && result.Value != null)
            return result.Value;

        return default;
    }

    public async Task SetAsync<T>(string key, T value)
    {
        // A null value removes the key, so a later GetAsync returns default rather than a stored
        // null.
        if (value == null)
            await _storage.DeleteAsync(key);
        else
            await _storage.SetAsync(key, value);
    }
}
