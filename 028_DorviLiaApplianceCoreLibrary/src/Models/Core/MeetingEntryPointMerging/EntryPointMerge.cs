/*
 * Merges one participant's reported meeting entry point into a list that holds a single truth item
 * (blank alias) plus one item per participant alias. Merge runs the list merge and then returns
 * the truth item from the result. Apart from the first insert, the list passed in is changed in
 * place and returned. Five special cases are tested in a fixed order, and the first that matches
 * rewrites the list and ends the merge. Otherwise the participant's item is replaced and a new
 * truth is voted field by field from the participant items.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DorviLia.Appliance.Core.Library.Models.Core.MeetingEntryPointMerging
{
    public class EntryPointMerge
    {
        /// <summary>
        /// Throws, through GetTruthFromList, when existingData is null or has no truth item.
        /// </summary>
        public MeetingParticipantEntryPoint Merge(List<MeetingParticipantEntryPoint> existingData, MeetingParticipantEntryPoint participantEntrypoint)
        {
            List<MeetingParticipantEntryPoint> mergedList = MergeAndReturnNewListOfEntrypoints(existingData, participantEntrypoint);
            return GetTruthFromList(mergedList);
        }

        /// <summary>
        /// A null list is not treated as empty, because null?.Count is null and not 0, so the first
        /// check below then throws on it.
        /// </summary>
        public List<MeetingParticipantEntryPoint> MergeAndReturnNewListOfEntrypoints(List<MeetingParticipantEntryPoint> existingData, MeetingParticipantEntryPoint participantEntrypoint)
        {
            // No data, just insert the data and return the data inserted, because this is the first bit of data inserted, so it will be both the truth and participant item.
            if (existingData?.Count == 0)
            {
                // The new list holds a truth clone and the incoming object itself, so later
                // changes to that object also change the stored participant item.
                return CreateParticipantAsTruth(participantEntrypoint);
            }

            // Each check changes the list itself when it returns true, so the order decides which
            // rule wins when several could apply.
            if (WasMeetingtypeChangedFromNothingToSomething(existingData, participantEntrypoint))
            {
                //Has been handled
                return existingData;
            }

            if (WasMeetingtypeChangedFromSomethingToSomethingElse(existingData, participantEntrypoint))
            {
                //Has been handled
                return existingData;
            }

            if (WasMeetingtypeChangedFromSomethingToLocalMeeting(existingData, participantEntrypoint))
            {
                //Has been handled
                return existingData;
            }

            if (WasDorviliatokenMerge(existingData, participantEntrypoint))
            {
                //Has been handled
                return existingData;
            }

            if (WasAllParticipantHasBeenBlanked(existingData, participantEntrypoint))
            {
                //Has been handled
                return existingData;
            }

            // There is already data, just update the participant based data
            ReplaceParticipant(existingData, participantEntrypoint);

            // There is already data, just update the truth based on the avareage truth percentage, height matching value is accepted as truth.
            MeetingParticipantEntryPoint newTruth = CreateNewTruthBasedOnPercentageOfData(existingData);
            // The truth is rebuilt after the participant is replaced, so the vote already counts
            // the new values.
            ReplaceTruth(existingData, newTruth);

            // Returns the merged data
            return existingData;
        }

        /// <summary>
        /// An unclassified truth is replaced in full by a clone of an incoming item that carries a
        /// classified meeting type.
        /// </summary>
        private bool WasMeetingtypeChangedFromNothingToSomething(List<MeetingParticipantEntryPoint> existingData, MeetingParticipantEntryPoint participantEntrypoint)
        {
            MeetingParticipantEntryPoint truth = GetTruthFromList(existingData);

            if (truth.IsMeetingtypeSomething == false && participantEntrypoint.IsMeetingtypeSomething == true)
            {
                ReplaceTruth(existingData, participantEntrypoint.MakeCloneAsTruth());
                ReplaceParticipant(existingData, participantEntrypoint);
                return true;
            }

            return false;
        }

        /// <summary>
        /// When both types are classified but differ, the newest report wins outright and no vote
        /// is taken.
        /// </summary>
        private bool WasMeetingtypeChangedFromSomethingToSomethingElse(List<MeetingParticipantEntryPoint> existingData, MeetingParticipantEntryPoint participantEntrypoint)
        {
            MeetingParticipantEntryPoint truth = GetTruthFromList(existingData);
            if (truth.IsMeetingtypeSomething == true && participantEntrypoint.IsMeetingtypeSomething == true && truth.basicmeetingtype != participantEntrypoint.basicmeetingtype)
            {
                ReplaceTruth(existingData, participantEntrypoint.MakeCloneAsTruth());
                ReplaceParticipant(existingData, participantEntrypoint);
                return true;
            }

            return false;
        }

        /// <summary>
        /// A report of LocalMeeting replaces a classified truth, except when the truth is one of
        /// the token types named in IsJoinManagedVmr, which are kept.
        /// </summary>
        private bool WasMeetingtypeChangedFromSomethingToLocalMeeting(List<MeetingParticipantEntryPoint> existingData, MeetingParticipantEntryPoint participantEntrypoint)
        {
            MeetingParticipantEntryPoint truth = GetTruthFromList(existingData);
            if (truth.IsMeetingtypeSomething == true && !IsJoinManagedVmr(truth.basicmeetingtype) && participantEntrypoint.basicmeetingtype == Basicmeetingtype.BasicmeetingtypeEnum.LocalMeeting)
            {
                ReplaceTruth(existingData, participantEntrypoint.MakeCloneAsTruth());
                ReplaceParticipant(existingData, participantEntrypoint);
                return true;
            }

            return false;
        }

        private static bool IsJoinManagedVmr(Basicmeetingtype.BasicmeetingtypeEnum basicMeetingType)
        {
            return
                    basicMeetingType == Basicmeetingtype.BasicmeetingtypeEnum.DorviLiaFreeToken ||
                    basicMeetingType == Basicmeetingtype.BasicmeetingtypeEnum.DorviLiaPremiumToken;
        }

        /// <summary>
        /// Token-only reports, with a token URI and no video fields, change only the truth's
        /// dorviliatokenuri, editing the truth object in place instead of cloning it. All other
        /// truth fields stay as they were.
        /// </summary>
        private bool WasDorviliatokenMerge(List<MeetingParticipantEntryPoint> existingData, MeetingParticipantEntryPoint participantEntrypoint)
        {
            MeetingParticipantEntryPoint truth = GetTruthFromList(existingData);
            if (!string.IsNullOrWhiteSpace(participantEntrypoint.dorviliatokenuri) && participantEntrypoint.HasVideoInfo == false && truth.dorviliatokenuri != participantEntrypoint.dorviliatokenuri)
            {
                truth.dorviliatokenuri = participantEntrypoint.dorviliatokenuri;

                //Upsert
                ReplaceParticipant(existingData, participantEntrypoint);

                return true;
            }

            return false;
        }

        /// <summary>
        /// This check is reached only after the first check failed, so if no item in the list is
        /// classified, the incoming item is unclassified too and simply becomes the truth.
        /// </summary>
        private bool WasAllParticipantHasBeenBlanked(List<MeetingParticipantEntryPoint> existingData, MeetingParticipantEntryPoint participantEntrypoint)
        {
            MeetingParticipantEntryPoint truth = GetTruthFromList(existingData);
            if (!existingData.Any(e => e.IsMeetingtypeSomething))
            {
                ReplaceTruth(existingData, participantEntrypoint.MakeCloneAsTruth());
                ReplaceParticipant(existingData, participantEntrypoint);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Every truth item is removed before the new one is appended, which keeps exactly one
        /// truth item in the list.
        /// </summary>
        private void ReplaceTruth(List<MeetingParticipantEntryPoint> existingData, MeetingParticipantEntryPoint newTruth)
        {
            existingData.RemoveAll(d => d.IsTruth);
            existingData.Add(newTruth);
        }

        private void ReplaceParticipant(List<MeetingParticipantEntryPoint> existingData, MeetingParticipantEntryPoint newParticipantItem)
        {
            // Aliases are compared with case-sensitive string equality. The replaced item moves to
            // the end of the list.
            existingData.RemoveAll(d => d.participantalias == newParticipantItem.participantalias);
            existingData.Add(newParticipantItem);
        }

        private List<MeetingParticipantEntryPoint> CreateParticipantAsTruth(MeetingParticipantEntryPoint participantEntrypoint)
        {
            return new List<MeetingParticipantEntryPoint>()
            {
                participantEntrypoint.MakeCloneAsTruth(),
                participantEntrypoint
            };
        }

        /// <summary>
        /// Returns the first item marked as truth and throws a plain Exception when the list is
        /// null or has none.
        /// </summary>
        public static MeetingParticipantEntryPoint GetTruthFromList(List<MeetingParticipantEntryPoint> entrypointItems)
        {
            if (entrypointItems == null)
            {
                throw new Exception("Can not return the meeting entrypoints truth item, since the list was null.");
            }

            // Get the truth value, or throw an exception
            MeetingParticipantEntryPoint truthValue = entrypointItems.Where(i => i.IsTruth).FirstOrDefault();
            if (truthValue == null)
            {
                throw new Exception("Can not return the meeting entrypoints truth item, since the list did not contain any items that was marked as IsTruth.");
            }

            return truthValue;
        }

        private MeetingParticipantEntryPoint CreateNewTruthBasedOnPercentageOfData(List<MeetingParticipantEntryPoint> existingData)
        {
            MeetingParticipantEntryPoint baseTruth = GetTruthFromList(existingData);
            MeetingParticipantEntryPoint newTruth = baseTruth.MakeCloneAsTruth();

            // Except uses the type's default equality, which is reference equality here, so only
            // the base truth object itself is left out of the vote.
            List<MeetingParticipantEntryPoint> participantItems = existingData.Except(
                new[] { baseTruth })
                .ToList();

            // Change value only if it is different from empty string of ours
            newTruth.uri = GetMajorityValue(participantItems, x => x.uri) ?? baseTruth.uri;
            newTruth.videoconferenceid = GetMajorityValue(participantItems, x => x.videoconferenceid) ?? baseTruth.videoconferenceid;
            newTruth.videoconferencepassword = GetMajorityValue(participantItems, x => x.videoconferencepassword) ?? baseTruth.videoconferencepassword;
            newTruth.url = GetMajorityValue(participantItems, x => x.url) ?? baseTruth.url;
            newTruth.meetingid = GetMajorityValue(participantItems, x => x.meetingid) ?? baseTruth.meetingid;
            newTruth.meetingpassword = GetMajorityValue(participantItems, x => x.meetingpassword) ?? baseTruth.meetingpassword;
            newTruth.dorviliatokenuri = GetMajorityValue(participantItems, x => x.dorviliatokenuri) ?? baseTruth.dorviliatokenuri;

            return newTruth;
        }

        /// <summary>
        /// A value wins when at least ceil(n * 0.5) items hold it, where n counts every item, empty
        /// ones included. For "a","a","" n=3 and 2 are needed, so "a" wins. For "a","b","" nothing
        /// wins and null is returned. For "a","a","b","b" both reach 2, and the stable sort keeps
        /// "a", seen first. An empty list returns null.
        /// </summary>
        private string GetMajorityValue(List<MeetingParticipantEntryPoint> existingData, Func<MeetingParticipantEntryPoint, string> propertySelector)
        {
            var values = new List<string>();
            foreach (var item in existingData)
            {
                string value = propertySelector(item); // Access dynamic property value
                values.Add(value);
            }

            float minMajority = 0.5f;
            float count = values.Count;
            int minCount = (int)Math.Ceiling(count * minMajority);

            return values
                .Where(s => !string.IsNullOrEmpty(s))
                .GroupBy(s => s)
                .Where(g => g.Count() >= minCount)
                .OrderByDescending(g => g.Count())
                .Select(g => g.Key)
                .FirstOrDefault();
        }
    }
}
