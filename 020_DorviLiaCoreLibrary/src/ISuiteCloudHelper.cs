/*
 * Single-method contract answering IsInSuiteCloud as a boolean.
 */
namespace DorviLia.Core.Library;

public interface ISuiteCloudHelper
{
    bool IsInSuiteCloud();
}
