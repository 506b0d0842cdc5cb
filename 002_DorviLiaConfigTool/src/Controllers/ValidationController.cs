/*
 * Backs two client-side validations: whether an MCU can be deleted, judged by whether any VMR pool
 * in the stored configuration references it, and whether a submitted string is a base64 public key
 * in SubjectPublicKeyInfo form that RSA can import. Both answer with a plain boolean instead of an
 * error.
 */
using System.ComponentModel.DataAnnotations;
using System.Security.Cryptography;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using DorviLia.Appliance.Core.Library.Config.Models;
using DorviLia.Config.Library.DB;


namespace DorviLia.ConfigTool.Controllers
{
    [Authorize(AuthenticationSchemes = "TokenAuthenticationScheme")]
    [Route("api/[controller]")]
    [ApiController]
    public class ValidationController : ControllerBase
    {
        private readonly IDbHandler _dbHandler;

        public ValidationController( IDbHandler dbHandler)
        {
            _dbHandler = dbHandler;
        }

        [HttpGet("canmcubedeleted")]
        public async Task<bool> CanMcuBeDeleted(string mcuId)
        {
            const int vmrConfigId = (int) Appliance.Core.Library.Config.ConfigIds.VmrPool;
            var vmrConfig = await _dbHandler.GetConfig(vmrConfigId);
            // With no VMR pool configuration, or JSON that deserializes to null, no pool can
            // reference the MCU, so deletion is allowed.
            if (vmrConfig == null || !vmrConfig.HasValue)
                return true;
            var pools = JsonConvert.DeserializeObject<List <VmrPoolViewModel>>(vmrConfig.Value);

            if (pools == null)
                return true;
            // The MCUid comparison is exact; a single matching pool blocks deletion.
            return !pools.Any(r => r.MCUid == mcuId) ;
        }

        [HttpPut("ispublickeyvalid")]
        public bool IsPublicKeyValid([FromBody] PublicKeyCheckPayload payload)
        {
            try
            {
                // Any failure, whether bad base64 or a key that RSA cannot import, lands in the
                // catch and yields false.
                var keyInBytes = Convert.FromBase64String(payload.publicKey);
                var rsakey = new RSACryptoServiceProvider();
                rsakey.ImportSubjectPublicKeyInfo(keyInBytes, out int _);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public class PublicKeyCheckPayload
        {
            /// <summary>
            /// With ApiController, a key longer than 16384 characters fails model validation and
            /// gets a 400 response before the action runs.
            /// </summary>
            [StringLength(16384)]
            public string publicKey { get; set; } = string.Empty;
        }

    }
}
