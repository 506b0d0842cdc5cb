/*
 * Holds string constants naming two domain kinds: SIP domain and whitelist.
 */
namespace DorviLia.FC.Library.Models;

public static class DomainType
{
    public const string SipDomain = "SIP_DOMAIN";
    public const string Whitelist = "WHITELIST";
}
