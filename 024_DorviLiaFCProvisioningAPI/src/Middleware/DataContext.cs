namespace DorviLia.FC.ProvisioningAPI.Middleware
{
    /// <summary>
    /// Per-request data holder that Startup registers as transient; nothing reads from it yet.
    /// </summary>
    public class DataContext
    {
    }
}
