using Humanizer;
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using DorviLia.Appliance.Core.Library.StatusUpdating;

namespace DorviLia.ConfigV2.Helpers
{
    /// <summary>
    /// Helper class for determining macro status based on device status data and timing rules.
    /// </summary>
    public static class MacroStatusHelper
    {
        /// <summary>
        /// Determines the status and CSS color for a macro based on its status data and version.
        /// </summary>
        /// <param name="statusData">The status data from the device, or null if no status exists.</param>
        /// <param name="currentVersion">The current macro version to compare against.</param>
        /// <returns>A tuple containing the status message and CSS color for badge styling.</returns>
        public static (string Status, string Color) GetMacroStatus(StatusData? statusData, string currentVersion)
        {
            // Null means the device never reported this status, shown with the neutral subtle
            // colour.
            if (statusData == null)
            {
                return ("Never seen", "var(--kendo-color-subtle)");
            }

            var now = DateTime.UtcNow;
            var timeSinceLastCheck = now - statusData.LastOccurrence;

            // Calculate auth failed status if it's false
            if (statusData.EventValue.EqualsIgnoreCase("false"))
            {
                // Checked before staleness, so an old "false" value still reads "Auth failed"
                // rather than "Not seen".
                return ($"Auth failed - {statusData.LastOccurrence.Humanize()}", "var(--kendo-color-error)");
            }

            // Check if device has been seen recently (within 30 minutes)
            if (timeSinceLastCheck > TimeSpan.FromMinutes(30))
            {
                // Exactly 30 minutes still counts as seen. At 31 minutes the text becomes "Not
                // seen for 31 minutes".
                return ($"Not seen for {timeSinceLastCheck.Humanize()}", "var(--kendo-color-error)");
            }

            // Check if version is outdated
            if (IsVersionOutdated(statusData.EventMessage, currentVersion))
            {
                // An outdated macro keeps the success colour; only the text differs.
                return ($"OK - New macro available - {statusData.LastOccurrence.Humanize()}", "var(--kendo-color-success)");
            }

            // Device is healthy - up to date
            return ($"OK - {statusData.LastOccurrence.Humanize()}", "var(--kendo-color-success)");
        }

        /// <summary>
        /// Compares device version with current version to determine if the device is outdated.
        /// </summary>
        /// <param name="deviceVersion">The version reported by the device.</param>
        /// <param name="currentVersion">The current available version.</param>
        /// <returns>True if the device version is less than the current version, indicating it's outdated.</returns>
        private static bool IsVersionOutdated(string? deviceVersion, string currentVersion)
        {
            // A missing version on either side counts as up to date, so no upgrade hint is shown.
            if (string.IsNullOrEmpty(deviceVersion) || string.IsNullOrEmpty(currentVersion))
            {
                return false;
            }

            // Try to parse both versions for comparison
            if (Version.TryParse(deviceVersion, out var deviceVersionObj) &&
                Version.TryParse(currentVersion, out var currentVersionObj))
            {
                // Compares numerically per component, so "1.10" is newer than "1.9", unlike a
                // string compare.
                return deviceVersionObj < currentVersionObj;
            }

            // Text that Version cannot parse, such as "3" alone or "v1.2", is treated as up to
            // date.
            return false;
        }
    }
}
