/*
 * Declares an async lookup from a SIP From URI to a tenant id.
 */
using Microsoft.Extensions.Logging;
using DorviLia.FC.Library.Services;

namespace DorviLia.FC.Library.Helpers;

public interface ISipFromUriMatcher
{
    Task<string> GetTenantId(string sipFromUri);
}
