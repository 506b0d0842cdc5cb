/*
 * Reports healthy only when the license reader says the app runs in a Connecthost environment and
 * the license is valid. Otherwise it returns the registration's failure status with both checks in
 * the description. An exception from the reader becomes that failure status carrying the
 * exception. The work is synchronous and wrapped in completed tasks.
 */
using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace DorviLia.Appliance.Core.Library.Healthchecks;

public class LicenseConnectHostHealtCheck : IHealthCheck
{
    private readonly ILicenseReader _licensereader;
    
    public LicenseConnectHostHealtCheck(ILicenseReader licenseReader)
    {
        _licensereader = licenseReader;        
    }
    
    public Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context, CancellationToken cancellationToken = new CancellationToken())
    {
        try
        {
            if (IsLicenseIsOk())
            {
                return Task.FromResult(HealthCheckResult.Healthy());
            }

            // Both reader methods are called again here to build the text, for example
            // "IsConnecthostEnvironment:True, IsValid:False".
            return Task.FromResult(new HealthCheckResult(context.Registration.FailureStatus, $"IsConnecthostEnvironment:{_licensereader.IsConnecthostEnvironment()}, IsValid:{_licensereader.IsValid()}"));
        }
        catch (Exception ex)
        {
            return Task.FromResult(new HealthCheckResult(context.Registration.FailureStatus, exception: ex));
        }
    }

    private bool IsLicenseIsOk()
    {
        // The && stops at a false environment check, so IsValid is then not consulted.
        return _licensereader.IsConnecthostEnvironment() && _licensereader.IsValid();
    }
}
