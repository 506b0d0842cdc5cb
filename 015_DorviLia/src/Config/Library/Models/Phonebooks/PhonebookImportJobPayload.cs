/*
 * Names the target phonebook, the rows to import, marked with ValidateObject, and whether the
 * existing phonebook is wiped first.
 */
using System.Collections.Generic;
using DorviLia.Appliance.Core.Library.Validation;

namespace DorviLia.Config.Library.Models.Phonebooks
{
    public class PhonebookImportJobPayload
    {
        public int PhonebookId { get; set; }
        
        [ValidateObject]
        public List<ImportRow> Rows { get; set; }

        public bool WipeExistingPhonebook { get; set; }
    }
}
