/*
 * Lists appliance roles with explicit, non-sequential numbers, so each new role needs an unused
 * number and member order means nothing.
 */
namespace DorviLia.Appliance.Core.Library.Models.Appliances.Applianceroles;

public enum ApplianceroleEnum
{
    NO_ROLE = 1,
    BASE = 9999,
    CONFIG = 12,
    WEBSERVER = 13,
    DATABASE = 3,
    DATABASE_MASTER = 4,
    ENTERPRISE = 5,
    CONNECT_MEDIA = 10,
    CONNECT_MANAGEMENT = 8,
    KEYCLOAK_SERVER = 20,
    LOBBY_AUTO_ADMIT = 21,
    CONTROL = 22,
}
