/*
 * Describes one application by its id, name and operating system, and holds its pages. The strings
 * and the page list start non-null.
 */
using System.Collections.Generic;

namespace DorviLia.Config.Library.Models.DatabaseModels
{
    public class Application
    {
        public int ApplicationId { get; set; }
        public string ApplicationName { get; set; } = string.Empty;
        public List<Page> Pages { get; set; } = new();
        public string OperatingSystem { get; set; } = string.Empty;
    }
}
