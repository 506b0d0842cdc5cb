using DorviLia.Appliance.Core.Library.Helpers.Text;
using DorviLia.FC.Library.Helpers;
using DorviLia.FC.ResourceManagerAPI.Helpers;

namespace DorviLia.FC.ResourceManagerAPI.Models
{
    /// <summary>
    /// Constructor will throw no errors since this will be saved to the database ASAP
    ///  to get maximum history.
    /// Call <see cref="AssertProperties"/>() if you want to get exceptions in
    ///  case properties could not be successfully initialized.
    /// </summary>
    public class GatewayRequestModelWithWashedFields
    {
        private readonly ConnectUriHelper _connectUriHelper;

        public GatewayRequestModelWithWashedFields(GatewayRequestModel incomingDataFromProxy, ConnectUriHelper connectUriHelper)
        {
            _connectUriHelper = connectUriHelper;

            this.OriginalDataFromProxy = incomingDataFromProxy;
            // The wash runs without URI validation so the object can be built and stored. An
            // invalid To URI only surfaces through AssertProperties.
            SetWashedProperties(throwIfNotValidUri: false);
        }

        private void SetWashedProperties(bool throwIfNotValidUri)
        {
            // Connect options are stripped before washing so they never reach WashedSipUriTo.
            var sipUriTo = _connectUriHelper.RemoveConnectOptions(this.OriginalDataFromProxy.SipUriTo!);
            this.WashedSipUriTo = UriHelper.Wash(sipUriTo, throwIfNotValidUri);
            // The From URI is washed without validation, including when AssertProperties runs.
            this.WashedSipUriFrom = UriHelper.Wash(this.OriginalDataFromProxy.SipUriFrom!, false);
            // The display name falls back to the washed From URI, so this must run after the From
            // URI is set.
            this.WashedDisplayName = DisplayNameHelper.CreateDisplayName(this.OriginalDataFromProxy.DisplayName, this.WashedSipUriFrom);
        }

        public void AssertProperties()
        {
            // This reruns the whole wash, so all washed properties are recomputed, not only the To
            // URI.
            SetWashedProperties(throwIfNotValidUri: true);
        }

        public GatewayRequestModel OriginalDataFromProxy { get; private set; }
        public string WashedDisplayName { get; private set; }
        public string WashedSipUriTo { get; private set; }
        public string WashedSipUriFrom { get; private set; }
    }
}
