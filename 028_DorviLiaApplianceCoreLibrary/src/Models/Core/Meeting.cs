/*
 * Models a calendar meeting whose effective join entrypoint is its regular entrypoint or, when
 * set, a VMR entrypoint that overrides it, and keeps a list of external identifiers keyed by
 * source. AddOrUpdateSpecialJoinEntryPoint installs the override and sets the meeting type, and
 * RemoveSpecialJoinEntryPoint clears the override. CoreMeetingHelper compares old and new lists by
 * value equality to find added, removed and changed entries, and builds an entrypoint from the
 * match with the best priority.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Collections.Generic;
using DorviLia.Appliance.Core.Library.Models.Core.Matching;

namespace DorviLia.Appliance.Core.Library.Models.Core
{
    [DebuggerDisplay("{Starttime} - {Endtime} - {BasicMeetingType} - {MeetingTitle}")]
    public class CoreMeeting : CoreTableBaseclass
    {
        public CoreMeeting()
        {
            // Starts with an empty entrypoint, so MeetingEntrypoint is non-null until something
            // assigns null.
            this.MeetingEntrypoint = new MeetingEntrypoint();
        }

        public Guid? AutoId { get; set; }
        public DateTimeOffset? Starttime { get; set; }
        public DateTimeOffset? Endtime { get; set; }
        public string? RecordingPath { get; set; }
        public string? RecordingId { get; set; }
        public string? StreamingPath { get; set; }

        public string? MeetingTitle { get; set; }

        public Basicmeetingtype.BasicmeetingtypeEnum BasicMeetingType { get; set; }
        /// <summary>
        /// The setter discards its value, so the name always mirrors BasicMeetingType.
        /// </summary>
        public string BasicMeetingTypeName
		{
            get { return this.BasicMeetingType.ToString(); }
            set { }
        }

        public bool? AppointmentMarkedPrivate { get; set; }
        public bool? AppointmentIsAllDay { get; set; }
        public bool IsOrganizerExternal { get; set; }
        public bool isRemovedFromCalendar { get; set; }

        public MeetingEntrypoint? _meetingEntrypoint;
        public MeetingEntrypoint MeetingEntrypoint
        {
            // The VMR entrypoint takes precedence, and assignments only change the fallback. While
            // a VMR entrypoint is set, writes here do not show up in reads.
            get => VmrMeetingEntrypoint == null ? _meetingEntrypoint : VmrMeetingEntrypoint;
            set => _meetingEntrypoint = value;
        }

        public MeetingEntrypoint? VmrMeetingEntrypoint { get; set; }
        /// <summary>
        /// Falls back to LocalMeeting when there is no effective entrypoint or its type is NOT_SET.
        /// </summary>
        public Basicmeetingtype.BasicmeetingtypeEnum MeetingEntrypoint_getBasicmeetingtype()
	    {
            if(this.MeetingEntrypoint != null &&
               this.MeetingEntrypoint.Basicmeetingtype != Basicmeetingtype.BasicmeetingtypeEnum.NOT_SET)
            {
               return this.MeetingEntrypoint.Basicmeetingtype;
            }
            return Basicmeetingtype.BasicmeetingtypeEnum.LocalMeeting; 
        }
        public List<ExternalMeetingidentifier> ExternalMeetingidentifiers { get; set; } = new List<ExternalMeetingidentifier>();

        /// <summary>
        /// Does nothing if either argument is null or empty. Otherwise it overwrites the first
        /// entry with the same source or appends a new one, leaving its Meeting_AutoId unset.
        /// </summary>
        public void ExternalMeetingidentifiers_addorupdateIfHasValue(string keytype, string keyvalue)
        {
            
            if (!string.IsNullOrEmpty(keytype) && !String.IsNullOrEmpty(keyvalue))
            {
                var existing = ExternalMeetingidentifiers.Where(i => i.ExternalMeetingSource == keytype).FirstOrDefault();
                if(existing != null)
                {
                    existing.ExternalMeetingIdentifier = keyvalue;
                }
                else
                {
                    this.ExternalMeetingidentifiers.Add(new ExternalMeetingidentifier()
                    {
                        ExternalMeetingSource = keytype,
                        ExternalMeetingIdentifier = keyvalue
                    });
                }
            }
        }

        /// <summary>
        /// Returns the first identifier whose source is JoinScheduledMeetingId, or null when none
        /// matches.
        /// </summary>
        public string? ExternalMeetingidentifiers_getJoinScheduledMeetingId()
        {
            return this.ExternalMeetingidentifiers == null ? null :
                   this.ExternalMeetingidentifiers.Where(k => k.ExternalMeetingSource == "JoinScheduledMeetingId").
                   Select(k => k.ExternalMeetingIdentifier).
                   FirstOrDefault();
        }  
        public void AddOrUpdateSpecialJoinEntryPoint(Basicmeetingtype.BasicmeetingtypeEnum meetingtype, string uri)
        {
            Console.WriteLine($"Inserting join entrypoint {uri} ({meetingtype})");
            // Rejects any other type before touching state, so a failed call leaves the meeting
            // unchanged.
            if(meetingtype != Basicmeetingtype.BasicmeetingtypeEnum.OneTimeVMR &&
               meetingtype != Basicmeetingtype.BasicmeetingtypeEnum.PreProvisionedVMR)
            {
                throw new ArgumentException();
            }

            // From here on, the VMR entrypoint shadows the regular one in the MeetingEntrypoint
            // getter.
            this.BasicMeetingType = meetingtype;

            if(meetingtype == Basicmeetingtype.BasicmeetingtypeEnum.OneTimeVMR)
            {
                this.VmrMeetingEntrypoint = new MeetingEntrypoint(InternalrulesHelper.FakeOneTimeVmrRule)
                {
                    VideoConferenceUri = uri,
                    Basicmeetingtype = Basicmeetingtype.BasicmeetingtypeEnum.OneTimeVMR
                };
            }
            else if(meetingtype == Basicmeetingtype.BasicmeetingtypeEnum.PreProvisionedVMR)
            {
                this.VmrMeetingEntrypoint = new MeetingEntrypoint(InternalrulesHelper.FakePreProvisionedVmrRule)
                {
                    VideoConferenceUri = uri,
                    Basicmeetingtype = Basicmeetingtype.BasicmeetingtypeEnum.PreProvisionedVMR
                };
            }
        }



        /// <summary>
        /// Clearing the override makes MeetingEntrypoint return the regular entrypoint again;
        /// BasicMeetingType keeps the VMR type set earlier.
        /// </summary>
        public void RemoveSpecialJoinEntryPoint()
		{
            this.VmrMeetingEntrypoint = null;
		}

    }



    public static class CoreMeetingHelper
    {
        /// <summary>
        /// Except yields distinct elements by Equals and GetHashCode, so old [A, B, B] against new
        /// [A] returns [B].
        /// </summary>
        public static List<T> GetRemoved<T>(this List<T>? iOld, List<T>? iNew)
        {
            return iOld.Except(iNew).ToList();
        }

        public static List<T> GetAdded<T>(this List<T>? iOld, List<T>? iNew)
        {
            return iNew.Except(iOld).ToList();
        }

        public static List<MeetingEntrypoint> MeetingEntrypoints_getChanged(List<MeetingEntrypoint>? iOld, List<MeetingEntrypoint>? iNew)
        {
            // Pairs every old item with every new one, so the cost is old count times new count.
            // For each pair that Equals matches but IsIdentical does not, it returns the new item.
            return iOld.SelectMany(o => iNew, (o, n) => new { o = o, n = n }).
                        Where(a => a.n.Equals(a.o) && !a.n.IsIdentical(a.o)).
                        Select(a => a.n).
                        ToList();
        }

        public static List<ExternalMeetingidentifier> Externalmeetingidentifier_getChanged(this List<ExternalMeetingidentifier>? iOld, List<ExternalMeetingidentifier>? iNew)
        {
            return iOld.SelectMany(o => iNew, (o, n) => new { o = o, n = n }).
                        Where(a => a.n.Equals(a.o) && !a.n.isIdentical(a.o)).
                        Select(a => a.n).
                        ToList();
        }

        public static MeetingEntrypoint? Get_main_entrypoint(Engine engine, CoreMeeting meeting)
        {
            // Returns the effective entrypoint, so a set VMR entrypoint wins, or null for a null
            // meeting.
            return meeting?.MeetingEntrypoint;
        }

        public static MeetingEntrypoint? CreateEntrypointFromMatches(MatchingResult? result)
        {
            // Always builds a new entrypoint from the match with the lowest Priority; a null
            // result or a null match list passes null to the constructor.
            return new MeetingEntrypoint(result?.Matchingresults?.MinBy(m => m.Priority));
        }
    }
}
