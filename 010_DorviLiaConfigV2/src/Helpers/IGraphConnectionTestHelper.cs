/*
 * Tests the credentials of a Graph connection and returns a ConnectionTestResult.
 */
using DorviLia.Config.Library.Models.V2;

namespace DorviLia.ConfigV2.Helpers
{
    public interface IGraphConnectionTestHelper
    {
        Task<ConnectionTestResult> TestGraphCredentials(GraphConnection graphConnection);
    }
}
