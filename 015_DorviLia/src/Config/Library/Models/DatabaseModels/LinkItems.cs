/*
 * Links a config id, kept here as a string, to an application name and a page title.
 */
using System.Runtime.CompilerServices;

namespace DorviLia.Config.Library.Models.DatabaseModels
{
    public class LinkItems
    {
        public string ConfigId { get; set; } = string.Empty;
        public string ApplicationName { get; set; } = string.Empty;
        public string PageTitle { get; set; } = string.Empty;
    }
}
