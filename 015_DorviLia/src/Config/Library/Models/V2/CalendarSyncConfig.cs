/*
 * Sets the calendar sync window and refresh interval in days, defaulting to 90 and 30.
 */
using System.ComponentModel.DataAnnotations;

namespace DorviLia.Config.Library.Models.V2
{
    public class CalendarSyncConfig
    {
        /// <summary>
        /// Zero or negative values fail validation, and both defaults pass.
        /// </summary>
        [Range(1, int.MaxValue, ErrorMessage = "Enter a positive whole number of days.")]
        public int WindowSizeDays { get; set; } = 90;

        [Range(1, int.MaxValue, ErrorMessage = "Enter a positive whole number of days.")]
        public int RefreshIntervalDays { get; set; } = 30;
    }
}
