// Replacement of Google.Apis.Gmail.v1, which NuGet does not serve here: only what DorviLia calls. Sent messages are
// kept in the local store that stands in for Google's servers (LocalStore.cs).
using Google.Apis.LocalStore;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;
using Google.Apis.Gmail.v1.Data;
using Newtonsoft.Json;

namespace Google.Apis.Gmail.v1
{
    public class GmailService : StoreClientService
    {
        public GmailService(Initializer initializer) : base(initializer, "gmail", "")
        {
            Users = new UsersResource(this);
        }

        public virtual UsersResource Users { get; }

        public class Scope
        {
            public const string GmailSend = "https://www.googleapis.com/auth/gmail.send";
        }
    }

    public class UsersResource
    {
        public UsersResource(IClientService service)
        {
            Messages = new MessagesResource(service);
        }

        public virtual MessagesResource Messages { get; }

        public class MessagesResource
        {
            private readonly IClientService _service;

            public MessagesResource(IClientService service)
            {
                _service = service;
            }

            public virtual SendRequest Send(Message body, string userId) => new SendRequest(_service, body, userId);

            public class SendRequest : StoreRequest<Message>
            {
                public SendRequest(IClientService service, Message body, string userId) : base(service, "send", "POST", "gmail/v1/users/{userId}/messages/send", body)
                {
                    UserId = userId;
                }

                [RequestParameter("userId", RequestParameterType.Path)] public virtual string UserId { get; private set; }
            }
        }
    }
}

namespace Google.Apis.Gmail.v1.Data
{
    /// <summary>
    /// Only id, raw and etag exist here; the library's Message also has ThreadId, LabelIds, Snippet
    /// and Payload, which this stub neither sends nor reads.
    /// </summary>
    public class Message : IDirectResponseSchema
    {
        [JsonProperty("id")] public virtual string Id { get; set; }
        [JsonProperty("raw")] public virtual string Raw { get; set; }
        [JsonProperty("etag")] public virtual string ETag { get; set; }
    }
}
