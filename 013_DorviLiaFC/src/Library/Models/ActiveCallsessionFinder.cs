/*
 * Picks the one live call session that an incoming call belongs to, from a list of sessions with
 * tenant ids given once at construction. Find washes the caller and dialed URIs with the same
 * UriHelper routines that GatewaycallactivityWithTenantid uses for its precomputed search fields,
 * so plain string equality can compare them. With a usable caller it first requires a match on
 * both caller and dialed URI, then falls back to the dialed URI alone. Without a caller it goes
 * straight to the dialed-only search. Any ambiguous result yields null instead of a guess.
 */
using DorviLia.Appliance.Core.Library.Helpers.Text;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DorviLia.FC.Library.Models;

public class ActiveCallsessionFinder
{
  /// <summary>
  /// The constructor stores this reference and nothing here modifies it; a null or empty list makes
  /// every Find return null.
  /// </summary>
  private List<GatewaycallactivityWithTenantid> actualActiveCallsessions;


   public ActiveCallsessionFinder(List<GatewaycallactivityWithTenantid> actualActiveCallsessions)
   {
      this.actualActiveCallsessions = actualActiveCallsessions;
   }

   /// <summary>
   /// Die gewählte Sipuri wird zur Suche ohne die Domäne gesucht.
   /// </summary>
   /// <returns>null wenn nichts gefunden wird, sonst der Match</returns>
   public GatewaycallactivityWithTenantid Find(string callingEndpointSipUri, string dialedSipUri)
   {
      // Only dialedSipUri is mandatory; a null or blank caller is allowed and sends the search to
      // the dialed-only path.
      if (string.IsNullOrWhiteSpace(dialedSipUri))
      {
         throw new ArgumentException("dialedSipUri is required.", nameof(dialedSipUri));
      }

      if (actualActiveCallsessions == null || actualActiveCallsessions.Count == 0)
      {
         return null;
      }

      string callerForSearch = UriHelper.WashForSearch(callingEndpointSipUri);
      string dialedForSearchWithoutDomain = UriHelper.WashForSearchWithoutDomain(dialedSipUri);

      // A caller that washes to blank cannot be matched, so only the dialed URI is used.
      if (string.IsNullOrWhiteSpace(callerForSearch))
      {
         return FindBySingle(dialedForSearchWithoutDomain);
      }

      return FindByBoth(callerForSearch, dialedForSearchWithoutDomain);

   }

   private GatewaycallactivityWithTenantid FindByBoth(string callerForSearch, string dialedForSearchWithoutDomain)
   {
      // Zuerst beide Sipuris suchen, danach erst nur Dialed Uri suchen.

      var callsessionsByCalledAndDialedSipUri = FindByCalledAndDialedSipUri(callerForSearch, dialedForSearchWithoutDomain);
      // Exactly one session with this caller and dialed URI is a certain match. Two or more with
      // the same pair cannot be told apart, and in that case the dialed-only fallback is skipped.
      if (callsessionsByCalledAndDialedSipUri.Count == 1)
      {
         return callsessionsByCalledAndDialedSipUri.First();
      }
      else if (callsessionsByCalledAndDialedSipUri.Count > 0)
      {
         // Keine eindeutige Zuordnung möglich...
         return null;
      }


      // Wenn kein Match über CallerUri und EndpointDialUri gefunden werden konnte, wird nur die Dialed Uri verwendet...
      return FindBySingle(dialedForSearchWithoutDomain);
   }

   private GatewaycallactivityWithTenantid FindBySingle(string dialedForSearchWithoutDomain)
   {
      var callsessionsByOnlyDialedSipUri = GetCallsessionByOnlyDialedUri(dialedForSearchWithoutDomain);

      if (callsessionsByOnlyDialedSipUri.Count == 0)
      {
         return null;
      }
      else if (callsessionsByOnlyDialedSipUri.Count == 1)
      {
         return callsessionsByOnlyDialedSipUri.First();
      }

      // Prüfen, ob der Caller bei allen der gleiche ist. Wenn nicht, ist es kein eindeutiges Match.
      string callerFirst = callsessionsByOnlyDialedSipUri.First().CallerForSearch;
      // Several sessions dialed the same URI; they count as one party only when all share the same
      // non-blank washed caller. Example: three sessions from a@x dialing one room return the
      // newest, because the list is ordered by InitiatedAt descending. If one of them came from
      // b@x, the result is null.
      if (!string.IsNullOrWhiteSpace(callerFirst) && callsessionsByOnlyDialedSipUri.All(c => c.CallerForSearch == callerFirst))
      {
         return callsessionsByOnlyDialedSipUri.First();
      }

      return null;
   }

   private List<GatewaycallactivityWithTenantid> GetCallsessionByOnlyDialedUri(string dialedSipUriWashedWithoutDomain)
   {
      // Sessions with no actual dialed URI are excluded. The list is newest first, and sessions
      // with a null InitiatedAt sort last.
      return actualActiveCallsessions.Where(c => c.ActualDialedUri != null && c.ActualDialedUriForSearch == dialedSipUriWashedWithoutDomain).OrderByDescending(c => c.InitiatedAt).ToList();
   }

   private List<GatewaycallactivityWithTenantid> FindByCalledAndDialedSipUri(string callerForSearch, string dialedForSearchWithoutDomain)
   {
      // This list is unordered, unlike the dialed-only list; FindByBoth uses a row from it only
      // when it holds exactly one.
      return actualActiveCallsessions.Where(c => c.ActualDialedUri != null && c.Caller != null && c.ActualDialedUriForSearch == dialedForSearchWithoutDomain && c.CallerForSearch == callerForSearch).ToList();
   }
}
