/*
 * Builds the text for the bulk-edit confirmation step from a BulkEditModel and the selected
 * devices. ChangedSettings turns each option whose Apply flag is set into a name and display
 * value. AuditText joins those pairs with one line per selected device. Both are recomputed on
 * every read, so they always match the current model and selection. Small helpers normalise
 * values: blank strings become "(empty)", booleans become On/Off, and connectivity types get
 * display labels. The password itself is never written out.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Authorization;
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;
using System.Text;

namespace DorviLia.ConfigV2.Components.VideoSystems.BulkEdit
{
    [Authorize(Policy = "ConfigAccess")]
    public partial class BulkEditConfirm : ComponentBase
    {
        [Parameter]
        public required BulkEditModel BulkEditModel { get; set; }

        [Parameter]
        public required IReadOnlyList<VideoSystemVM> SelectedDevices { get; set; }

        /// <summary>
        /// Checked options appear in the order of the checks below, which is also the order used in
        /// the audit text. An option with Apply false is skipped, so a fresh model yields an empty
        /// list.
        /// </summary>
        private List<SummaryItem> ChangedSettings
        {
            get
            {
                var changedSettings = new List<SummaryItem>();

                if (BulkEditModel.Username.Apply)
                    changedSettings.Add(new("Username (supported Cisco devices only)", DisplayValue(BulkEditModel.Username.Value)));

                if (BulkEditModel.Password.Apply)
                    changedSettings.Add(new("Password (supported Cisco devices only)", string.IsNullOrEmpty(BulkEditModel.Password.Value) ? "Clear password" : "******"));

                if (BulkEditModel.Enabled.Apply)
                    changedSettings.Add(new("Enabled", FormatBoolean(BulkEditModel.Enabled.Value)));

                if (BulkEditModel.Manufacturer.Apply)
                    changedSettings.Add(new("Manufacturer", VideoSystemViewModel.ToVideoSystemTypesName(BulkEditModel.Manufacturer.Value)));

                if (BulkEditModel.ScreenSetup.Apply)
                    changedSettings.Add(new("Screen setup", BulkEditModel.ScreenSetup.Value.ToString()));

                if (BulkEditModel.ConnectivityPreferences.Apply)
                    changedSettings.Add(new("Interop priority", string.Join(", ", BulkEditModel.ConnectivityPreferences.Value.Select(FormatConnectivityType))));

                if (BulkEditModel.JoinByIdMacro.Apply)
                    changedSettings.Add(new("JOIN By ID Macro", FormatBoolean(BulkEditModel.JoinByIdMacro.Value)));

                if (BulkEditModel.ConnectControlMacro.Apply)
                    changedSettings.Add(new("Connect Control Macro", FormatBoolean(BulkEditModel.ConnectControlMacro.Value)));

                if (BulkEditModel.GoMacro.Apply)
                    changedSettings.Add(new("GO Macro", FormatBoolean(BulkEditModel.GoMacro.Value)));

                if (BulkEditModel.LobbyAutoAdmit.Apply)
                    changedSettings.Add(new("Lobby Auto Admit", FormatBoolean(BulkEditModel.LobbyAutoAdmit.Value)));

                return changedSettings;
            }
        }

        /// <summary>
        /// Example: with only Enabled applied as true and two devices, the text is "Bulk edit
        /// settings:", then "- Enabled: On", a blank line, "Affected devices (2):" and two device
        /// lines.
        /// </summary>
        private string AuditText
        {
            get
            {
                var auditText = new StringBuilder();

                auditText.AppendLine("Bulk edit settings:");
                foreach (var changedSetting in ChangedSettings)
                    auditText.AppendLine($"- {changedSetting.Name}: {changedSetting.Value}");

                // The blank line separates the settings section from the device section.
                auditText.AppendLine();
                auditText.AppendLine($"Affected devices ({SelectedDevices.Count}):");
                foreach (var videoSystem in SelectedDevices)
                    auditText.AppendLine($"- Calendar: {DisplayValue(videoSystem.RoomName)} | SIP: {DisplayValue(videoSystem.URI)} | Manufacturer: {DisplayValue(videoSystem.TypeNamed)}");

                return auditText.ToString();
            }
        }

        private static string DisplayValue(string value)
        {
            // Whitespace-only input also counts as empty, so "  " displays as "(empty)".
            return string.IsNullOrWhiteSpace(value) ? "(empty)" : value;
        }

        private static string FormatBoolean(bool value)
        {
            return value ? "On" : "Off";
        }

        private static string FormatConnectivityType(ConnectivityType connectivityType)
        {
            return connectivityType switch
            {
                ConnectivityType.Cvi => "CVI",
                ConnectivityType.DirectGuestJoin => "Direct Guest Join",
                ConnectivityType.MicrosoftTeams => "CONNECT Teams",
                ConnectivityType.GoogleVideo => "CONNECT Google",
                ConnectivityType.ZoomVideo => "CONNECT Zoom",
                ConnectivityType.FaceTimeVideo => "CONNECT FaceTime",
                _ => connectivityType.ToString()
            };
        }

        /// <summary>
        /// Immutable name and value pair used for both the on-screen summary and the audit lines.
        /// </summary>
        private record SummaryItem(string Name, string Value);
    }
}
