/*
 * Adapts the quick-connect matching Engine to IMatchingEngine. The wrapped engine matches each
 * text, and any non-null result gets its MeetingUrl from MeetingUrlCreator, built from the meeting
 * type, id, password and existing URL.
 */
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.Models;
using DorviLia.Appliance.Core.Library.Models.Core.Matching;
using DorviLia.FC.Library.Helpers;

namespace DorviLia.FC.Library.Models;

public class ConnectMatchingEngine : IMatchingEngine
{
   private readonly Engine _silentMatchingEngine;

   public ConnectMatchingEngine(ILoggerFactory loggerFactory)
   {
      _silentMatchingEngine = Engine.GetQuickConnectEngine(loggerFactory);
   }

   public MatchingresultItem MatchFromText(string text)
   {
      var _matchingResult = _silentMatchingEngine.MatchFromText(text);

      // A null result means no match and is returned unchanged.
      if (_matchingResult != null)
      {
         _matchingResult.MeetingUrl = MeetingUrlCreator.CreateUrlBasedOnMeetingTypeOnlyIfUrlIsMissing(_matchingResult.Basicmeetingtype.ToString(), _matchingResult.MeetingId, _matchingResult.MeetingPassword, _matchingResult.MeetingUrl);
      }

      return _matchingResult;
   }

}
