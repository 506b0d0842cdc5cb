/*
 * Records a labelled configuration set with its published flag and its created, modified and
 * published times, plus who created it and where it was triggered from.
 */
using System;

namespace DorviLia.Config.Library.Models.DatabaseModels
{
    public class ConfigurationSet
    {
        public int ConfigurationSetId { get; set; }
        public string Label { get; set; } = string.Empty;
        public bool Published { get; set; }
        public DateTime Created { get; set; }
        public string CreatedBy { get; set; } = string.Empty;
        public DateTime LastPublished { get; set; }
        public DateTime LastModified { get; set; }
        public string TriggeredFrom { get; set; } = string.Empty;
    }
}
