/*
 * Supplies a fixed set of heartbeat settings as configuration key/value pairs under the
 * "heartbeat:" prefix, returning a new dictionary on each call.
 */
namespace DorviLia.FC.ProvisioningAPI.Helpers;

public static class HeartbeatHelper
{
    public static Dictionary<string, string> GetHeartBeatConfig()
    {
        return new Dictionary<string, string>
        {
            { "heartbeat:ServiceId", "d5c61ede-013b-4eef-b358-608926e69771" },
            { "heartbeat:Name", "Provisioning API" },
            { "heartbeat:Type", "fightclub_api" },
            { "heartbeat:Role", "master" },
            { "heartbeat:Version", "0.1_hard_coded" }
        };
    }
}
