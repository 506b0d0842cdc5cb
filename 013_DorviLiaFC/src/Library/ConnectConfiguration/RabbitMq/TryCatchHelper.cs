/*
 * Runs an async operation and turns any exception into a reply of the requested type instead of
 * rethrowing it, logging a warning first.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.FC.Library.ConnectConfiguration.Messages;

namespace DorviLia.FC.Library.ConnectConfiguration.RabbitMq;

public static class TryCatchHelper
{
  public static async Task<TResponse> TryExecuteAsync<TResponse>(Func<Task<TResponse>> operation,
    string callingMethod,
    ILogger logger) where TResponse : TenantConfigurationResponseBase, new()
  {
    try
    {
      return await operation();
    }
    catch (Exception e)
    {
      logger.JalviviaWarning(e, $"Failed with '{e.Message}' when trying to run operation for '{callingMethod}'.");

      return new TResponse
      {
        StatusCode = e is ArgumentException? System.Net.HttpStatusCode.BadRequest : System.Net.HttpStatusCode.InternalServerError,
        StatusMessage = e.Message
      };
    }
  }
}
