/*
 * A flattened view of a call activity with its gateway call and tenant, used by
 * ActiveCallsessionFinder for matching. Setting Caller, EndpointDialUri, CommonDialUri or
 * UsedCommonDialUri recomputes the washed search fields at once. The order in which a mapper or
 * deserializer assigns them therefore does not matter: the last assignment leaves ActualDialedUri
 * and its search form consistent.
 */
using Newtonsoft.Json;
using DorviLia.Appliance.Core.Library.Helpers.Text;
using System;
using System.Collections.Generic;

namespace DorviLia.FC.Library.Models;
[System.Diagnostics.DebuggerDisplay("{Caller} --> {ActualDialedUri} - UsedCommonDialUri:{UsedCommonDialUri}")]

public class GatewaycallactivityWithTenantid
{
   private string _caller;

   private string _endpointDialUri;
   private string _commonDialUri;
   private bool _usedCommonDialUri;
   private string _actualDialedUri;

   public string TenantId { get; set; }

   
   public string GatewaycallId { get; set; }
   public string GatewaycallActivityId { get; set; }

     
   public string Caller
   {
      get { return _caller; }
      set
      {
         _caller = value;
         CallerForSearch = UriHelper.WashForSearch(_caller);
      }
   }

   public string EndpointDialUri
   {
      get { return _endpointDialUri; }
      set
      {
         _endpointDialUri = value;
         SetActualDialedUri();
      }
   }

   public string CommonDialUri
   {
      get { return _commonDialUri; }
      set
      {
         _commonDialUri = value;
         SetActualDialedUri();
      }
   }

   public string MeetingUrl { get; set; }

   public virtual string MeetingTypeIdentifier { get; set; }

   public string MeetingId { get; set; }
   public bool UsedCommonDialUri
   {
      get { return _usedCommonDialUri; }
      set
      {
         _usedCommonDialUri = value;
         SetActualDialedUri();
      }
   }

   public string EndpointDisplayName { get; set; }

   public string Mediahostname { get; set; }

   public string SessionId { get; set; }

   /// <summary>
   /// Die tatsächlich Angerufene Sipuri enddet durch UsedCommonDialUri.
   /// </summary>
   public string ActualDialedUri { get { return _actualDialedUri; } set { } }

   /// <summary>
   /// Chooses CommonDialUri when UsedCommonDialUri is true and EndpointDialUri otherwise, then
   /// washes it without the domain. Example: if UsedCommonDialUri is set to true while
   /// CommonDialUri is still null, the actual URI is null until CommonDialUri is assigned.
   /// </summary>
   private void SetActualDialedUri()
   {

      if (UsedCommonDialUri)
      {
         _actualDialedUri = CommonDialUri;
      }
      else
      {
         _actualDialedUri = EndpointDialUri;
      }

      ActualDialedUriForSearch = UriHelper.WashForSearchWithoutDomain(_actualDialedUri);
   }

   /// <summary>
   /// Here only the Caller setter writes this; the protected setter also lets subclasses set it.
   /// </summary>
   public string CallerForSearch { get; protected set; }
   public string ActualDialedUriForSearch { get; protected set; }
   public DateTimeOffset? InitiatedAt { get; set; }
   public bool IsDualScreen { get; set; }

   public List<string> TenantsHavingSameCommonUri { get; set; }


   /// <summary>
   /// Pads the caller and the dialed URI to 50 characters so log lines line up.
   /// </summary>
   public override string ToString()
   {
      return $"{TextHelper.FixedWidthPadded(Caller, 50, ' ')} --> {TextHelper.FixedWidthPadded(ActualDialedUri, 50, ' ')} - UsedCommonDialUri:{UsedCommonDialUri}";
   }
}
