/*
 * Provisions a RabbitMQ broker through its HTTP management API on port 15672. Each public method
 * builds a resource URL under the api/ base, wraps its fields in an anonymous object and passes
 * both to SendRequest, which serializes them to JSON and sends an authenticated PUT. Any
 * non-success status becomes a plain Exception naming the resource and the base URL, while
 * transport errors from HttpClient propagate unchanged.
 */
using Newtonsoft.Json;
using DorviLia.Core.Library;
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace DorviLia.Appliance.Core.Library.RabbitMQ
{
	public class RabbitServerHttpClient
	{
		private readonly string _rabbitMQApiBaseUrl;
		private readonly string _username;
		private readonly string _password;

		public RabbitServerHttpClient(string serverAddress, string username = "guest", string password = "guest")
		{
			_rabbitMQApiBaseUrl = $"http://{serverAddress}:15672/api/";
			_username = username;
			_password = password;
		}

		public async Task CreateUser(string username, string tags = "")
		{
			string relativePath = $"{_rabbitMQApiBaseUrl}users/{username}";
			var content = new { password = "test", hashing_algorithm = "true", tags = tags };

			var response = await SendRequest(relativePath, content);
			if (!response.IsSuccessStatusCode)
			{
				throw new Exception($"Was not able to create user {username} for RabbitMQ server with base url {_rabbitMQApiBaseUrl}");
			}
		}

		public async Task SetPermissionsForUser(string username, string virtualHost, string configurationPermissionRegex = ".*", string writePermissionRegex = ".*", string readPermissionRegex = ".*")
		{
			// The virtual host and user names go into the path exactly as given, with no URL
			// escaping.
			string relativePath = $"{_rabbitMQApiBaseUrl}permissions/{virtualHost}/{username}";
			var content = new { configure = configurationPermissionRegex, write = writePermissionRegex, read = readPermissionRegex };

			var response = await SendRequest(relativePath, content);
			if (!response.IsSuccessStatusCode)
			{
				throw new Exception($"Was not able to set permissions for user {username} on virtual host {virtualHost}, for RabbitMQ server with base url {_rabbitMQApiBaseUrl}");
			}
		}

		public async Task CreateVirtualHost(string virtualHostName, bool tracing = true, string comment = "")
		{
			var relativePath = $"{_rabbitMQApiBaseUrl}vhosts/{virtualHostName}";

			var content = new { tracing = tracing, description = comment };
			var response = await SendRequest(relativePath, content);
			if (!response.IsSuccessStatusCode)
			{
				throw new Exception($"Was not able to create virtual host {virtualHostName} for RabbitMQ server with base url {_rabbitMQApiBaseUrl}");
			}
		}

		private async Task<HttpResponseMessage> SendRequest(string requestUrl, object content)
		{
			// A new HttpClient is created and disposed for each request, so the constructor
			// credentials are attached on every call rather than kept on a shared client.
			using var httpClient = new HttpClient(LoggingHttpRequestHandler.WithDefaultHandler());

			//Create authentication header
			string authenticationString = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{_username}:{_password}"));
			httpClient.DefaultRequestHeaders.Add("Authorization", $"Basic {authenticationString}");

			//Serialize the content to JSON
			var contentJson = JsonConvert.SerializeObject(content);

			//Create web request
			var request = new HttpRequestMessage(HttpMethod.Put, requestUrl);
			request.Content = new StringContent(contentJson, Encoding.UTF8, "application/json");

			//Make the web request
			return await httpClient.SendAsync(request);
		}
	}
}
