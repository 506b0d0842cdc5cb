/*
 * Reads the user name that earlier request handling stored in HttpContext.Items under "UserName".
 * GetUsername returns it, or an empty string when absent. AuditLogin writes a success audit entry
 * for a control login, then records the user's last login under "CONTROL" and returns that call's
 * DateTime? result.
 */
using System;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using DorviLia.Appliance.Core.Library.Audit;
using DorviLia.Appliance.Core.Library.Security;
using DorviLia.ConferenceControl.Authentication;
using DorviLia.ConferenceControl.Filters;

namespace DorviLia.ConferenceControl.Controllers
{
    [Route("api/User")]
    [Produces("application/json")]
    [ErrorOnExceptionFilter]
    [AdminAuthorize]
    public class UserController : Controller
    {
        private readonly IAuditLogger _auditLogger;
        private readonly SetLastlogin _setLastlogin;

        public UserController(IAuditLogger auditLogger, SetLastlogin setLastlogin)
        {
            _auditLogger = auditLogger;
            _setLastlogin = setLastlogin;
        }
        [HttpGet]
        public string GetUsername()
        {
            string UserName = string.Empty;
            if (Request.HttpContext.Items["UserName"] != null)
            {
                UserName = (string)Request.HttpContext.Items["UserName"];
            }
            return UserName;
        }

        [HttpGet("AuditLogin")]
        public DateTime? AuditLogin()
        {
            // With no user name, no audit entry is written and nothing is recorded; the response
            // body is null.
            if (Request.HttpContext.Items["UserName"] != null)
            {
                string actionName = typeof(UserController).FullName + ".GetUsername";
                string UserName = (string)Request.HttpContext.Items["UserName"];
                // The audit is written before the last-login update, so a failure in
                // SetLastUserLogin still leaves the audit entry in place.
                _auditLogger.AuditSuccess(new AuditDetails(actionName, this.HttpContext, UserName, "Control Login"));

                return _setLastlogin.SetLastUserLogin(UserName, "CONTROL");
            }

            return null;
        }
    }
}
