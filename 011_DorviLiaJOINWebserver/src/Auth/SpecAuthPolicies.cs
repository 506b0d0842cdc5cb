/*
 * String constants for user role values and for the policy names endpoints refer to, such as
 * PolicyName.Macro.
 */
namespace DorviLia.JOIN.Webserver.Auth
{
    public static class EWSEmulatorUserRole
    {
        public const string Poly = "Poly";
        public const string Cisco = "Cisco";
    }

    public static class PolicyName
    {
        public const string EWS = "ews";
        public const string Macro = "macro";
    }
}
