/*
 * Turns the stored connections JSON into a list of typed Connection subclasses. Deserialization
 * runs once per concrete type over the same text, keeping only items whose ConnectionType fits
 * that type. The result is therefore grouped by type, not kept in input order: [gateway, graph]
 * comes back as [graph, gateway]. Before that, any type outside the allowed set makes the whole
 * parse throw. AddConnection and ForceDefaultMCU build on GetConnections, to merge in a gateway
 * connection or to mark a lone MCU as default.
 */
using Newtonsoft.Json;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Config.Models;
using DorviLia.Config.Library.Models.Connections;
using DorviLia.Config.Library.Models.ViewModels;

namespace DorviLia.Config.Library.Utils
{
  public static class ConnectionsHelper
  {
    /// <summary>
    /// Returns the parsed existing connections plus the given gateway connection, merged under the
    /// rule below. The input JSON itself is not changed.
    /// </summary>
    public static List<Connection> AddConnection(string connectionsJson, GatewayCloudConnection connection)
    {
      var connections = new List<Connection>();
      if (!string.IsNullOrEmpty(connectionsJson))
      {
        connections = GetConnections(connectionsJson);
      }
      else
      {
        connections = new List<Connection>();
      }
      
      // Null gateway collections are filled with empty instances, so the returned connection never
      // carries null here.
      if(connection.GatewayClouds == null)
      {
        connection.GatewayClouds = new List<DorviLia.DalroTra.Models.GatewayCloudUserDetail>();
      }
      if(connection.GatewaySecurity == null)
      {
        connection.GatewaySecurity = new DorviLia.DalroTra.Models.SynergyCloudSecurity();
      }

      // Only the first existing gateway is considered.
      Connection conn = connections.Find(c => c.ConnectionType == ConnectionType.GATEWAY);
      if (conn == null)
      {

        connections.Add(connection);
      }
      else
      {
        var type = connection.GatewayType?.ToLower();
        // The comparison ignores case. A new self-hosted or partner cloud gateway leaves an
        // existing gateway in place and is dropped. Any other type, null included, replaces it:
        // "Self-Hosted" keeps the old one, while "SaaS" swaps it out.
        if (type != "self-hosted" && type != "partner cloud")
        {
          connections.Remove(conn);
          connections.Add(connection);
        }
      }

      return connections;
    }
    
    /// <summary>
    /// An empty or whitespace value, or the two-character JSON empty string "", yields an empty
    /// list.
    /// </summary>
    public static List<Connection> GetConnections(string configValue)
    {
      var connections = new List<Connection>();

      if (string.IsNullOrWhiteSpace(configValue) || configValue == @"""""")
      {
        return connections;
      }

      var genericConnections = JsonConvert.DeserializeObject<List<Connection>>(configValue);
      // The five types once listed here (gateway partner cloud and self-hosted, Siemens Corelink,
      // Mate, HidorSec) have no member in this product's ConnectionType, so nothing is excluded.
      int[] excludedTypes = new int[] { };
      // Exclude connection types that are not supported in this method
      if (genericConnections != null)
      {
        // This filter runs before the allowed-type check, so a type added to excludedTypes would
        // be dropped quietly instead of throwing. The typed passes below re-read the raw JSON, not
        // this filtered list.
        genericConnections = genericConnections.Where(c => !excludedTypes.Contains((int)c.ConnectionType)).ToList();
      }

            // Fifteen types are allowed, and each is picked up by exactly one typed pass below. A
            // new type needs adding both here and to a pass. If it is only added here, it passes
            // the check but is missing from the result.
            if (genericConnections != null && genericConnections.Any(c =>
            c.ConnectionType != ConnectionType.CISCO_CMS &&
            c.ConnectionType != ConnectionType.EWS &&
            c.ConnectionType != ConnectionType.GRAPH &&
            c.ConnectionType != ConnectionType.GOOGLE &&
            c.ConnectionType != ConnectionType.US_GOV_L4_GRAPH &&
            c.ConnectionType != ConnectionType.US_GOV_L5_DOD_GRAPH &&
            c.ConnectionType != ConnectionType.CISCO_VCS &&
            c.ConnectionType != ConnectionType.CISCO_TMS &&
            c.ConnectionType != ConnectionType.CISCO_WEBEX_V2 &&
            c.ConnectionType != ConnectionType.CISCO_WEBEX &&
            c.ConnectionType != ConnectionType.CISCO_FEDRAMP_WEBEX &&
            c.ConnectionType != ConnectionType.GATEWAY &&
            c.ConnectionType != ConnectionType.CISCO_WEBEX_MANIFEST &&
            c.ConnectionType != ConnectionType.CISCO_FEDRAMP_MANIFEST &&
            c.ConnectionType != ConnectionType.GOOGLE_USER_ACCOUNT))
      {
        throw new Exception("Unexpected connection type");
      }

      if (genericConnections != null)
      {
        // Calendar passes come first and cover six types. Each pass deserializes the full array
        // into its own class and discards the entries of other types.
        var calendarConnections = JsonConvert.DeserializeObject<List<CalendarConnectionTypeViewModel>>(configValue);
        connections.AddRange(calendarConnections
                    .Where(c => c.ConnectionType == ConnectionType.GRAPH ||
                     c.ConnectionType == ConnectionType.GOOGLE ||
                     c.ConnectionType == ConnectionType.EWS ||
                     c.ConnectionType == ConnectionType.US_GOV_L4_GRAPH ||
                     c.ConnectionType == ConnectionType.US_GOV_L5_DOD_GRAPH ||
                     c.ConnectionType == ConnectionType.GOOGLE_USER_ACCOUNT));

        var mcuconnections = JsonConvert.DeserializeObject<List<MCU>>(configValue);
        connections.AddRange(mcuconnections
                    .Where(c => c.ConnectionType == ConnectionType.CISCO_TMS || c.ConnectionType == ConnectionType.CISCO_CMS));

        var cisconconnections = JsonConvert.DeserializeObject<List<CiscoVCS>>(configValue);
        connections.AddRange(cisconconnections
                    .Where(c => c.ConnectionType == ConnectionType.CISCO_VCS));

        var webexconnections = JsonConvert.DeserializeObject<List<WebexConnection>>(configValue);
        connections.AddRange(webexconnections
                    .Where(m => m.ConnectionType == ConnectionType.CISCO_WEBEX));

        var webexconnectionsv2 = JsonConvert.DeserializeObject<List<WebexConnectionv2>>(configValue);
        connections.AddRange(webexconnectionsv2
                    .Where(m => m.ConnectionType == ConnectionType.CISCO_WEBEX_V2));
        
        var fedrampwebexconnections = JsonConvert.DeserializeObject<List<fedRAMPWebexConnection>>(configValue);
        connections.AddRange(fedrampwebexconnections
                    .Where(m => m.ConnectionType == ConnectionType.CISCO_FEDRAMP_WEBEX));

        // A gateway connection comes back as a GatewayCloudConnection, the type AddConnection
        // works with.
        var gatewaycloudconnection = JsonConvert.DeserializeObject<List<GatewayCloudConnection>>(configValue);
        connections.AddRange(gatewaycloudconnection
                    .Where(g => g.ConnectionType == ConnectionType.GATEWAY));

        var webexmanifestconnections = JsonConvert.DeserializeObject<List<WebexManifestConnection>>(configValue);
        connections.AddRange(webexmanifestconnections
                    .Where(g => g.ConnectionType == ConnectionType.CISCO_WEBEX_MANIFEST || 
                           g.ConnectionType == ConnectionType.CISCO_FEDRAMP_MANIFEST));

      }

      return connections;
    }
    
    
    /// <summary>
    /// Exactly one TMS or CMS connection is marked as default. With zero or two or more, nothing
    /// changes. The output is reserialized from the regrouped list, so its order can differ from
    /// the input.
    /// </summary>
    public static string ForceDefaultMCU(string configValue)
    {
      var connections = ConnectionsHelper.GetConnections(configValue);
      if(connections.Count(m=> m.ConnectionType == ConnectionType.CISCO_TMS || m.ConnectionType == ConnectionType.CISCO_CMS) == 1)
      {
        // The MCU pass above builds these as MCU objects, so the cast holds for both types.
        var mcu = connections.First(m=> m.ConnectionType == ConnectionType.CISCO_TMS || m.ConnectionType == ConnectionType.CISCO_CMS) as MCU;
        if(mcu.isDefault == false)
        {
          mcu.isDefault = true;
        }
      }
      return JsonConvert.SerializeObject(connections);
    }
    
  }
}
