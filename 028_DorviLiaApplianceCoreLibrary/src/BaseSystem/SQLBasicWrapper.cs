using Npgsql;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.Database.Bootstrap;
using DorviLia.Core.Library;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.Appliance.Core.Library.BaseSystem
{
	/// <summary>
	/// A class the allows initial communication with SQL to get further data.
	/// </summary>
	public class SqlBasicWrapper : IDisposable
		{
		private readonly Microsoft.Extensions.Logging.ILogger<SqlBasicWrapper> _logger;
		private readonly String? ApplicationName;

		protected BootstrapPersistentData DBConnectionInfo;

		#region Public Methods

		public bool SupressErrorLog = false;
		

		// ////////////////////////////////////////////////////////
		/// <summary>
		/// Constructor with connectioninfo
		/// </summary>
		/// <param name="connectioninfo">The ConnectionInfo containing everything needed to make the database connection.</param>
		
		// ////////////////////////////////////////////////////////
		public SqlBasicWrapper(BootstrapPersistentData connectioninfo, Microsoft.Extensions.Logging.ILogger<SqlBasicWrapper> logger, string applicationname = "SqlBasicWrapper")
			{
			ApplicationName = applicationname;
			DBConnectionInfo = connectioninfo;
			_logger = logger;
			}

		#endregion

		#region Public Static Methods

		// ////////////////////////////////////////////////////////
		/// <summary>
		/// Determines if a sql server is alive and responding to connections or not
		/// </summary>
		/// <param name="dbconnectioninfo"></param>
		/// <param name="throwWhenFailing"></param>
		/// <returns></returns>
		
		// ////////////////////////////////////////////////////////
		public static bool IsServerAlive(BootstrapPersistentData dbconnectioninfo, Microsoft.Extensions.Logging.ILogger<SqlBasicWrapper> logger, bool throwWhenFailing = false)
			{
			NpgsqlConnection? connection = null;
			try
				{
				var dbconnectioninfo2postgres = new BootstrapPersistentData(dbconnectioninfo, "postgres");
				var conn = new SqlBasicWrapper(dbconnectioninfo2postgres, logger, "isalivecheck");
				connection = conn.GetConnection();
				return true;
				}
			catch (Exception e)
				{
				if (throwWhenFailing)
					throw;
				logger.JalviviaWarning($"Connection problems: {e.Message}");
				return false;
				}
			finally
				{
				if (connection is not null)
					{
					connection.Close();
					NpgsqlConnection.ClearPool(connection);
					}
				}

			}
		#endregion


		#region Private Methods
		// ////////////////////////////////////////////////////////
		/// <summary>
		/// Attempts connection to the SQL Server
		/// </summary>
		/// <returns></returns>
		// ////////////////////////////////////////////////////////
		private NpgsqlConnection GetConnection()
			{
				var retryhelper = new RetryAdapter(60, new[] { 1500 });// Retry after 1500 ms
			do {
				NpgsqlConnection? connections = null;
				try
					{
						var connectionstring = SQLConnectionString.CreateNew(DBConnectionInfo, this.ApplicationName, DatabasetypeEnum.MainApplicationDB);


					connections = new NpgsqlConnection(connectionstring);
					connections.Open();

					return connections;
					}
				catch (PostgresException ex)
					{
					//This ++could be++ the exception we get when we should connect, but its not done yet.
					if (ex.SqlState == PostgresErrorCodes.InvalidAuthorizationSpecification)
						{
						if (!SupressErrorLog)
							_logger.JalviviaWarning($"User authentication failed, system setup not ready.");
						}
					else
					{
						if (!SupressErrorLog)
							_logger.JalviviaWarning($"Problem with connection: {ex.Message}");
					}
					if (connections is not null)
						{
						connections.Close();
						NpgsqlConnection.ClearPool(connections);
						connections = null;
						}

					}
				catch (Exception e)
					{
					if (!this.SupressErrorLog)
						_logger.JalviviaWarning($"Problem with connection: {e.Message}");
					}
				if (connections is not null)
					{
					connections.Close();
					NpgsqlConnection.ClearPool(connections);
					connections = null;
					}


				}while (retryhelper.NextAttempt());//Perform connection retry.
			
			throw new Exception("Could not connect to database in time");
			}


			#region Dispose Methods

		public void Dispose()
			{
			}
		
		#endregion

		#endregion
		}
	}
