// Replacement of Microsoft.Graph.Beta, which NuGet does not serve here: only what DorviLia calls (users, and a user's
// findRoomLists and findRooms(RoomList=...)), sent as real Graph beta requests through the served Kiota request adapter.
using Microsoft.Graph;
using Microsoft.Graph.Beta.Models;
using Microsoft.Graph.Beta.Users;
using Microsoft.Kiota.Abstractions;
using Microsoft.Kiota.Abstractions.Authentication;
using Microsoft.Kiota.Abstractions.Serialization;
using Microsoft.Kiota.Serialization.Json;

namespace Microsoft.Graph.Beta
{
    public class GraphServiceClient
    {
        public GraphServiceClient(HttpClient httpClient, IAuthenticationProvider authenticationProvider, string baseUrl = null)
        {
            RequestAdapter = new BaseGraphRequestAdapter(authenticationProvider, new GraphClientOptions(), httpClient: httpClient) { BaseUrl = baseUrl ?? "https://graph.microsoft.com/beta" };
            // Only the JSON parse node and serialization writer factories are registered, unlike
            // the SDK's client, which also registers text and form ones, so an answer in another
            // content type cannot be read here.
            ApiClientBuilder.RegisterDefaultDeserializer<JsonParseNodeFactory>();
            ApiClientBuilder.RegisterDefaultSerializer<JsonSerializationWriterFactory>();
            Users = new UsersRequestBuilder(RequestAdapter);
        }

        public IRequestAdapter RequestAdapter { get; }

        public UsersRequestBuilder Users { get; }
    }
}

namespace Microsoft.Graph.Beta.Users
{
    public class UsersRequestBuilder
    {
        private readonly IRequestAdapter _requestAdapter;

        public UsersRequestBuilder(IRequestAdapter requestAdapter)
        {
            _requestAdapter = requestAdapter;
        }

        public Item.UserItemRequestBuilder this[string userId] => new Item.UserItemRequestBuilder(_requestAdapter, userId);

        /// <summary>
        /// Only $top can be set, unlike the SDK's builder, which also takes $select, $filter and
        /// the other query options. No error mapping is passed to SendAsync, so a failed request
        /// throws Kiota's plain ApiException rather than the ODataError the SDK maps error answers
        /// to.
        /// </summary>
        public async Task<UserCollectionResponse> GetAsync(Action<RequestConfiguration<UsersRequestBuilderGetQueryParameters>> requestConfiguration = null, CancellationToken cancellationToken = default)
        {
            var configuration = new RequestConfiguration<UsersRequestBuilderGetQueryParameters>();
            requestConfiguration?.Invoke(configuration);
            var requestInfo = new RequestInformation(Method.GET, "{+baseurl}/users{?%24top}", new Dictionary<string, object>());
            requestInfo.AddQueryParameters(configuration.QueryParameters);
            requestInfo.Headers.Add("Accept", "application/json");
            return await _requestAdapter.SendAsync(requestInfo, UserCollectionResponse.CreateFromDiscriminatorValue, null, cancellationToken);
        }

        public class UsersRequestBuilderGetQueryParameters
        {
            [QueryParameter("%24top")] public int? Top { get; set; }
        }
    }
}

namespace Microsoft.Graph.Beta.Users.Item
{
    public class UserItemRequestBuilder
    {
        private readonly IRequestAdapter _requestAdapter;
        private readonly string _userId;

        public UserItemRequestBuilder(IRequestAdapter requestAdapter, string userId)
        {
            _requestAdapter = requestAdapter;
            _userId = userId;
        }

        public FindRoomListsRequestBuilder FindRoomLists => new FindRoomListsRequestBuilder(_requestAdapter, _userId);

        public FindRoomsWithRoomListRequestBuilder FindRoomsWithRoomList(string roomList) => new FindRoomsWithRoomListRequestBuilder(_requestAdapter, _userId, roomList);

        public class FindRoomListsRequestBuilder
        {
            private readonly IRequestAdapter _requestAdapter;
            private readonly string _userId;

            public FindRoomListsRequestBuilder(IRequestAdapter requestAdapter, string userId)
            {
                _requestAdapter = requestAdapter;
                _userId = userId;
            }

            public async Task<FindRoomListsGetResponse> GetAsFindRoomListsGetResponseAsync(CancellationToken cancellationToken = default)
            {
                var requestInfo = new RequestInformation(Method.GET, "{+baseurl}/users/{user%2Did}/findRoomLists()", new Dictionary<string, object> { { "user%2Did", _userId } });
                requestInfo.Headers.Add("Accept", "application/json");
                return await _requestAdapter.SendAsync(requestInfo, node => new FindRoomListsGetResponse(), null, cancellationToken);
            }
        }

        public class FindRoomsWithRoomListRequestBuilder
        {
            private readonly IRequestAdapter _requestAdapter;
            private readonly string _userId;
            private readonly string _roomList;

            public FindRoomsWithRoomListRequestBuilder(IRequestAdapter requestAdapter, string userId, string roomList)
            {
                _requestAdapter = requestAdapter;
                _userId = userId;
                _roomList = roomList;
            }

            public async Task<FindRoomsWithRoomListGetResponse> GetAsFindRoomsWithRoomListGetResponseAsync(CancellationToken cancellationToken = default)
            {
                var requestInfo = new RequestInformation(Method.GET, "{+baseurl}/users/{user%2Did}/findRooms(RoomList='{RoomList}')", new Dictionary<string, object> { { "user%2Did", _userId }, { "RoomList", _roomList } });
                requestInfo.Headers.Add("Accept", "application/json");
                return await _requestAdapter.SendAsync(requestInfo, node => new FindRoomsWithRoomListGetResponse(), null, cancellationToken);
            }
        }
    }

    public class FindRoomListsGetResponse : EmailAddressCollection
    {
    }

    public class FindRoomsWithRoomListGetResponse : EmailAddressCollection
    {
    }

    /// <summary>The {"value":[{"name","address"}]} answer of findRoomLists and findRooms.</summary>
    public abstract class EmailAddressCollection : IParsable
    {
        public List<EmailAddress> Value { get; set; }

        public IDictionary<string, Action<IParseNode>> GetFieldDeserializers() => new Dictionary<string, Action<IParseNode>>
        {
            { "value", n => Value = n.GetCollectionOfObjectValues(EmailAddress.CreateFromDiscriminatorValue)?.ToList() },
        };

        public void Serialize(ISerializationWriter writer)
        {
            writer.WriteCollectionOfObjectValues("value", Value);
        }
    }
}

namespace Microsoft.Graph.Beta.Models
{
    public class EmailAddress : IParsable
    {
        public string Name { get; set; }
        public string Address { get; set; }

        public static EmailAddress CreateFromDiscriminatorValue(IParseNode parseNode) => new EmailAddress();

        public IDictionary<string, Action<IParseNode>> GetFieldDeserializers() => new Dictionary<string, Action<IParseNode>>
        {
            { "name", n => Name = n.GetStringValue() },
            { "address", n => Address = n.GetStringValue() },
        };

        public void Serialize(ISerializationWriter writer)
        {
            writer.WriteStringValue("name", Name);
            writer.WriteStringValue("address", Address);
        }
    }

    /// <summary>
    /// Only id, displayName and mail are read. Every other property Graph returns is ignored, while
    /// the SDK's User has them all and keeps unknown ones in AdditionalData.
    /// </summary>
    public class User : IParsable
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public string Mail { get; set; }

        public static User CreateFromDiscriminatorValue(IParseNode parseNode) => new User();

        public IDictionary<string, Action<IParseNode>> GetFieldDeserializers() => new Dictionary<string, Action<IParseNode>>
        {
            { "id", n => Id = n.GetStringValue() },
            { "displayName", n => DisplayName = n.GetStringValue() },
            { "mail", n => Mail = n.GetStringValue() },
        };

        public void Serialize(ISerializationWriter writer)
        {
            writer.WriteStringValue("id", Id);
            writer.WriteStringValue("displayName", DisplayName);
            writer.WriteStringValue("mail", Mail);
        }
    }

    public class UserCollectionResponse : IParsable
    {
        public List<User> Value { get; set; }

        public static UserCollectionResponse CreateFromDiscriminatorValue(IParseNode parseNode) => new UserCollectionResponse();

        public IDictionary<string, Action<IParseNode>> GetFieldDeserializers() => new Dictionary<string, Action<IParseNode>>
        {
            { "value", n => Value = n.GetCollectionOfObjectValues(User.CreateFromDiscriminatorValue)?.ToList() },
        };

        public void Serialize(ISerializationWriter writer)
        {
            writer.WriteCollectionOfObjectValues("value", Value);
        }
    }
}
