/*
 * Holds the settings of one video room, including its tag, pool and policy IDs and the IDs of
 * linked sensors and video systems, and decides whether two rooms carry the same settings.
 */
using System;
using System.Collections.Generic;

namespace DorviLia.lorravo.Models
{

    public class CoreVideRoomResponse : IEquatable<CoreVideRoomResponse>
    {

        public string Name { get; set; } = null;
        public int? Size { get; set; } = null;
        public string Address { get; set; } = null;
        public bool Enabled { get; set; } = false;
        public string UniqueId { get; set; } = null;

        /// <summary>
        /// Starts as null; Equals iterates it, so it must be set before comparing.
        /// </summary>
        public List<String> SensorIds { get; set; } = null;

        public string VmrPoolId { get; set; } = null;
        public string ClientTagId { get; set; } = null;
        public string CountryTagId { get; set; } = null;
        public List<String> CustomTagIds { get; set; } = null;
        public bool DeleteSubject { get; set; } = false;
        public string LocationTagId { get; set; } = null;
        public string DepartementTagId { get; set; } = null;
        public List<String> VideoSystemsIds { get; set; } = null;
        public string SotDebookingPolicyId { get; set; } = null;
        public bool AddOrganizerToSubject { get; set; } = false;


        /// <summary>
        /// Scalar fields must match exactly: null equals null, and strings compare ordinally and
        /// case-sensitively. For each of the three ID lists, every entry in this room's list must
        /// appear somewhere in the other room's list, so order and repeats don't matter. For
        /// example, ["a","b"] against ["b","a","c"] passes. Both rooms' lists must be non-null,
        /// since the loops and Exists calls dereference them, and cvrr itself must be non-null.
        /// </summary>
        public bool Equals(CoreVideRoomResponse cvrr)
        {

            if (Name != cvrr.Name) return false;
            if (Size != cvrr.Size) return false;
            if (Address != cvrr.Address) return false;
            if (Enabled != cvrr.Enabled) return false;
            if (UniqueId != cvrr.UniqueId) return false;
            if (VmrPoolId != cvrr.VmrPoolId) return false;
            if (ClientTagId != cvrr.ClientTagId) return false;
            if (CountryTagId != cvrr.CountryTagId) return false;
            if (DeleteSubject != cvrr.DeleteSubject) return false;
            if (LocationTagId != cvrr.LocationTagId) return false;
            if (DepartementTagId != cvrr.DepartementTagId) return false;

            if (SotDebookingPolicyId != cvrr.SotDebookingPolicyId) return false;
            if (AddOrganizerToSubject != cvrr.AddOrganizerToSubject) return false;

            foreach (string sid in SensorIds)
            {
                if (!cvrr.SensorIds.Exists(s => s == sid)) return false;
            }

            foreach (string ctid in CustomTagIds)
            {
                if (!cvrr.CustomTagIds.Exists(c => c == ctid)) return false;
            }

            foreach (string vsids in VideoSystemsIds)
            {
                if (!cvrr.VideoSystemsIds.Exists(v => v == vsids)) return false;
            }

            return true;
        }
    }
}
