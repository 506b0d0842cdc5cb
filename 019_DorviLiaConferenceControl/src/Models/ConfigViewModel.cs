/*
 * Carries the configuration page's state between form posts: the Config being edited, validation
 * and change flags for the page's messages, and identifiers naming which bridge or domain an add,
 * delete, test or discover action targets. The constructor only seeds defaults, and the
 * download-success flags start true, so no download failure shows before a download is tried.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Config = DorviLia.ConferenceControl.Models.Config;

namespace DorviLia.ConferenceControl.Models
{
    public class ConfigViewModel
    {
        public Config.Config Config { get; set; }

        public bool HttpsPortIsInvalid { get; set; }

        public bool HttpPortIsInvalid { get; set; }

        public bool HostingSettingsChanged { get; set; }

        public bool LicensingSettingsChanged { get; set; }

        public bool DatabaseConfigChanged { get; set; }

        public bool ConflictingConfig { get; set; }

        public bool InputFieldsAreDirty { get; set; }
        
        public String DeleteBridgeId { get; set; }
        
        public String MachineId { get; set; }

        public String SubmitButton { get; set; }

        public String AddBridgeType { get; set; }

        public String DeleteDomainId { get; set; }

        public String TestBridgeId { get; set; }

        public String DiscoverNodesBridgeId { get; set; }

        /// <summary>
        /// Nullable, so besides success and failure it can hold no result at all.
        /// </summary>
        public bool? TestConnectionSuccess { get; set;}

        public string TestConnectionMessage { get; set; }

        public bool InstallationFileDownloadSuccess { get; set; }

        public bool ReleaseNotesDownloadSuccess { get; set; }

        public bool SubmitForBetaSoftware { get; set; }

        public string OAuthLoginRedirectUri { get; set; }

        public bool ShowMessageForCreateCertSuccess { get; set; }
        public ConfigViewModel()
        {
            InputFieldsAreDirty = false;
            InstallationFileDownloadSuccess = true;
            ReleaseNotesDownloadSuccess = true;
            InstallationFileDownloadSuccess = true;
            ShowMessageForCreateCertSuccess = false;
        }

    }
}
