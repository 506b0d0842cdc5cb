/*
 * Middleware that lets a request through only when its Authorization header exactly equals a token
 * read from the database. TokenAuthentication compares the header against
 * TokenAuthenticationHelper.BookingAuthToken, which loads the token on first use and caches it on
 * the helper instance. Any failure gets a 401 and stops the pipeline.
 */
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.Extensions.Logging;
using DorviLia.Core.Library.Log.ModernLog;
using System;
using System.Reflection.Metadata.Ecma335;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace DorviLia.EndpointLogistics.MiddleWare
{
	public class TokenAuthentication
	{
		private readonly RequestDelegate _next;
		private readonly ILogger<TokenAuthentication> _logger;
		private TokenAuthenticationHelper _authHelper;

		public TokenAuthentication(ILogger<TokenAuthentication> logger, RequestDelegate next, TokenAuthenticationHelper authHelper)
		{
			_logger = logger;
			_next = next;
			_authHelper = authHelper;
		}

		public async Task Invoke(HttpContext context)
		{
			// Casting the header gives null when it is absent and joins several values with
			// commas.
			var requestToken = (string?)context.Request.Headers["Authorization"];
			// Compatibility normalisation maps look-alike forms, such as full-width characters, to
			// their plain equivalents before the comparison.
			requestToken = requestToken?.Normalize(NormalizationForm.FormKC); // This is to fix non-printable stuff
			if(!AuthTokenValid(requestToken))
			{
				context.Response.StatusCode = StatusCodes.Status401Unauthorized;
				await context.Response.WriteAsync("Access denied!");
				return;
			}

			await _next(context);
		}

		private bool AuthTokenValid(string? givenToken)
		{
			// With no stored token every request is rejected, including one that sends an empty
			// header.
			if (string.IsNullOrEmpty(_authHelper.BookingAuthToken))
			{
				return false;
			}

			// This is an exact, case-sensitive comparison of the whole header value, so any scheme
			// prefix must be part of the stored token.
			if(givenToken == _authHelper.BookingAuthToken)
			{
				return true;
			}

			if (string.IsNullOrEmpty(givenToken))
			{
				_logger.JalviviaError("Authentication token was either not sent or was empty. Authentication will fail.");
			} 
			else
			{
				_logger.JalviviaError("Authentication was sent, but was not correct. Authentication will fail.");
			}

			return false;
		}
	}

	public class TokenAuthenticationHelper
	{
		private readonly ILogger<TokenAuthenticationHelper> _logger;
		private Appliance.Core.Library.IDbConnectionFactory _dbConnectionFactory;
		private string _bookingAuthToken = string.Empty;
		public TokenAuthenticationHelper(ILogger<TokenAuthenticationHelper> logger, Appliance.Core.Library.IDbConnectionFactory dbconfact)
		{
			_logger = logger;
			_dbConnectionFactory = dbconfact;
		}
		public string BookingAuthToken  
		{
			get
			{
				// A null or empty token is not cached, so each access queries the database again
				// until a non-empty value comes back.
				if (string.IsNullOrEmpty(_bookingAuthToken))
				{
					var token = GetAuthToken();
					if (token != null)
					{
						_bookingAuthToken = token;
					}
					else
					{
						_logger.JalviviaError("Could not find an authentication token in db. Authentication will fail.");
					}
				}

				return _bookingAuthToken;
			}
		}

		public TokenAuthenticationHelper(Appliance.Core.Library.IDbConnectionFactory dbConnectionFactory)
		{
			_dbConnectionFactory = dbConnectionFactory;
		}

		private string? GetAuthToken()
		{
			using (var connection = _dbConnectionFactory.GetDbConnection())
			{
				var sql = "SELECT token FROM telvaro.bookingmacro";

				// Returns the token column of the first row, or null when the table has no rows.
				return connection.QueryFirstOrDefault<string>(sql);
			}
		}
	}
}
