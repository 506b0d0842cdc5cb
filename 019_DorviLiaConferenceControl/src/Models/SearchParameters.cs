using System;

namespace DorviLia.ConferenceControl.Models
{
    /// <summary>
    /// The query of api/Search: the term, which lists to search, the time window and the page.
    /// </summary>
    public class SearchParameters
    {
        public string SearchTerm { get; set; }
        public bool ActiveConferences { get; set; }
        public bool ScheduledConferences { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public int PageIndex { get; set; }
        public int PageSize { get; set; }
    }
}
