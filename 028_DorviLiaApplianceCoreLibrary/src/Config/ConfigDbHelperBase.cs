/*
 * Stores configuration values as JSON in a database through Dapper, keyed by integer config id,
 * and publishes snapshots of them. Reads deserialize the stored text with Newtonsoft.Json, and
 * writes serialize the value and update the existing row, casting the text to jsonb. Publishing
 * runs inside one transaction: it clears the published flag on every configuration set, inserts a
 * new published set and copies every live config row into it. The api-key and offline-license
 * helpers save first and then call PublishConfigurationSet, so the snapshot holds the new values;
 * those earlier saves run on their own connection, outside the publish transaction.
 */
using Dapper;
using Newtonsoft.Json;
using DorviLia.Appliance.Core.Library.Config.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DorviLia.Appliance.Core.Library.Config;

public class ConfigDbHelperBase
{
    private readonly IDbConnectionFactory _dbFactory;

    protected ConfigDbHelperBase(IDbConnectionFactory dbConnectionFactory)
    {
        this._dbFactory = dbConnectionFactory;
    }

    /// <summary>
    /// Config id whose value is the JSON list of advanced id/name items, which the advanced-key
    /// methods read and rewrite as a whole.
    /// </summary>
    private static readonly int _configidAdvancedkeys = 1110;

    #region SQL

    private const string _copyConfigToConfigurationset = "insert into synergyconfig.configurationsetdata (configurationsetid, configid, value, lastupdated) select @configurationsetid, configid, value, lastupdated from synergyconfig.config";

    /// <summary>
    /// Two statements run as one command: the first clears the published flag on all sets and the
    /// second inserts the new published set, whose id RETURNING hands to ExecuteScalar.
    /// </summary>
    private static string _sqlCreateNewConfigurationsetAsPublished = "update synergyconfig.configurationset set published = false;" + Environment.NewLine +
                                                                     "insert into synergyconfig.configurationset (label, published) VALUES ('Sky Setup Tool', true) RETURNING configurationsetid;";

    private const string _sqlGetGetConfigByConfigid = "SELECT value FROM synergyconfig.config WHERE configid = @ConfigId";

    /// <summary>
    /// This is an update only, so when no row has the configid nothing is written and no error is
    /// raised. The value text must parse as JSON for the jsonb cast to succeed.
    /// </summary>
    private const string _sqlUpdateConfigData = """
                                                UPDATE synergyconfig.config
                                                SET value = @Value::jsonb, lastupdated = now() at time zone 'utc'
                                                WHERE configid = @ConfigId
                                                """;

    #endregion

    #region ProtectedMethods

    protected void PublishConfigurationSet()
    {
        using var connection = _dbFactory.GetDbConnection();
        // BeginTransaction needs an open connection, and if Commit is never reached, disposing the
        // transaction rolls both statements back.
        connection.Open();
        using var transaction = connection.BeginTransaction();

        var newId = new { configurationsetid = connection.ExecuteScalar<int>(_sqlCreateNewConfigurationsetAsPublished, transaction) };
        // Query runs the insert, and buffered makes it execute immediately rather than when the
        // result is enumerated.
        connection.Query(_copyConfigToConfigurationset, newId, transaction, buffered: true);

        transaction.Commit();
    }

    protected T GetCurrentConfig<T>(int configId)
    {
        var jsonString = this.GetConfigValueRaw(configId);
        // A missing row or a null column gives default(T) without calling the deserializer.
        if (jsonString == null)
        {
            return default;
        }

        return JsonConvert.DeserializeObject<T>(jsonString);
    }

    /// <summary>
    ///     Delete a config value in the current configurationset.
    /// </summary>
    protected void DeleteConfigurationsetdata(int configId)
    {
        // Writes the JSON text null into the live row instead of removing the row, so a later read
        // finds a value that deserializes to null for reference types.
        var args = new
        {
            ConfigId = configId,
            Value = JsonConvert.SerializeObject(null)
        };
        using var connection = _dbFactory.GetDbConnection();
        // No transaction is used here, so Dapper opens and closes the connection itself.
        connection.Execute(_sqlUpdateConfigData, args);
    }

    protected string GetConfigValueRaw(int configId)
    {
        var args = new
        {
            ConfigId = configId
        };

        using var connection = _dbFactory.GetDbConnection();
        return connection.QueryFirstOrDefault<string>(_sqlGetGetConfigByConfigid, args);
    }

    protected void SaveConfigItem<T>(int configId, T value)
    {
        var args = new
        {
            ConfigId = configId,
            Value = JsonConvert.SerializeObject(value)
        };
        using var connection = _dbFactory.GetDbConnection();
        connection.Execute(_sqlUpdateConfigData, args);
    }

    /// <summary>
    ///     Saves a config item to the current configurationset and creates a new published configurationset in one transaction
    /// </summary>
    /// <typeparam name="T">The type of the value</typeparam>
    /// <param name="configId">The config Id</param>
    /// <param name="value">The value</param>
    protected void SaveConfigitemAndPublishInOneTransaction<T>(int configId, T value)
    {
        var args = new
        {
            ConfigId = configId,
            Value = JsonConvert.SerializeObject(value)
        };

        using var connection = _dbFactory.GetDbConnection();
        connection.Open();

        using var transaction = connection.BeginTransaction();
        // The value update and the publish share one transaction, so the new snapshot already
        // contains the value, and a failure leaves neither of them saved.
        connection.Execute(_sqlUpdateConfigData, args, transaction);

        var newId = new {configurationsetid = connection.ExecuteScalar<int>(_sqlCreateNewConfigurationsetAsPublished, transaction)};
        connection.Query(_copyConfigToConfigurationset, newId, transaction, buffered: true);

        transaction.Commit();
    }

    /// <summary>
    ///     Saves a raw config value to the current configurationset and creates a new published configurationset in one transaction
    /// </summary>
    /// <param name="configId">The config Id</param>
    /// <param name="configValue">The raw JSON value</param>
    protected void SaveConfigitemRRawAndPublishInOneTransaction<T>(int configId, string configValue)
    {
        // configValue is stored unchanged. Text that is not valid JSON fails the jsonb cast,
        // Commit is never reached, and nothing is saved or published.
        var args = new
        {
            ConfigId = configId,
            Value = configValue
        };

        using var connection = _dbFactory.GetDbConnection();
        connection.Open();

        using var transaction = connection.BeginTransaction();
        connection.Execute(_sqlUpdateConfigData, args, transaction);

        var newId = new { configurationsetid = connection.ExecuteScalar<int>(_sqlCreateNewConfigurationsetAsPublished, transaction) };
        connection.Query(_copyConfigToConfigurationset, newId, transaction, buffered: true);

        transaction.Commit();
    }

    #region Advancedkeys

    private List<AdvancedconfigItem> GetAdvancedConfig()
    {
        // A missing or null stored value becomes an empty list, so callers can always search it
        // and add to it.
        return GetCurrentConfig<List<AdvancedconfigItem>>(_configidAdvancedkeys) ?? new List<AdvancedconfigItem>();
    }

    protected string GetAdvancedConfigValue(string advancedkeyId)
    {
        // Returns the Name of the first item whose Id matches, or null when no item matches.
        return GetAdvancedConfig().FirstOrDefault(x => x.Id == advancedkeyId)?.Name;
    }

    protected void SaveAdvancedConfigToConfig(AdvancedconfigItem item)
    {
        var list = GetAdvancedConfig();
        var existingOffline = list.FirstOrDefault(x => x.Id == item.Id);
        // Only the first item with the same Id is removed before the new one is appended, so a
        // replaced item moves to the end of the list. For example, saving a into [a, b] gives [b,
        // a].
        if (existingOffline != null) list.Remove(existingOffline);

        list.Add(item);
        SaveConfigItem(_configidAdvancedkeys, list);
    }

    protected void RemoveSpecificAdvancedkeyFromCurrentConfig(string advancedkeyId)
    {
        // Get the current config
        var currentAdvancedEntry = GetAdvancedConfig();

        var entryToRemove = currentAdvancedEntry.FirstOrDefault(x => x.Id == advancedkeyId);
        // When the id is absent, the stored list is not rewritten.
        if (entryToRemove == null) return; //nothing to remove

        currentAdvancedEntry.Remove(entryToRemove);

        SaveConfigItem(_configidAdvancedkeys, currentAdvancedEntry);
    }

    #endregion

    #endregion
}
