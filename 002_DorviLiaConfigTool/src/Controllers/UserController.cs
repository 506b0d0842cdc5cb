/*
 * Records a login for the given username under "config" through SetLastlogin and returns the
 * DateTime? that call produces.
 */
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using DorviLia.Appliance.Core.Library.Security;

namespace DorviLia.ConfigTool.Controllers
{
    [Authorize(AuthenticationSchemes = "TokenAuthenticationScheme")]
    [Route("api/[controller]")]
    [ApiController]
    public class UserController : ControllerBase
    {
        private readonly SetLastlogin _setLastlogin;

        public UserController(SetLastlogin setLastlogin)
        {
            _setLastlogin = setLastlogin;
        }

        /// <summary>
        /// Though exposed as an HTTP GET, the action calls SetLastUserLogin rather than only
        /// reading a value.
        /// </summary>
        [HttpGet("lastlogin/{username}")]
        public DateTime? GetValueById(string username)
        {
            return _setLastlogin.SetLastUserLogin(username, "config");
        }
    }
}
