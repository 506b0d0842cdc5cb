/*
 * PolicyBase extension holding two minute counts and two switches, for a warning step and a
 * debooking step.
 */
namespace DorviLia.Appliance.Core.Library.Config.Models
{
	public class SotDebookingPolicyViewModel : PolicyBase
	{
		public int waitForWarningMinutes { get; set; }
		public bool sendUnbookWarningToOrganizer { get; set; }
		public int waitForDebookMinutes { get; set; }
		public bool debookUnusedRooms { get; set; }
	}
}
