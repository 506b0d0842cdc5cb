/*
 * Contract the adapters poll: it takes an adapter name, a software version, provider and event
 * kinds, and a record cap that defaults to 10000.
 */
using Newtonsoft.Json;

namespace DorviLia.lorravoadapter.DataPipes;

public interface IDataFetching
{
    Task<List<Models.LorraVoReadyData>> Fetch(string adapterName, string softwareVersion, List<Models.LorraVoReadyData.ProviderKind> providerKindsOfInterest, List<Models.LorraVoReadyData.EventKind> eventKindsOfInterest, int maxrecords = 10000);
}
