using DorviLia.Appliance.Core.Library.Models;

namespace DorviLia.FC.Library.Models;


/// <summary>
/// Dies enthält eine einfache Filterregel zum Erkennen von von connect relevanten SIPuris.
/// </summary>
public class ConnectSipUriItem
{

   /// <param name="pattern">Muss mit Punkt am Ende geliefert werden!</param>
   public ConnectSipUriItem(string pattern, string connectMeetingType = null, bool isConnectGoSipUri = false, bool isDualScreen = false, bool isAdvancedDualScreen = false, bool isStaticMeeting = false)
   {
      // ConnectSipUriWhitelister strips every dot from this pattern before matching.
      SipUriStartsWith = pattern;
      IsConnectGoSipUri = isConnectGoSipUri;
      IsDualScreen = isDualScreen;
      IsAdvancedDualScreen = isAdvancedDualScreen;
      ConnectMeetingType = connectMeetingType;
      IsStaticMeeting = isStaticMeeting;
   }

   /// <summary>
   /// Muss mit . am Ende geliefert werden!
   /// </summary>
   public string SipUriStartsWith
   {
      get; private set;
   }

   public bool IsConnectGoSipUri
   {
      get; private set;
   }

   public bool IsDualScreen
   {
      get; private set;
   }

   public bool IsAdvancedDualScreen
   {
      get; private set;
   }

   public string ConnectMeetingType
   {
      get; private set;
   }

   public bool IsStaticMeeting
   {
      // Unlike the other properties, this setter is public, so the value can change after
      // construction.
      get; set;
   }

}
