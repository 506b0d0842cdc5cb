/*
 * Paging block of a Pexip list response: limit and offset, total count, and next and previous
 * links.
 */
namespace DorviLia.lorravo.Models.PexipDTOs
{
    public class Meta
    {
        public int limit { get; set; }
        public string next { get; set; }
        public int offset { get; set; }
        public string previous { get; set; }
        public int total_count { get; set; }
    }
}
