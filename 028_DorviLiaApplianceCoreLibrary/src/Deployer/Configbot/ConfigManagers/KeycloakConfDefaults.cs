/*
 * Holds default lines of a Keycloak configuration file as strings. Each starts with '#', which
 * that file format treats as a comment, so each line is present but inactive. Most are key=value
 * pairs. The password and database host lines end at '=' with no value, and the relative-path line
 * has no '=' at all.
 */
namespace DorviLia.Appliance.Core.Library.Deployer.Configbot.ConfigManagers;

internal static class KeycloakConfDefaults
{
    internal const string defHttpEnabled = "#http-enabled=false";
    internal const string defHttpHost = "#http-host=0.0.0.0";
    internal const string defHttpPort = "#http-port=8080";
    internal const string defHttpRelativePath = "#http-relative-path";
    internal const string defProxy = "#proxy=none";
    internal const string defHttpsClient = "#https-client-auth=none";
    internal const string defHostname = "#hostname=myhostname";
    internal const string defHostnameBackchannelDynamic = "#hostname-backchannel-dynamic=false";
    internal const string defHostnamePath = "#hostname-path=keycloak";
    internal const string defDbVendor = "#db=postgres";
    internal const string defDbPassword = "#db-password=";
    internal const string defDbUsername = "#db-username=keycloak";
    internal const string defDbUrlHost = "#db-url-host=";
}
