/*
 * Tests the credentials of an EWS connection and returns a ConnectionTestResult.
 */
using DorviLia.Config.Library.Models.V2;

namespace DorviLia.ConfigV2.Helpers;

public interface IEWSConnectionTestHelper
{
    Task<ConnectionTestResult> TestEwsCredentials(EwsConnection ewsConnection);
}
