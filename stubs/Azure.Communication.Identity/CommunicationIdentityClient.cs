// Replacement of Azure.Communication.Identity, which NuGet does not serve here: only what DorviLia calls.
// GetTokenForTeamsUser exchanges a Teams user's Entra ID token for a Communication Services token at the resource
// that the connection string ("endpoint=https://...;accesskey=...") names, signing the request with the access key
// (HMAC-SHA256) as the service requires.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Azure.Core;
using Azure.Core.Pipeline;

namespace Azure.Communication.Identity
{
    public class CommunicationIdentityClient
    {
        private const string ApiVersion = "2023-10-01";
        private readonly Uri _endpoint;
        private readonly HttpPipeline _pipeline;

        public CommunicationIdentityClient(string connectionString)
        {
            var parts = connectionString.Split(';', StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Split('=', 2))
                .ToDictionary(p => p[0].Trim(), p => p.Length > 1 ? p[1].Trim() : string.Empty, StringComparer.OrdinalIgnoreCase);
            if (!parts.TryGetValue("endpoint", out var endpoint) || !parts.TryGetValue("accesskey", out var accessKey))
            {
                throw new ArgumentException("The connection string needs endpoint and accesskey.", nameof(connectionString));
            }
            _endpoint = new Uri(endpoint);
            _pipeline = HttpPipelineBuilder.Build(new CommunicationIdentityClientOptions(), new HmacAuthenticationPolicy(Convert.FromBase64String(accessKey)));
        }

        public virtual Response<AccessToken> GetTokenForTeamsUser(GetTokenForTeamsUserOptions options, CancellationToken cancellationToken = default)
        {
            var message = _pipeline.CreateMessage();
            message.Request.Method = RequestMethod.Post;
            message.Request.Uri.Reset(new Uri(_endpoint, "/teamsUser/:exchangeAccessToken?api-version=" + ApiVersion));
            message.Request.Headers.Add("Content-Type", "application/json");
            message.Request.Headers.Add("Accept", "application/json");
            message.Request.Content = RequestContent.Create(JsonSerializer.SerializeToUtf8Bytes(new
            {
                token = options.TeamsUserAadToken,
                appId = options.ClientId,
                userId = options.UserObjectId,
            }));
            _pipeline.Send(message, cancellationToken);
            if (message.Response.Status != 200)
            {
                throw new RequestFailedException(message.Response);
            }
            using var document = JsonDocument.Parse(message.Response.Content.ToMemory());
            var token = document.RootElement.GetProperty("token").GetString();
            var expiresOn = document.RootElement.GetProperty("expiresOn").GetDateTimeOffset();
            return Response.FromValue(new AccessToken(token, expiresOn), message.Response);
        }

        private class CommunicationIdentityClientOptions : ClientOptions
        {
        }

        /// <summary>Signs each request: x-ms-date, x-ms-content-sha256 and an HMAC-SHA256 Authorization header.</summary>
        private class HmacAuthenticationPolicy : HttpPipelineSynchronousPolicy
        {
            private readonly byte[] _key;

            public HmacAuthenticationPolicy(byte[] key)
            {
                _key = key;
            }

            public override void OnSendingRequest(HttpMessage message)
            {
                using var content = new MemoryStream();
                message.Request.Content?.WriteTo(content, message.CancellationToken);
                var contentHash = Convert.ToBase64String(SHA256.HashData(content.ToArray()));
                var date = DateTimeOffset.UtcNow.ToString("r");
                var uri = message.Request.Uri.ToUri();
                var host = uri.IsDefaultPort ? uri.Host : uri.Host + ":" + uri.Port;
                var stringToSign = $"{message.Request.Method.Method}\n{uri.PathAndQuery}\n{date};{host};{contentHash}";
                using var hmac = new HMACSHA256(_key);
                var signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(stringToSign)));
                message.Request.Headers.SetValue("x-ms-date", date);
                message.Request.Headers.SetValue("x-ms-content-sha256", contentHash);
                message.Request.Headers.SetValue("Authorization", $"HMAC-SHA256 SignedHeaders=x-ms-date;host;x-ms-content-sha256&Signature={signature}");
            }
        }
    }

    public class GetTokenForTeamsUserOptions
    {
        public GetTokenForTeamsUserOptions(string teamsUserAadToken, string appId, string userObjectId)
        {
            TeamsUserAadToken = teamsUserAadToken;
            ClientId = appId;
            UserObjectId = userObjectId;
        }

        public string TeamsUserAadToken { get; }
        public string ClientId { get; }
        public string UserObjectId { get; }
    }
}
