/*
 * Exception type carrying only a message, for provisioning validation failures.
 */
namespace DorviLia.Appliance.Core.Library.Connect.ProvisioningApi;

public class ProvisioningValidationException : Exception
{
    public ProvisioningValidationException(string message) : base(message)
    {
    }
}
