/*
 * Holds one page of an application: its ids, its title, a hidden flag that starts false, and its
 * config sections.
 */
using System.Collections.Generic;

namespace DorviLia.Config.Library.Models.DatabaseModels
{
    public class Page
    {
        public int ApplicationId { get; set; }
        public int PageId { get; set; }
        public string PageTitle { get; set; } = string.Empty;
        public bool isHidden { get; set; } = false;
        public List<ConfigSection> ConfigSections { get; set; } = new List<ConfigSection>();
    }
}
