/*
 * Collapses conferences that share a non-empty ClusteredId into one conference per cluster, using
 * MeetingMerger for groups of two or more. Conferences without a ClusteredId pass through
 * unchanged and are listed after all cluster results.
 */
using DorviLia.ConferenceControl.Caching;
using DorviLia.ConferenceControl.Models;

namespace DorviLia.ConferenceControl.MeetingProcessing;

public class ClusteredConferencesMerger : IMeetingProcessor
{
    public ClusteredConferencesMerger(MeetingMerger meetingMerger, GeneratedIdCache generatedIdCache)
    {
        this.MeetingMerger = meetingMerger;
        this.GeneratedIdCache = generatedIdCache;
    }
        
    private MeetingMerger MeetingMerger { get; }
        
    private GeneratedIdCache GeneratedIdCache { get; }

    public Task<List<Conference>> Process(List<Conference> conferences, CancellationToken cancellationToken)
    {
        var result = new List<Conference>();
        result.AddRange(conferences.Where(x => !string.IsNullOrEmpty(x.ClusteredId)).GroupBy(x => x.ClusteredId).Select(x => this.MergeClusteredConference(x.ToList())));
        result.AddRange(conferences.Where(x => string.IsNullOrEmpty(x.ClusteredId)));
        return Task.FromResult(result);
    }
    
    private Conference MergeClusteredConference(List<Conference> conferences)
    {
        // MergeConferences rejects a single input, so a lone cluster member is cloned here
        // instead; it still gets an Id from GeneratedIdCache built from its own key, and Key is
        // set to match.
        if (conferences.Count == 1)
        {
            var conf = conferences[0].Clone();
            conf.Id = this.GeneratedIdCache.GetGeneratedConferenceId(conferences.Select(x => x.Key).ToList());
            conf.Key = conf.Id;
            return conf;
        }

        Conference mergedConference = this.MeetingMerger.MergeConferences(conferences.ToArray());
        return mergedConference;
    }
}
