/*
 * Declares a synchronous, cancellable lookup from a calling SIP address to a tenant id, which may
 * be null.
 */
using Microsoft.Extensions.Logging;
using DorviLia.Core.Library;
using DorviLia.FC.Library.Database;
using DorviLia.FC.Library.Helpers;
using DorviLia.FC.Library.Services;
using System.Threading;


namespace DorviLia.FC.Services;

public interface IDomainTenantLookupService
{
    string? GetTenantIdByCallingSip(string callingSip, CancellationToken cancellationToken = default);
}
