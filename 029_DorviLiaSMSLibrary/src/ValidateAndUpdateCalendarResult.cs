namespace DorviLia.SMS.Library
{
    /// <summary>
    /// Result of checking a meeting on the organizer's calendar and updating it with dial-in
    /// information: whether the meeting is valid and whether its body was updated.
    /// </summary>
    public class ValidateAndUpdateCalendarResult
    {
        public bool IsValid { get; set; }
        public bool IsUpdated { get; set; }
    }
}
