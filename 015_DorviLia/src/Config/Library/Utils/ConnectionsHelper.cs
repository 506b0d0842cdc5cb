using Newtonsoft.Json;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Config.Models;
using DorviLia.Config.Library.Models.Connections;
using DorviLia.Config.Library.Models.ViewModels;

namespace DorviLia.Config.Library.Utils
{
  /// <summary>
  /// Converts the stored connections JSON to and from typed connection objects.
  /// </summary>
  public static class ConnectionsHelper
  {
    /// <summary>
    /// Keeps a single GatewayCloudService entry. When no entry exists, the new connection is added.
    /// An existing entry is replaced unless the new connection's GatewayType is "self-hosted" or
    /// "partner cloud"; in that case the existing entry is kept and the new one is not added.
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
      
      // Null collections are replaced with empty ones, so the serialized connection carries empty
      // values instead of nulls.
      if(connection.GatewayClouds == null)
      {
        connection.GatewayClouds = new List<DorviLia.DalroTra.Models.GatewayCloudUserDetail>();
      }
      if(connection.GatewaySecurity == null)
      {
        connection.GatewaySecurity = new DorviLia.DalroTra.Models.SynergyCloudSecurity();
      }

      // Find returns the first match, so only one existing gateway entry is ever replaced.
      Connection conn = connections.Find(c => c.ConnectionType == ConnectionType.GatewayCloudService);
      if (conn == null)
      {

        connections.Add(connection);
      }
      else
      {
        // A null GatewayType matches neither name, so it replaces the existing entry.
        var type = connection.GatewayType?.ToLower();
        if (type != "self-hosted" && type != "partner cloud")
        {
          connections.Remove(conn);
          connections.Add(connection);
        }
      }

      return connections;
    }
    
    /// <summary>
    /// Returns each entry as the subclass for its ConnectionType. The result is grouped in the
    /// order below (calendar, MCU, VCS, Webex, gateway, manifest), not in the stored order. Empty,
    /// whitespace or "" gives an empty list.
    /// </summary>
    public static List<Connection> GetConnections(string configValue)
    {
      var connections = new List<Connection>();

      // "" is the JSON empty string held by an unset value.
      if (string.IsNullOrWhiteSpace(configValue) || configValue == @"""""")
      {
        return connections;
      }

      var genericConnections = JsonConvert.DeserializeObject<List<Connection>>(configValue);
      int[] excludedTypes = new int[] { (int)ConnectionType.GatewayPartnerCloud, (int)ConnectionType.GatewaySelfHosted, (int)ConnectionType.SiemensCorelink, (int)ConnectionType.Mate, (int)ConnectionType.HidorSec };
      // Exclude connection types that are not supported in this method
      if (genericConnections != null)
      {
        // Excluded types are removed before the allowed-type check, so they are dropped silently
        // and never throw.
        genericConnections = genericConnections.Where(c => !excludedTypes.Contains((int)c.ConnectionType)).ToList();
      }

      // Ldap and Smtp pass this check, but none of the groups below collects them, so they are
      // left out of the result.
      if (genericConnections != null && genericConnections.Any(c =>
            c.ConnectionType != ConnectionType.Ldap &&
            c.ConnectionType != ConnectionType.CiscoMeetingServer &&
            c.ConnectionType != ConnectionType.ExchangeCalendar &&
            c.ConnectionType != ConnectionType.O365Calendar &&
            c.ConnectionType != ConnectionType.GoogleCalendar &&
            c.ConnectionType != ConnectionType.WindowsCalendar &&
            c.ConnectionType != ConnectionType.Http &&
            c.ConnectionType != ConnectionType.Smtp &&
            c.ConnectionType != ConnectionType.CiscoVCS &&
            c.ConnectionType != ConnectionType.CiscoTMS &&
            c.ConnectionType != ConnectionType.WebExMeeting &&
            c.ConnectionType != ConnectionType.ExternalWebexMotSql &&
            c.ConnectionType != ConnectionType.FedRampWebExMeeting &&
            c.ConnectionType != ConnectionType.GatewayCloudService &&
            c.ConnectionType != ConnectionType.WebExManifestLogin &&
            c.ConnectionType != ConnectionType.WebExManifestCateringAndBos &&
            c.ConnectionType != ConnectionType.AzureEntraId))
      {
        throw new Exception("Unexpected connection type");
      }

      if (genericConnections != null)
      {
        // The whole value is parsed once per model type. The Where keeps only entries whose type
        // matches that model, which discards entries read into the wrong shape.
        var calendarConnections = JsonConvert.DeserializeObject<List<CalendarConnectionTypeViewModel>>(configValue);
        connections.AddRange(calendarConnections
                    .Where(c => c.ConnectionType == ConnectionType.O365Calendar ||
                     c.ConnectionType == ConnectionType.GoogleCalendar ||
                     c.ConnectionType == ConnectionType.ExchangeCalendar ||
                     c.ConnectionType == ConnectionType.WindowsCalendar ||
                     c.ConnectionType == ConnectionType.Http ||
                     c.ConnectionType == ConnectionType.AzureEntraId));

        var mcuconnections = JsonConvert.DeserializeObject<List<MCU>>(configValue);
        connections.AddRange(mcuconnections
                    .Where(c => c.ConnectionType == ConnectionType.CiscoTMS || c.ConnectionType == ConnectionType.CiscoMeetingServer));

        var cisconconnections = JsonConvert.DeserializeObject<List<CiscoVCS>>(configValue);
        connections.AddRange(cisconconnections
                    .Where(c => c.ConnectionType == ConnectionType.CiscoVCS));

        var webexconnections = JsonConvert.DeserializeObject<List<WebexConnection>>(configValue);
        connections.AddRange(webexconnections
                    .Where(m => m.ConnectionType == ConnectionType.ExternalWebexMotSql));

        var webexconnectionsv2 = JsonConvert.DeserializeObject<List<WebexConnectionv2>>(configValue);
        connections.AddRange(webexconnectionsv2
                    .Where(m => m.ConnectionType == ConnectionType.WebExMeeting));
        
        var fedrampwebexconnections = JsonConvert.DeserializeObject<List<fedRAMPWebexConnection>>(configValue);
        connections.AddRange(fedrampwebexconnections
                    .Where(m => m.ConnectionType == ConnectionType.FedRampWebExMeeting));

        var gatewaycloudconnection = JsonConvert.DeserializeObject<List<GatewayCloudConnection>>(configValue);
        connections.AddRange(gatewaycloudconnection
                    .Where(g => g.ConnectionType == ConnectionType.GatewayCloudService));

        var webexmanifestconnections = JsonConvert.DeserializeObject<List<WebexManifestConnection>>(configValue);
        connections.AddRange(webexmanifestconnections
                    .Where(g => g.ConnectionType == ConnectionType.WebExManifestLogin || 
                           g.ConnectionType == ConnectionType.WebExManifestCateringAndBos));

      }

      return connections;
    }
    
    
    /// <summary>
    /// Marks the bridge as default only when exactly one CiscoTMS or CiscoMeetingServer entry
    /// exists. With zero or several, none is changed. The output is rebuilt from GetConnections, so
    /// anything it drops is also absent here.
    /// </summary>
    public static string ForceDefaultMCU(string configValue)
    {
      var connections = ConnectionsHelper.GetConnections(configValue);
      if(connections.Count(m=> m.ConnectionType == ConnectionType.CiscoTMS || m.ConnectionType == ConnectionType.CiscoMeetingServer) == 1)
      {
        var mcu = connections.First(m=> m.ConnectionType == ConnectionType.CiscoTMS || m.ConnectionType == ConnectionType.CiscoMeetingServer) as MCU;
        if(mcu.isDefault == false)
        {
          mcu.isDefault = true;
        }
      }
      return JsonConvert.SerializeObject(connections);
    }
    
  }
}
