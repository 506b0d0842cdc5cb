/*
 * Holds a Webex connection that is either activated through a manifest file or through an
 * activation code alone. Configured reports whether the fields needed for the chosen mode are
 * present. The copy constructor and CloneFrom copy properties one by one, so a new property must
 * be added there by hand. Secrets are copied as they are held, with no encryption or decryption.
 */
using Newtonsoft.Json;
using DorviLia.SourceGenerator;
using DorviLia.Validation;

namespace DorviLia.Config.Library.Models.ViewModels
{
    public class WebexManifestConnection : WebexConnection
    {
        public int manifestVersion { get; set; } = 0;
        public bool isFedramp { get; set; } = false;
        [StigInputValidation]
        public string ActivationCode { get; set; }
        [SelectiveHashIgnore]
        public bool UsingManifestFile { get; set; } = false;

        /// <summary>
        /// Decides by its argument, not by the UsingManifestFile property of the same name. With
        /// true, the client id, secret and activation code must all be non-empty. With false, only
        /// the activation code must be.
        /// </summary>
        public bool Configured(bool UsingManifestFile)
        {
            if (UsingManifestFile)
            {
                return !string.IsNullOrEmpty(webexClientId) && !string.IsNullOrEmpty(webexClientSecret) && !string.IsNullOrEmpty(ActivationCode);
            }
            else
            {
                return !string.IsNullOrEmpty(ActivationCode);
            }
        }

        public WebexManifestConnection() { }

        public WebexManifestConnection(WebexManifestConnection other)
        {
            CloneFrom(other);
        }

        /// <summary>
        /// A null source leaves this instance unchanged.
        /// </summary>
        public void CloneFrom(WebexManifestConnection other)
        {
            if (other == null) return;
            // Copy Webex-specific fields
            this.webexClientId = other.webexClientId;
            this.webexClientSecret = other.webexClientSecret;
            this.refreshToken = other.refreshToken;

            // Copy base Connection properties
            this.Id = other.Id;
            this.Name = other.Name;
            this.ConnectionType = other.ConnectionType;
            this.AllowMultiple = other.AllowMultiple;
            this.Connected = other.Connected;
            this.Enabled = other.Enabled;
            // The list is copied into a new one, so adding to or removing from either list leaves
            // the other alone. The elements are shared between the two.
            this.ApiIntegration = other.ApiIntegration != null ? new System.Collections.Generic.List<DorviLia.Appliance.Core.Library.Config.APIIntegration>(other.ApiIntegration) : null;

            // Copy Webex-specific versions and modes
            this.manifestVersion = other.manifestVersion;
            this.isFedramp = other.isFedramp;

            // Copy activation specific fields
            this.ActivationCode = other.ActivationCode;
            this.UsingManifestFile = other.UsingManifestFile;

        }
    }
}
