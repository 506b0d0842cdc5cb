/*
 * Shared base for the reply messages: a status code that defaults to OK plus a message, with
 * helpers that throw a plain Exception for any non-OK code.
 */
using System;
using System.Net;

namespace DorviLia.FC.Library.ConnectConfiguration.Messages;

public class TenantConfigurationResponseBase : ITenantConfigurationResponse
{
  public string StatusMessage { get; init; }
  /// <summary>
  /// Defaulting to OK means a reply built without setting this reads as success.
  /// </summary>
  public HttpStatusCode StatusCode { get; init; } = HttpStatusCode.OK;

  public void ThrowIfFailure()
  {
    if (StatusCode == HttpStatusCode.OK)
      return;
    
    throw new Exception(StatusMessage);
  }

  public void ThrowDetailedIfFailure()
  {
    if (StatusCode == HttpStatusCode.OK)
      return;
    
    throw new Exception($"{StatusMessage}\n{StatusCode} - {StatusCode.ToString()}");
  }
}
