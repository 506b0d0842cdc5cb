/*
 * Defines an ASP.NET Core authorization requirement that carries no data. Implementing the
 * IAuthorizationRequirement marker interface lets a policy list it, and whether it succeeds is
 * decided by whatever handler is registered for this type.
 */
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
using Microsoft.AspNetCore.Authorization;

namespace DorviLia.ConferenceControl.Authorization
{
    public class EmptyRequirement : IAuthorizationRequirement
    {
        /// <summary>
        /// The constructor takes no arguments and sets nothing, so all instances are
        /// interchangeable and any check must live in a handler.
        /// </summary>
        public EmptyRequirement()
        {
        }
    }
}
