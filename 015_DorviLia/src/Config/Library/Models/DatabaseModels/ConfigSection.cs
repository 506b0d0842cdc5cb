/*
 * Groups the config fields under a title with a freshness time. The title and the list start
 * non-null.
 */
using System;
using System.Collections.Generic;

namespace DorviLia.Config.Library.Models.DatabaseModels
{
    public class ConfigSection
    {
        public int ConfigSectionId { get; set; }
        public string Title { get; set; } = string.Empty;
        public List<Config> Configs { get; set; } = new List<Config>();
        public DateTime DataFreshness { get; set; }
    }
}
