/*
 * Holds the settings for a calendar connection: EWS, Google, Microsoft Graph, polling, permissions
 * and CDR collection. Encrypt and Decrypt run the same five secret fields through
 * EncryptionHelper, so a secret added to one must be added to the other. The masking override
 * first decrypts and then replaces each secret with asterisks, so it should be called on a copy
 * meant for display, not on one that will be saved. Properties without JsonProperty use their
 * plain names.
 */
using Newtonsoft.Json;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Config.Models;
using DorviLia.Config.Library.Models.V2;
using DorviLia.SourceGenerator;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace DorviLia.Config.Library.Models.ViewModels
{
    public class CalendarConnectionTypeViewModel : Connection
    {
        [JsonProperty("ewsUrl")]
        [StringLength(2048)]
        public string EwsUrl { get; set; }

        [JsonProperty("ewsUsername")]
        [StringLength(2048)]
        public string EwsUsername { get; set; }

        [JsonProperty("ewsDomain")]
        [StringLength(2048)]
        public string EwsDomain { get; set; }

        [JsonProperty("ewsPassword")]
        [StringLength(2048)]
        public string EwsPassword { get; set; }

        [JsonProperty("googleEmail")]
        [StringLength(2048)]
        public string GoogleEmail { get; set; }

        /// <summary>
        /// Defaults to an empty string and has no length limit, unlike GoogleEmail.
        /// </summary>
        public string GoogleUserAccountEmail { get; set; } = string.Empty;

        [JsonProperty("googleFileContents")]
        [StringLength(16384)]
        public string GoogleFileContents { get; set; }

        // OAuth 2.0 credentials for Google Calendar with refresh token
        public string GoogleClientId { get; set; } = string.Empty;

        public string GoogleClientSecret { get; set; } = string.Empty;

        public string GoogleRefreshToken { get; set; } = string.Empty;


        [JsonProperty("graphClientId")]
        [StringLength(2048)]
        public string GraphClientId { get; set; }

        [JsonProperty("graphTenantId")]
        [StringLength(2048)]
        public string GraphTenantId { get; set; }

        [JsonProperty("graphClientSecret")]
        [StringLength(2048)]
        public string GraphClientSecret { get; set; }

        [JsonProperty("graphEmail")]
        [StringLength(2048)]
        public string GraphEmail { get; set; }

        // Advanced Microsoft Graph API configuration
        [JsonProperty("graphAdvancedAuthUrl")]
        [StringLength(2048)]
        public string GraphAdvancedAuthUrl { get; set; }

        [JsonProperty("graphAdvancedApiUrl")]
        [StringLength(2048)]
        public string GraphAdvancedApiUrl { get; set; }

        /// <summary>
        /// Validation accepts 0 to 100 inclusive.
        /// </summary>
        [JsonProperty("pollingInterval")]
        [Range(0, 100)]
        public int PollingInterval { get; set; }

        /// <summary>
        /// Starts as an empty list, so callers can add to it without a null check.
        /// </summary>
        public List<GraphPermission> Permissions { get; set; } = new List<GraphPermission>();

        // CDR Collection Settings
        [JsonProperty("cdrEnableCollecting")]
        public bool CdrEnableCollecting { get; set; } = false;

		[JsonProperty("cdrCollectorListeningAddress")]
		[StringLength(2048)]
		public string CdrCollectorListeningAddress { get; set; }

        /// <summary>
        /// Indicates whether calendar read permissions have been tested and verified.
        /// </summary>
        public bool CalendarReadPermissionTested { get; set; } = false;

        /// <summary>
        /// Decrypts EWS, Graph and Google secrets through tryDecrypt, in place.
        /// </summary>
        public override void Decrypt()
		{
			EwsPassword = EncryptionHelper.tryDecrypt(EwsPassword);
			GraphClientSecret = EncryptionHelper.tryDecrypt(GraphClientSecret);
			GoogleFileContents = EncryptionHelper.tryDecrypt(GoogleFileContents);
			GoogleClientSecret = EncryptionHelper.tryDecrypt(GoogleClientSecret);
			GoogleRefreshToken = EncryptionHelper.tryDecrypt(GoogleRefreshToken);
		}

		/// <summary>
		/// Mirrors Decrypt over the same five fields.
		/// </summary>
		public override void Encrypt()
		{
			EwsPassword = EncryptionHelper.tryEncrypt(EwsPassword);
			GraphClientSecret = EncryptionHelper.tryEncrypt(GraphClientSecret);
			GoogleFileContents = EncryptionHelper.tryEncrypt(GoogleFileContents);
			GoogleClientSecret = EncryptionHelper.tryEncrypt(GoogleClientSecret);
			GoogleRefreshToken = EncryptionHelper.tryEncrypt(GoogleRefreshToken);
		}

		/// <summary>
		/// Decrypt runs first so that each mask has the plaintext length rather than the ciphertext
		/// length. A 12-character secret becomes 12 asterisks.
		/// </summary>
		public override void ObfuscatePass()
		{
			Decrypt();
			EwsPassword = "".PadRight(EwsPassword.Length, '*');
			GraphClientSecret = "".PadRight(GraphClientSecret.Length, '*');
			// The key file mask is capped at ten characters. A 2300-character file becomes
			// "**********", and a 4-character value becomes "****".
			GoogleFileContents = "".PadRight(int.Min(10,GoogleFileContents.Length), '*');
			GoogleClientSecret = "".PadRight(GoogleClientSecret.Length, '*');
			GoogleRefreshToken = "".PadRight(GoogleRefreshToken.Length, '*');
		}
	}
}
