/*
 * Holds one configured video endpoint's settings and offers password conversion and a
 * field-by-field equality check. Both password methods pass the stored Password to
 * EncryptionHelper, and Equals compares scalar fields, the feedback slot and the aliases. The
 * event models search lists of these objects by SerialNumber.
 */
using DorviLia.Appliance.Core.Library;

namespace DorviLia.lorravo.Models
{
    public class CoreEndpointResponse : IEquatable<CoreEndpointResponse>
    {
        public string URI { get; set; }
        public string Type { get; set; }
        public string TmsId { get; set; }
        public bool Enabled { get; set; }
        public string Password { get; set; }
        public string Protocol { get; set; }
        public string UniqueId { get; set; }
        public string Username { get; set; }
        /// <summary>
        /// Starts as an empty list, so Equals can iterate it when no aliases were assigned.
        /// </summary>
        public List<string> Aliases { get; set; } = new List<string>();
        public bool? Connected { get; set; }
        public string IpAddress { get; set; }
        public List<string> SensorIds { get; set; } = new List<string>();
        public string DialOption { get; set; }
        public string RoomId { get; set; }
        public string RoomAddress { get; set; }
        public int EndpointType { get; set; }
        public string SerialNumber { get; set; }
        public string SoftwareType { get; set; }
        public string SoftwareVersion { get; set; }
        public bool HasFeedbackSlots { get; set; }
        /// <summary>
        /// Starts as a new instance, so Equals can call its Equals when nothing else was assigned.
        /// </summary>
        public CurrentlySetFeedbackSlot CurrentlySetFeedbackSlot { get; set; } = new CurrentlySetFeedbackSlot();
        public string PreferredDialOutLocation { get; set; }
        public bool UseRoomSeriesAsSensor { get; set; }
        public bool TrackIpAddressChanges { get; set; }
        public bool IsHttps { get; set; }
        public bool DhcpTracking { get; set; }
        public bool PeopleCountTracking { get; set; }
        public string WebexDeviceId { get; set; }

        public string GetSystemPasswordEncrypted()
        {
            return EncryptionHelper.tryEncrypt(Password);
        }

        public string GetSystemPasswordCleartext()
        {
            return EncryptionHelper.tryDecrypt(Password);
        }

        /// <summary>
        /// Any differing scalar field or feedback slot returns false; IpAddress and SensorIds take
        /// no part. Strings compare by value and case-sensitively.
        /// </summary>
        public bool Equals(CoreEndpointResponse cer)
        {
            if (URI != cer.URI || Type != cer.Type || TmsId != cer.TmsId || Enabled != cer.Enabled || Password != cer.Password || Protocol != cer.Protocol ||
                UniqueId != cer.UniqueId || Username != cer.Username || Connected != cer.Connected || DialOption != cer.DialOption || RoomId != cer.RoomId ||
                RoomAddress != cer.RoomAddress || EndpointType != cer.EndpointType || SerialNumber != cer.SerialNumber || SoftwareType != cer.SoftwareType ||
                SoftwareVersion != cer.SoftwareVersion || HasFeedbackSlots != cer.HasFeedbackSlots || !CurrentlySetFeedbackSlot.Equals(cer.CurrentlySetFeedbackSlot) ||
                PreferredDialOutLocation != cer.PreferredDialOutLocation || UseRoomSeriesAsSensor != cer.UseRoomSeriesAsSensor || TrackIpAddressChanges != cer.TrackIpAddressChanges ||
                IsHttps != cer.IsHttps || DhcpTracking != cer.DhcpTracking || PeopleCountTracking != cer.PeopleCountTracking || WebexDeviceId != cer.WebexDeviceId)
            {
                return false;
            }

            // One-way check: every alias here must exist in cer, but cer may have extras, so {a}
            // equals {a,b} while {a,b} does not equal {a}. Order and duplicates are ignored.
            foreach (string al in this.Aliases)
            {
                if (!cer.Aliases.Exists(a => a == al))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
