/*
 * Decides whether a SIP URI belongs to Connect by matching it against prefixes taken from
 * ConnectUriHelper, which are read once in the constructor.
 */
using DorviLia.Appliance.Core.Library.Helpers.Text;
using DorviLia.FC.Library.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DorviLia.FC.Library.Models;

public class ConnectSipUriWhitelister
{
   private readonly List<string> _whitelistSipurisMustStartWith;
   private readonly ConnectUriHelper _connectUriHelper;

   public ConnectSipUriWhitelister(ConnectUriHelper connectUriHelper)
   {
      _connectUriHelper = connectUriHelper;
      // Every dot is removed from each pattern, not only the trailing one. Changes to
      // ConnectUriHelper's list after construction are not seen.
      _whitelistSipurisMustStartWith = _connectUriHelper.GetAllConnectSipUris().Select(u => u.SipUriStartsWith.Replace(".", "")).ToList();
   }

   public bool IsWhitelisted(string sipuri, bool throwIfNotValidUri = false)
   {
      if (string.IsNullOrEmpty(sipuri))
         return false;

      // Connect options are stripped before washing, so only the bare URI is tested;
      // throwIfNotValidUri is passed through to UriHelper.Wash.
      string uriWashed = UriHelper.Wash(_connectUriHelper.RemoveConnectOptions(sipuri), throwIfNotValidUri).ToLower();

      foreach (var whitelistStartsWith in _whitelistSipurisMustStartWith)
      {
         if (uriWashed.StartsWith(whitelistStartsWith))
         {
            return true;
         }
      }

      return false;
   }

}
