/*
 * Holds one page of calendar groups, a count and a next-link string, with no paging logic of its
 * own.
 */
using System.Collections.Generic;
using DorviLia.Config.Library.Models.ViewModels;

namespace DorviLia.Config.Library.Models.V2
{
    public class CalendarGroupPage
    {
        public IEnumerable<GraphGroupViewModel> CalendarGroups { get; set; }
        public int Count { get; set; }
        public string NextLink { get; set; }
    }
}
