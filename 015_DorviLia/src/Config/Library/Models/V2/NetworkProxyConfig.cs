/*
 * Holds the outbound proxy address, port and credentials, plus one flag for each service that
 * should use the proxy. Attributes cover lengths and a digits-only port. Validate adds rules that
 * depend on several fields: the address and port are required once any flag is on, the address
 * must be an absolute http or https URI with a host, and the port must be between 1 and 65535.
 * GetHashCode combines every setting, the password included.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Validation;

namespace DorviLia.Config.Library.Models.V2
{
    public class NetworkProxyConfig : IValidatableObject
    {
        /// <summary>
        /// The scheme error message is kept in one constant and used by the address check in
        /// Validate.
        /// </summary>
        private const string ProxyAddressSchemeValidationMessage = "Server Address must start with http:// or https://.";

        [StringLength(2048)]
        [StigInputValidation]
        public string ServerAddress { get; set; } = string.Empty;


        /// <summary>
        /// The pattern accepts an empty string or any run of digits, so on its own it lets "0" and
        /// "99999" through. The range check in Validate rejects those.
        /// </summary>
        [StringLength(256)]
        [RegularExpression(@"^\d*$", ErrorMessage = "Port must be a number.")]
        [StigInputValidation]
        public string ServerPort { get; set; } = string.Empty;


        [StringLength(2048)]
        [StigInputValidation]
        public string ServerUsername { get; set; } = string.Empty;


        [PasswordLength(2048)]
        [StigInputValidation]
        public string ServerPassword { get; set; } = string.Empty;

        public bool UseForCalendarApi { get; set; }
        public bool UseForConnectApi { get; set; }
        public bool UseForOnPremDevices { get; set; }
        public bool UseForMcu { get; set; }
        public bool UseForLicenseAndUpgrades { get; set; }
        public bool UseForWebexApi { get; set; }

        public IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
        {
            // Any single flag counts as enabling the proxy. With every flag off, an empty address
            // and port pass.
            var proxyUseEnabled = UseForCalendarApi
                                  || UseForConnectApi
                                  || UseForOnPremDevices
                                  || UseForMcu
                                  || UseForLicenseAndUpgrades
                                  || UseForWebexApi;

            // If proxy configuration is being saved, the address and port are mandatory.
            if (proxyUseEnabled && string.IsNullOrWhiteSpace(ServerAddress))
            {
                yield return new ValidationResult(
                    "Server Address is required when proxy is enabled.",
                    new[] { nameof(ServerAddress) });
            }

            // Runs whether or not any flag is set, so a non-blank address is always checked for
            // its scheme.
            if (!string.IsNullOrWhiteSpace(ServerAddress) && !HasHttpOrHttpsScheme(ServerAddress))
            {
                yield return new ValidationResult(
                    ProxyAddressSchemeValidationMessage,
                    new[] { nameof(ServerAddress) });
            }

            if (proxyUseEnabled && string.IsNullOrWhiteSpace(ServerPort))
            {
                yield return new ValidationResult(
                    "Port is required when proxy is enabled.",
                    new[] { nameof(ServerPort) });
            }

            // Short-circuiting means parsedPort is read only after a successful parse. For
            // example, "8080" passes, "0" and "70000" fail, and a blank port skips this check, so
            // it yields only the required error when the proxy is enabled.
            if (!string.IsNullOrWhiteSpace(ServerPort)
                && (!int.TryParse(ServerPort, out var parsedPort)
                    || parsedPort < 1
                    || parsedPort > 65535))
            {
                yield return new ValidationResult(
                    "Port must be between 1 and 65535.",
                    new[] { nameof(ServerPort) });
            }
        }

        private static bool HasHttpOrHttpsScheme(string serverAddress)
        {
            return System.Uri.TryCreate(serverAddress, System.UriKind.Absolute, out var uri)
                   && !string.IsNullOrWhiteSpace(uri.Host)
                   && (string.Equals(uri.Scheme, System.Uri.UriSchemeHttp, System.StringComparison.OrdinalIgnoreCase)
                       || string.Equals(uri.Scheme, System.Uri.UriSchemeHttps, System.StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Combines all ten settings, password included. Equals is not overridden here, so equality
        /// stays reference-based.
        /// </summary>
        public override int GetHashCode()
        {
            var hashcode = new HashCode();
            hashcode.Add(ServerAddress);
            hashcode.Add(ServerPort);
            hashcode.Add(ServerUsername);
            hashcode.Add(ServerPassword);
            hashcode.Add(UseForCalendarApi);
            hashcode.Add(UseForConnectApi);
            hashcode.Add(UseForOnPremDevices);
            hashcode.Add(UseForMcu);
            hashcode.Add(UseForLicenseAndUpgrades);
            hashcode.Add(UseForWebexApi);
            return hashcode.ToHashCode();
        }
    }
}
