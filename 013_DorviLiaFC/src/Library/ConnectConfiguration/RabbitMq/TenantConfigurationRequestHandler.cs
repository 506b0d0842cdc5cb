/*
 * Dispatches tenant configuration RPC messages to the customer SIP domain and calling SIP
 * whitelist handlers. ProcessRequest picks a branch by matching the message's ContentType against
 * request class names. HandleMessageAsync then converts the content to that request type, awaits
 * the handler method and wraps its reply, using the reply class name as ContentType. Unknown types
 * and any exception become a TenantConfigurationResponse with Success false, so callers get a
 * reply rather than an exception.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.RabbitMQ.Models;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.FC.Library.ConnectConfiguration.Handlers;
using DorviLia.FC.Library.ConnectConfiguration.Messages.CallingSipWhitelist;
using DorviLia.FC.Library.ConnectConfiguration.Messages.CustomerSipDomains;

namespace DorviLia.FC.Library.ConnectConfiguration.RabbitMq;

public class TenantConfigurationRequestHandler : ITenantConfigurationRequestHandler
{
  private ICustomerSipDomainApiHandlerV1 _custommerSipDOmainHandlerV1;
  private ICallingSipWhitelistApiHandlerV1 _callingSipWhitelistHandlerV1;
  private ILogger<TenantConfigurationRequestHandler> _logger;
  public TenantConfigurationRequestHandler(ICustomerSipDomainApiHandlerV1 custommerSipDOmainHandlerV1,
    ICallingSipWhitelistApiHandlerV1 callingSipWhitelistHandlerV1,
    ILogger<TenantConfigurationRequestHandler> logger)
  {
    _custommerSipDOmainHandlerV1 = custommerSipDOmainHandlerV1;
    _callingSipWhitelistHandlerV1 = callingSipWhitelistHandlerV1;
    _logger = logger;
  }

  public async Task<Message<object>> ProcessRequest(Message<object> message)
  {
    try
    {
      // A null message yields a null ContentType and falls to the default branch. The case labels
      // use nameof, so renaming a request class changes the ContentType string that senders must
      // use.
      switch (message?.ContentType)
      {
        // Each case ties one request type to its reply type and handler method; the generic
        // arguments must match the handler's signature or the method group will not convert.
        case nameof(CustomerSipDomainDeleteRequestV1): return await HandleMessageAsync<CustomerSipDomainDeleteRequestV1,CustomerSipDomainDeleteResponseV1>(message, _custommerSipDOmainHandlerV1.CustomerSipDomainDeleteV1);
        case nameof(CustomerSipDomainGetRequestV1): return await HandleMessageAsync<CustomerSipDomainGetRequestV1,CustomerSipDomainGetResponseV1>(message, _custommerSipDOmainHandlerV1.CustomerSipDomainGetV1);
        case nameof(CustomerSipDomainSaveRequestV1): return await HandleMessageAsync<CustomerSipDomainSaveRequestV1,CustomerSipDomainSaveResponseV1>(message, _custommerSipDOmainHandlerV1.CustomerSipDomainSaveV1);

        case nameof(CallingSipWhitelistDeleteRequestV1): return await HandleMessageAsync<CallingSipWhitelistDeleteRequestV1,CallingSipWhitelistDeleteResponseV1>(message, _callingSipWhitelistHandlerV1.CallingSipWhitelistDeleteV1);
        case nameof(CallingSipWhitelistGetRequestV1): return await HandleMessageAsync<CallingSipWhitelistGetRequestV1,CallingSipWhitelistGetResponseV1>(message, _callingSipWhitelistHandlerV1.CallingSipWhitelistGetV1);
        case nameof(CallingSipWhitelistSaveRequestV1): return await HandleMessageAsync<CallingSipWhitelistSaveRequestV1,CallingSipWhitelistSaveResponseV1>(message, _callingSipWhitelistHandlerV1.CallingSipWhitelistSaveV1);

        default:
          _logger.JalviviaWarning($"Received unexpected content type '{message?.ContentType}', will be ignored.");
          var responseOne = new TenantConfigurationResponse
          {
            Success = false,
            Message = $"ContentType '{message?.ContentType}' is not supported."
          };

          // Unsupported types still get a reply, tagged as TenantConfigurationResponse.
          return new Message<object>
          {
            Content = responseOne,
            ContentType = nameof(TenantConfigurationResponse)
          };
      }
    }
    catch (Exception e)
    {
      // Parsing and handler failures from HandleMessageAsync land here, are logged as warnings and
      // are returned as a failed response carrying the exception text.
      var errorMessage = $"Failed with '{e.Message}' when handling ContentType '{message?.ContentType}'.";
      _logger.JalviviaWarning(e, errorMessage);
      var errorResponse = new TenantConfigurationResponse { Success = false, Message = errorMessage };

      return new Message<object>
      {
        Content = errorResponse,
        ContentType = message?.ContentType
      };
    }
  }

  private async Task<Message<object>> HandleMessageAsync<TRequest, TResponse>(Message<object> message, Func<TRequest, Task<TResponse>> handler)
  {
    // Example: for ContentType CustomerSipDomainGetRequestV1 the content is read as that type, and
    // the reply is tagged CustomerSipDomainGetResponseV1.
    var request = RabbitmqMessageParsingHelper.GetMessageContentAsActualType<TRequest>(message);
    var response = await handler(request);
    return new Message<object>
    {
      Content = response,
      ContentType = typeof(TResponse).Name
    };
  }
}
