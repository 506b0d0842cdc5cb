/*
 * Keeps values in memory in a concurrent dictionary; storing null deletes the key, so a later read
 * returns the default of T.
 */
using System.Collections.Concurrent;
using DorviLia.ConnectWebSites.Models;

namespace DorviLia.ConnectWebSites.Mocks;

//Just to be able to debug meetings implementation
public class SynergySecureStorageMock : IBelnoRixtectedSessionStorage
{
    private readonly ConcurrentDictionary<string, object?> _storage = new();

    public async Task<T?> GetAsync<T>(string key)
    {
        if (_storage.TryGetValue(key, out var value))
        {
            // The stored object is cast straight to T, so reading a key as a different type than
            // it was saved with throws an InvalidCastException.
            return (T?)value;
        }

        await Task.CompletedTask;

        return default;
    }

    public async Task SetAsync<T>(string key, T value)
    {

        if (value == null)
        {
            _storage.TryRemove(key, out _);
        }
        else
        {
            _storage.AddOrUpdate(key, value, (k, v) => value);
        }

        await Task.CompletedTask;
    }
}
