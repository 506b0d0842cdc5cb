using System.Data;
using Npgsql;
using StackExchange.Profiling.Data;

namespace DorviLia.Appliance.Core.Library.ExtensionMethods;

public static class IDbConnectionExtensions
{
	/// <summary>
	/// Returns an NpgsqlConnection that can be used with specific nuget features. 
	/// </summary>
	public static NpgsqlConnection GetNpgsqlConnection(this IDbConnection connection)
	{
		// This accepts a raw Npgsql connection or a MiniProfiler wrapper around one. The cast
		// throws if the wrapper holds another provider, and any other connection type throws
		// ArgumentException.
		return connection switch
		{
			NpgsqlConnection npgsqlConnection => npgsqlConnection,
			ProfiledDbConnection profiledDbConnection => (NpgsqlConnection)profiledDbConnection.WrappedConnection,
			_ => throw new ArgumentException()
		};
	}
}
