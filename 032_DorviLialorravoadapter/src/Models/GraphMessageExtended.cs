/*
 * Adds a mailbox type to GraphMessage; LorraVoReadyData fills it from the row's event subtype.
 */
using DorviLia.Appliance.Core.Library.Models;
using DorviLia.Core.Library.Models.CDR;

namespace DorviLia.lorravoadapter.Models;

public class GraphMessageExtended : GraphMessage, IData
{
    public string MailboxType { get; set; }
}
