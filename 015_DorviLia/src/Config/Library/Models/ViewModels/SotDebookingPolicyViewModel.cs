/*
 * Extends the common policy fields with two minute counts and two flags; none of these added
 * properties carries a validation attribute.
 */
using DorviLia.Appliance.Core.Library.Validation;

namespace DorviLia.Config.Library.Models.ViewModels
{
	public class SotDebookingPolicyViewModel : PolicyBase
	{
		public int waitForWarningMinutes { get; set; }

		public bool sendUnbookWarningToOrganizer { get; set; }

		public int waitForDebookMinutes { get; set; }

		public bool debookUnusedRooms { get; set; }
	}
}
