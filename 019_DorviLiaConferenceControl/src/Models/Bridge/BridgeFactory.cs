/*
 * Turns a bridge configuration into an IBridge by matching its BridgeType string. Real bridges
 * receive the configured hostname as their API base, the credentials, a logger typed to the bridge
 * class and the shared HTTP client factory.
 */
using DorviLia.ConferenceControl.Models.Config;

namespace DorviLia.ConferenceControl.Models.Bridge;

public class BridgeFactory : IBridgeFactory
{
    public ILoggerFactory LoggerFactory { get; }
    public IHttpClientFactory HttpClientFactory { get; }

    public BridgeFactory(ILoggerFactory loggerFactory, IHttpClientFactory httpClientFactory)
    {
        LoggerFactory = loggerFactory;
        HttpClientFactory = httpClientFactory;
    }

    public IBridge CreateBridge(BridgeConfig config)
    {
        // The match is exact and case-sensitive, so a type string with different casing falls
        // through to the exception.
        if (config.BridgeType == "ciscocms")
        {
            return new BridgeAcano(config.Id, config.Name, config.Hostname, config.Username, config.Password, LoggerFactory.CreateLogger(typeof(BridgeAcano)), HttpClientFactory);
        }
        else if (config.BridgeType == "pexip")
        {
            return new BridgePexip(config.Id, config.Name, config.Hostname, config.Username, config.Password, LoggerFactory.CreateLogger(typeof(BridgePexip)), HttpClientFactory);
        }
        else if (config.BridgeType == "test")
        {
            // The test bridge receives only id, name and hostname, with no credentials, logger or
            // HTTP factory.
            return new BridgeTest(config.Id, config.Name, config.Hostname);
        }
        else
        {
            throw new InvalidOperationException("Unknown bridge type " + config.BridgeType);
        }
    }
}
