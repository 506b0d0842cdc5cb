/*
 * Stores the time of a user's login for one application and returns the login time that was stored
 * before it.
 */
using System.Data;
using Dapper;

namespace DorviLia.Appliance.Core.Library.Security
{
	public class SetLastlogin(IDbConnectionFactory dbConnectionFactory)
	{
		private readonly IDbConnectionFactory _dbConnectionFactory = dbConnectionFactory;

		public DateTime? SetLastUserLogin(string username, string application)
		{
			// The read runs before the upsert, so the result is the previous login, or null on a
			// first login; FirstOrDefault skips rows whose lastlogin is null. The upsert depends
			// on a unique (username, application) key for ON CONFLICT.
			using (IDbConnection db = _dbConnectionFactory.GetDbConnection())
			{
				//GET
				DateTime? lastlogin = db.Query<DateTime?>(@"SELECT lastlogin FROM telvaro.userlogins
                                              WHERE application = @application AND username = @username",
					new
					{
						application = application,
						username = username
					}).FirstOrDefault(x => x.HasValue);
				//SET
				db.Execute(@"INSERT INTO telvaro.userlogins (username, lastlogin, application)
                     VALUES (@username, now() at time zone 'utc', @application)
                        ON CONFLICT (username, application)
                        DO UPDATE SET lastlogin = now() at time zone 'utc'",
					new
					{
						username = username,
						application = application
					});

				return lastlogin;
			}
		}
	}
}
