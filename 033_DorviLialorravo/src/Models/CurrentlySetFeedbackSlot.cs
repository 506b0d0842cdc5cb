/*
 * Describes a feedback slot by URL, status and slot number; Equals counts two slots equal only
 * when all three match, strings compared case-sensitively.
 */
namespace DorviLia.lorravo.Models
{
    public class CurrentlySetFeedbackSlot : IEquatable<CurrentlySetFeedbackSlot>
    {
        public string Url { get; set; }
        public string Status { get; set; }
        public int SlotNumber { get; set; }

        public bool Equals(CurrentlySetFeedbackSlot csfs)
        {
            if (Url != csfs.Url || Status != csfs.Status || SlotNumber != csfs.SlotNumber)
            {
                return false;
            }
            return true;
        }
    }
}
