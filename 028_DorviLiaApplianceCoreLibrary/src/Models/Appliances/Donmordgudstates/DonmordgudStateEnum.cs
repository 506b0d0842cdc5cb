/*
 * Lists Donmordgud states numbered one to nine; NOT_SET is zero, the value an unassigned enum
 * field holds.
 */
namespace DorviLia.Appliance.Core.Library.Models.Appliances.Donmordgudstates;

public enum DonmordgudStateEnum
{
    NOT_SET = 0,

    DMG_INIT = 1,
    DMG_IDLE = 2,
    DMG_STANDBY = 3,
    DMG_ACTIVE = 4,
    DMG_PENDING_IDLE = 5,
    DMG_FAIL = 6,
    DMG_UPGRADING = 7,
    DMG_FORCE_SHUTDOWN = 8,
    DMG_STOPPED = 9,

}
