/*
 * Envelope for a raw endpoint event, stamped with the UTC time the object was created.
 */
using System;

namespace DorviLia.lorravo.Models
{
    public class EndpointUniqueRawData
    {
        public DateTime EventDate { get; set; } = DateTime.UtcNow;
        public string? EndpointSerialNumber { get; set; } = null;
        public string? RawEventData { get; set; } = null;
    }
}
