namespace DorviLia.Appliance.Core.Library.Models;

// Try to align CallState enum to CallStatus enum
    public enum CallState
    {
        /// <summary>
        /// End is 0, so a default CallState reads as ended.
        /// </summary>
        End = 0, // hangout
        Active = 1,
        Connecting = 2
    }
