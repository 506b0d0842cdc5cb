/*
 * Holds authorization ticket data: a fixed control key and a list of role names. It has no
 * behavior of its own; callers fill UserRoles and read the key.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Configuration;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using DorviLia.ConferenceControl.Models.User;
using DorviLia.ConferenceControl.Models.Config;
using LazyCache;
using DorviLia.Appliance.Core.Library.Connect;
using DorviLia.ConferenceControl.CoreBridge;
using DorviLia.ConferenceControl.CoreBridge.CoreDBbridge;
using DorviLia.ConferenceControl.Controllers;
using DorviLia.Core.Library.Log;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.Models.Core;
using DorviLia.ConferenceControl.CoreBridge.CoreDBbridge.Models;
using DorviLia.ConferenceControl.Helpers;
using Microsoft.IdentityModel.Tokens;
using DorviLia.Appliance.Core.Library.Models.Core.Matching;
using DorviLia.Appliance.Core.Library.Models.Core.Basicmeetingtype;
using DorviLia.Core.Library.Log.ModernLog;
using Microsoft.Extensions.Logging;

namespace DorviLia.ConferenceControl.Authorization
{
    public class AuthTicket
    {
        /// <summary>
        /// This is get-only with an initializer, so every instance returns the same literal and no
        /// caller can replace it.
        /// </summary>
        public String AuthTicketControlKey { get; } = "<auth-ticket-control-key>";
        /// <summary>
        /// This starts as an empty list, not null. The public setter lets a caller swap in another
        /// list, including null.
        /// </summary>
        public List<String> UserRoles { get; set; } = new List<String>();
    }
}
