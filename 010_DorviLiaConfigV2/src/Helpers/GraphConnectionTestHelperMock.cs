/*
 * Answers Graph credential tests with a fixed result whose success flag comes from the
 * constructor.
 */
using DorviLia.Config.Library.Models.V2;

namespace DorviLia.ConfigV2.Helpers;

public class GraphConnectionTestHelperMock : IGraphConnectionTestHelper
{
    public const string ErrorMessageToShow = "Connection test failed";
    private bool success;

    public GraphConnectionTestHelperMock(bool ShouldReturnSuccess = true)
    {
        success = ShouldReturnSuccess;
    }

    public Task<ConnectionTestResult> TestGraphCredentials(GraphConnection graphConnection)
    {
        // ErrorMessage is filled even when ConnectionSuccess is true; the granted permissions are
        // the keys of both the click-to-join and the join-by-id maps, so every permission in
        // either map shows as granted.
        var result = new ConnectionTestResult
        {
            ConnectionSuccess = success,
            ErrorMessage = ErrorMessageToShow,
            GrantedPermissions =
            [
                ..GraphPermissionMapping.ClickToJoinPermissions.Keys,
                ..GraphPermissionMapping.JoinByIdPermissions.Keys
            ],
        };
        return Task.FromResult(result);
    }
}
