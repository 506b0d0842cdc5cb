/*
 * Lists Donmordgud state triggers; zero, the enum default, is NOT_SET.
 */
namespace DorviLia.Appliance.Core.Library.Models.Appliances.Donmordgudstates;

public enum DonmordgudStateTriggerEnum
{
    NOT_SET = 0,

    SET_UPGRADE = 1,

    SET_ACTIVE = 2,

    SET_IDLE = 3,

    FORCE_DMG_SHUTDOWN = 4
}
