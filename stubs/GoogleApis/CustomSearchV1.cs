// Replacement of Google.Apis.CustomSearchAPI.v1, which NuGet does not serve here: only what DorviLia calls. Searches
// are answered from the results held in the local store that stands in for Google's servers (LocalStore.cs).
using Google.Apis.LocalStore;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;
using Google.Apis.CustomSearchAPI.v1.Data;
using Newtonsoft.Json;

namespace Google.Apis.CustomSearchAPI.v1
{
    public class CustomSearchAPIService : StoreClientService
    {
        public CustomSearchAPIService(Initializer initializer) : base(initializer, "customsearch", "")
        {
            Cse = new CseResource(this);
        }

        public virtual CseResource Cse { get; }
    }

    public class CseResource
    {
        private readonly IClientService _service;

        public CseResource(IClientService service)
        {
            _service = service;
        }

        public virtual ListRequest List() => new ListRequest(_service);

        /// <summary>
        /// The library's list request also offers paging and filters such as Start and Safe; only
        /// these four parameters exist here.
        /// </summary>
        public class ListRequest : StoreRequest<Search>
        {
            public ListRequest(IClientService service) : base(service, "list", "GET", "customsearch/v1")
            {
            }

            [RequestParameter("q", RequestParameterType.Query)] public virtual string Q { get; set; }
            [RequestParameter("cx", RequestParameterType.Query)] public virtual string Cx { get; set; }
            [RequestParameter("num", RequestParameterType.Query)] public virtual int? Num { get; set; }
            [RequestParameter("searchType", RequestParameterType.Query)] public virtual SearchTypeEnum? SearchType { get; set; }

            public enum SearchTypeEnum
            {
                [StringValue("searchTypeUndefined")] SearchTypeUndefined = 0,
                [StringValue("image")] Image = 1,
            }
        }
    }
}

namespace Google.Apis.CustomSearchAPI.v1.Data
{
    public class Search : IDirectResponseSchema
    {
        [JsonProperty("items")] public virtual IList<Result> Items { get; set; }
        [JsonProperty("etag")] public virtual string ETag { get; set; }
    }

    /// <summary>
    /// Only the link is read; the library's Result also carries Title, Snippet, DisplayLink and
    /// Image, which are dropped here.
    /// </summary>
    public class Result
    {
        [JsonProperty("link")] public virtual string Link { get; set; }
    }
}
