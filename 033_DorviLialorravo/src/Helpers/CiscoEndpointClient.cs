/*
 * Fetches room analytics status from one video endpoint. It looks up the endpoint's IP address
 * through the repository and builds a getxml status URL. It then sends an authenticated GET
 * through the shared request helper, using the video-system proxy setting, and parses the XML
 * reply into feedback data. Any failure, including a missing address, yields null instead of an
 * exception.
 */
using Microsoft.Extensions.Logging;
using DorviLia.lorravo.ConfigManagement;
using DorviLia.lorravo.Database.OtherRepositories;
using DorviLia.lorravo.Models;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.lorravo.Helpers;
using Config = DorviLia.lorravo.ConfigManagement.Config;

public class CiscoEndpointClient : ICiscoEndpointClient
{
  private readonly ILogger<CiscoEndpointClient> _logger;
  private readonly EndpointRepository _endpointRepository;
  private readonly Config _config;

  public CiscoEndpointClient(IConfig<Config> config, EndpointRepository endpointRepository, ILogger<CiscoEndpointClient> logger)
  {
    _config = (Config)config;
    _endpointRepository = endpointRepository;
    _logger = logger;
  }

  public EndpointsFeedbackData PollForData(CoreEndpointResponse endpoint)
  {
    _logger.JalviviaInformation("Polling room analytics for " + endpoint.RoomAddress);
    try
    {
      string endpointIpAddress = _endpointRepository.GetVideoSystemIpAddress(endpoint);
      if (string.IsNullOrEmpty(endpointIpAddress))
      {
        return null;
      }
      string url = $"http{(endpoint.IsHttps ? "s" : "")}://{endpointIpAddress}/getxml?location=status/RoomAnalytics";
      var webProxy = Helpers.CreateWebProxyForVideoSystems(_config);
      // .Result blocks until the request finishes, and a failed request surfaces here as an
      // AggregateException, which the catch below turns into a logged null.
      var data = Helpers.ExecuteGETwithNoCertValidation(url, endpoint.Username, endpoint.GetSystemPasswordCleartext(), _logger, webProxy).Result;
      var results = Helpers.ParseEndpointFeedbackData(data);
      return results;
    }
    catch (Exception e)
    {
      _logger.JalviviaInformation("Failed to get room analytics for " + endpoint.RoomAddress + " " + e.Message);
      return null;
    }
  }
}
