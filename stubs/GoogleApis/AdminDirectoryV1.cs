// Replacement of Google.Apis.Admin.Directory.directory_v1, which NuGet does not serve here: only what DorviLia calls.
// Calendar resources (rooms) are read from the local store that stands in for Google's servers (LocalStore.cs).
using Google.Apis.LocalStore;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;
using Google.Apis.Admin.Directory.directory_v1.Data;
using Newtonsoft.Json;

namespace Google.Apis.Admin.Directory.directory_v1
{
    public class DirectoryService : StoreClientService
    {
        public DirectoryService(Initializer initializer) : base(initializer, "admin", "")
        {
            Resources = new ResourcesResource(this);
        }

        public virtual ResourcesResource Resources { get; }

        public class Scope
        {
            public const string AdminDirectoryResourceCalendarReadonly = "https://www.googleapis.com/auth/admin.directory.resource.calendar.readonly";
        }
    }

    public class ResourcesResource
    {
        public ResourcesResource(IClientService service)
        {
            Calendars = new CalendarsResource(service);
        }

        public virtual CalendarsResource Calendars { get; }

        public class CalendarsResource
        {
            private readonly IClientService _service;

            public CalendarsResource(IClientService service)
            {
                _service = service;
            }

            public virtual ListRequest List(string customer) => new ListRequest(_service, customer);

            /// <summary>
            /// The library's list request also takes OrderBy, which this stub does not have.
            /// </summary>
            public class ListRequest : StoreRequest<CalendarResources>
            {
                public ListRequest(IClientService service, string customer) : base(service, "list", "GET", "admin/directory/v1/customer/{customer}/resources/calendars")
                {
                    Customer = customer;
                }

                [RequestParameter("customer", RequestParameterType.Path)] public virtual string Customer { get; private set; }
                [RequestParameter("maxResults", RequestParameterType.Query)] public virtual int? MaxResults { get; set; }
                [RequestParameter("pageToken", RequestParameterType.Query)] public virtual string PageToken { get; set; }
                [RequestParameter("query", RequestParameterType.Query)] public virtual string Query { get; set; }
            }
        }
    }
}

namespace Google.Apis.Admin.Directory.directory_v1.Data
{
    public class CalendarResources : IDirectResponseSchema
    {
        [JsonProperty("items")] public virtual IList<CalendarResource> Items { get; set; }
        [JsonProperty("nextPageToken")] public virtual string NextPageToken { get; set; }
        [JsonProperty("etag")] public virtual string ETag { get; set; }
    }

    /// <summary>
    /// Only the name, email and etag are kept; the library's CalendarResource also carries fields
    /// such as ResourceId, Capacity and BuildingId, which this stub drops when it reads an answer.
    /// </summary>
    public class CalendarResource : IDirectResponseSchema
    {
        [JsonProperty("resourceName")] public virtual string ResourceName { get; set; }
        [JsonProperty("resourceEmail")] public virtual string ResourceEmail { get; set; }
        [JsonProperty("etag")] public virtual string ETag { get; set; }
    }
}
