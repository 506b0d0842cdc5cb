/*
 * Adds a company name and a contact email, each limited to 2048 characters, with no email-format
 * check.
 */
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations;

namespace DorviLia.Config.Library.Models.ViewModels
{
    public class fedRAMPWebexConnection : WebexConnection
    {

        [StringLength(2048)]
        public string companyName { get; set; }
        [StringLength(2048)]
        public string contactEmail { get; set; }

    }
}
