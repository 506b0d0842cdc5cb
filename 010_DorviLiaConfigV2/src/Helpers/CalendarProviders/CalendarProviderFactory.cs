/*
 * Resolves the calendar provider for the configured primary calendar. Every call reads both the
 * setup choice and the saved config, and the previous provider is reused while both still point to
 * the same connection. Each real provider wraps, in CalendarProviderCache, a fetcher for the first
 * connection of the chosen kind. The mock factory returns a new CalendarProviderMock on each call.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using DorviLia.ConfigV2.ConfigurationSetup;
using DorviLia.ConfigV2.Services;
using DorviLia.Config.Library.Utils;
using DorviLia.ConfigV2.Mocks;

namespace DorviLia.ConfigV2.Helpers.CalendarProviders;

public class CalendarProviderFactory : ICalendarProviderFactory
{
    private readonly IConfigSetupRepository _configSetupRepository;
    private readonly IConfigV2RepoService _configRepo;
    private readonly IConfigV2WebProxyFactory _webProxyFactory;
    private readonly ILoggerFactory _loggerFactory;
    /// <summary>
    /// The cached provider and the key it was built for; both are set together only after a
    /// successful build.
    /// </summary>
    private ICalendarProvider? _provider;
    private string? _providerKey;

    public CalendarProviderFactory(
        IConfigSetupRepository configSetupRepository,
        IConfigV2RepoService configRepo,
        IConfigV2WebProxyFactory webProxyFactory,
        ILoggerFactory loggerFactory)
    {
        _configSetupRepository = configSetupRepository;
        _configRepo = configRepo;
        _webProxyFactory = webProxyFactory;
        _loggerFactory = loggerFactory;
    }

    public async Task<ICalendarProvider> Get()
    {
        var primaryCalendarRaw = await _configSetupRepository.LoadConfigSetup<string>(ConfigurationSetupKeys.PrimaryCalendar);
        var primaryCalendar = PrimaryCalendarOptions.Parse(primaryCalendarRaw);
        var config = await _configRepo.GetSavedConfig();
        // GetProviderKey already calls First, so an empty connection list for the chosen kind
        // throws here, before the cache is checked.
        var providerKey = GetProviderKey(primaryCalendar, config);

        // Reuse needs an existing provider and an identical key. A changed choice, or a connection
        // whose hash differs, forces a new provider and drops the old cache.
        if (_provider != null && string.Equals(_providerKey, providerKey, StringComparison.Ordinal))
            return _provider;

        // Unknown throws after the key check, leaving the previous provider and key in place.
        _provider = primaryCalendar switch
        {
            PrimaryCalendarOption.Microsoft365 => new CalendarProviderCache(
                new GraphCalendarListFetcherWrapper(config.GraphConnections.First(), _loggerFactory.CreateLogger<CalendarListFetcher>())),
            PrimaryCalendarOption.GoogleCalendar => new CalendarProviderCache(
                new GoogleCalendarListFetcher(config.GoogleConnections.First(), _webProxyFactory, _loggerFactory.CreateLogger<DorviLia.Core.Integrations.GoogleCalendar.GoogleCalendarApiWrapper>())),
            PrimaryCalendarOption.MicrosoftExchangeEws => new CalendarProviderCache(
                new EwsCalendarListFetcherWrapper(config.EwsConnections.First(), _loggerFactory.CreateLogger<CalendarListFetcher>())),
            _ => throw new Exception("No primary calendar configured.")
        };
        _providerKey = providerKey;

        return _provider;
    }

    private static string GetProviderKey(PrimaryCalendarOption primaryCalendar, DorviLia.Config.Library.Models.V2.FullConfig config)
    {
        return primaryCalendar switch
        {
            PrimaryCalendarOption.Microsoft365 => $"{primaryCalendar}:{config.GraphConnections.First().GetHashCode()}",
            PrimaryCalendarOption.GoogleCalendar => $"{primaryCalendar}:{config.GoogleConnections.First().GetHashCode()}",
            PrimaryCalendarOption.MicrosoftExchangeEws => $"{primaryCalendar}:{config.EwsConnections.First().GetHashCode()}",
            _ => primaryCalendar.ToString()
        };
    }
}

public class CalendarProviderFactoryMock : ICalendarProviderFactory
{
    public Task<ICalendarProvider> Get()
    {
        return Task.FromResult<ICalendarProvider>(new CalendarProviderMock());
    }
}
