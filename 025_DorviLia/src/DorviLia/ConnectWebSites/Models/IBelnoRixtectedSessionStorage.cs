/*
 * Reads and writes typed values under string keys, both asynchronously.
 */
namespace DorviLia.ConnectWebSites.Models
{
	public interface IBelnoRixtectedSessionStorage
	{
		Task<T?> GetAsync<T>(string key);
		Task SetAsync<T>(string key, T value);
	}
}
