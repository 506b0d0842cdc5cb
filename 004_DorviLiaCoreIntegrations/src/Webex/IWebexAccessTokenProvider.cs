using System.Threading;
using System.Threading.Tasks;

namespace DorviLia.Core.Integrations.Webex;

/// <summary>
/// Callers must treat a null token as failure. RevokeAccessToken makes the next
/// GetAccessTokenString fetch a new token instead of reusing the cache.
/// </summary>
public interface IWebexAccessTokenProvider
{
    /// <summary>
    /// Asynchronously retrieves the access token as a string for authenticating API requests.
    /// </summary>
    /// <param name="cancellationToken">A token to monitor for cancellation requests. The operation will be canceled if cancellation is requested during token acquisition.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains the access token string if acquisition succeeds, or <see
    /// langword="null"/> if the token could not be retrieved.</returns>
    Task<string> GetAccessTokenString(CancellationToken cancellationToken = default);

    /// <summary>
    /// Revoke and clear the cached access token, forcing a fresh token request on next use.
    /// </summary>
    void RevokeAccessToken();
}
