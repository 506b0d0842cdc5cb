// Part of the replacement of the Google.Apis Calendar, Gmail, Directory and CustomSearch clients (not served by NuGet here):
// the base of their services and requests, on the served Google.Apis core. The services send their requests to the
// local store (LocalStore.cs).
using System.Reflection;
using Google.Apis.Discovery;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;

namespace Google.Apis.LocalStore
{
    public abstract class StoreClientService : BaseClientService
    {
        private readonly string _name;
        private readonly string _basePath;

        /// <summary>
        /// Unlike the real services, which use the initializer as given, this base gets the one
        /// rebuilt by GoogleLocalStore.Route. Only the application name and API key are kept, and
        /// gzip is off. Any other setting given, such as the credential or back-off, is dropped.
        /// </summary>
        protected StoreClientService(Initializer initializer, string name, string basePath) : base(GoogleLocalStore.Route(initializer))
        {
            _name = name;
            _basePath = basePath;
        }

        public override string Name => _name;
        public override string BaseUri => "https://www.googleapis.com/" + _basePath;
        public override string BasePath => _basePath;
        public override string BatchUri => "https://www.googleapis.com/batch/" + _basePath.TrimEnd('/');
        public override string BatchPath => "batch/" + _basePath.TrimEnd('/');
        public override IList<string> Features => new string[0];
    }

    /// <summary>A request whose parameters are its properties marked with RequestParameter.</summary>
    public abstract class StoreRequest<TResponse> : ClientServiceRequest<TResponse>
    {
        private readonly string _methodName;
        private readonly string _httpMethod;
        private readonly string _restPath;
        private readonly object _body;

        protected StoreRequest(IClientService service, string methodName, string httpMethod, string restPath, object body = null) : base(service)
        {
            _methodName = methodName;
            _httpMethod = httpMethod;
            _restPath = restPath;
            _body = body;
            InitParameters();
        }

        public override string MethodName => _methodName;
        public override string HttpMethod => _httpMethod;
        public override string RestPath => _restPath;

        protected override object GetBody() => _body;

        protected override void InitParameters()
        {
            base.InitParameters();
            foreach (var property in GetType().GetProperties())
            {
                var attribute = CustomAttributeExtensions.GetCustomAttribute<RequestParameterAttribute>(property);
                if (attribute != null && !RequestParameters.ContainsKey(attribute.Name))
                {
                    RequestParameters.Add(attribute.Name, new Parameter
                    {
                        Name = attribute.Name,
                        IsRequired = attribute.Type == RequestParameterType.Path,
                        ParameterType = attribute.Type == RequestParameterType.Path ? "path" : "query",
                    });
                }
            }
        }
    }
}
