/*
 * A configuration reader contract. It exposes the current set id and the last read set, registers
 * and removes change handlers, checks for new sets, and gives direct reads. It also provides a
 * list of settings for log bundling, a database connection, and Start and Stop.
 */
using System.Collections.Generic;
using System.Data;

namespace DorviLia.Appliance.Core.Library.Config
{
    public interface IConfigReader
    {
        int CurrentConfigurationSetId { get; }
        ChangedConfigurationSet LastReadConfig { get; }

        void AddChangeHandler(IConfigChangeHandler changeHandler);

        void CheckForNewConfigSet();

        ChangedConfigurationSet GetConfigDirect();

        List<ConfigurationSetting> GetCurrentConfigsetForLogBundling();

        IDbConnection GetDbConnection();

        bool IsDatabaseReady(bool swallowErrors = true);

        void RemoveChangeHandler(IConfigChangeHandler changeHandler);

        void Start();

        void Stop();
    }
}
