/*
 * Links a Graph connection id to the groups used for join-by-id.
 */
using DorviLia.Config.Library.Models.ViewModels;
using DorviLia.Validation;
using DorviLia.Appliance.Core.Library.Validation;
using System.Collections.Generic;
using System.Linq;

namespace DorviLia.Config.Library.Models.V2
{
    public class JoinByIdConfig
    {
        [StigInputValidation]
        public string GraphConnectionId { get; set; } = string.Empty;

        [ValidateObject]
        public List<GraphGroupViewModel> JoinByIdGroups { get; set; } = new();
        
        /// <summary>
        /// True only when there is at least one group and the id is not blank. For example, groups
        /// with an id of " " give false.
        /// </summary>
        public bool Configured => JoinByIdGroups.Any() && !string.IsNullOrWhiteSpace(GraphConnectionId);
    }
}
