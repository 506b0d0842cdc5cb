using DorviLia.Appliance.Core.Library.External.Dto.Models.Callflhandler;

namespace DorviLia.ConnectWebSites.Models
{
    /// <summary>
    /// Calendar meetings within a time range, and user photos by email, from Microsoft Graph.
    /// </summary>
    public interface IGraphCalendarMeetingsFetcher
    {
        Task<List<DorviliaCalendarMeetingInfo>> GetMeetingsAsync(DateTimeOffset fromTime, DateTimeOffset toTime);
        Task<byte[]> GetImageFromGraph(string emailAddress);
    }

	/// <summary>
	/// Values are stored and read back by string key. GetAsync's result type is nullable.
	/// </summary>
	public interface IBelnoRixtectedSessionStorage
	{
		Task<T?> GetAsync<T>(string key);
		Task SetAsync<T>(string key, T value);
	}
}
