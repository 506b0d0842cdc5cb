using System;

namespace DorviLia.SMS.Library.Models
{
    /// <summary>
    /// An invitee added after the meeting was first synchronised. Stored as JSON inside
    /// PostInitialInvitees; 019 reads the same three fields back.
    /// </summary>
    public class PostInitialInvitee
    {
        public string Email { get; set; }
        public string PostInitInvInvitedBy { get; set; }
        // Set when the object is built; on deserialization the stored value replaces it.
        public DateTime PostInitInvInvitedAt { get; set; } = DateTime.UtcNow;
    }
}
