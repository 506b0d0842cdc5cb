/*
 * Reports whether the SUITE_CLOUD environment variable is "true", checked on every call.
 */
namespace DorviLia.Core.Library;
public class SuiteCloudHelper : ISuiteCloudHelper
{
    public bool IsInSuiteCloud()
    {
        var isInSuiteCloud= EnvironmentVariable.GetBool("SUITE_CLOUD");
        return isInSuiteCloud;
    }
}
