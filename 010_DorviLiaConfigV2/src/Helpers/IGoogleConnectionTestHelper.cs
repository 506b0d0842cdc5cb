/*
 * Tests the credentials of a Google user account calendar connection and returns a
 * ConnectionTestResult.
 */
using DorviLia.Config.Library.Models.V2;

namespace DorviLia.ConfigV2.Helpers;

public interface IGoogleConnectionTestHelper
{
    Task<ConnectionTestResult> TestGoogleCredentials(GoogleCalendarWithUserAccount googleConnection);
}
