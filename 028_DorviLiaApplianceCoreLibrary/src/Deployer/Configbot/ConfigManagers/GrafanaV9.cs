namespace DorviLia.Appliance.Core.Library.Deployer.Configbot.ConfigManagers;

/// <summary>
/// The grafana.ini template for Grafana 9, behind nginx at https://%OWN_IP%/insight/. GrafanaConf fills
/// in the tokens (address, secret key, and the Keycloak client secret and realm). With Keycloak on,
/// sign-in goes through the DorviLiaAnalyze client of the Keycloak realm instead of the login form.
/// </summary>
public static class GrafanaV9
{
    private const string Base = @"[server]
protocol = http
http_addr = 127.0.0.1
http_port = 3000
domain = %OWN_IP%
root_url = https://%OWN_IP%/insight/

[security]
secret_key = %SECRET_KEY%

[users]
allow_sign_up = false

[analytics]
reporting_enabled = false
check_for_updates = false
";

    private const string Keycloak = @"
[auth]
disable_login_form = true

[auth.generic_oauth]
enabled = true
name = Keycloak
allow_sign_up = true
client_id = DorviLiaAnalyze
client_secret = %CLIENT_SECRET%
scopes = openid email profile
auth_url = https://%OWN_IP%/keycloak/realms/%KEYCLOAK_REALM%/protocol/openid-connect/auth
token_url = https://%OWN_IP%/keycloak/realms/%KEYCLOAK_REALM%/protocol/openid-connect/token
api_url = https://%OWN_IP%/keycloak/realms/%KEYCLOAK_REALM%/protocol/openid-connect/userinfo
";

    public static string GetConfig(bool keycloakOn) => keycloakOn ? Base + Keycloak : Base;
}
