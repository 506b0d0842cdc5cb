using Newtonsoft.Json;
using DorviLia.Appliance.Core.Library.Config.Models;
using DorviLia.Core.Library.Log;
using System;
using System.Collections.Generic;
using System.Linq;

// ReSharper disable once CheckNamespace
namespace DorviLia.Appliance.Core.Library.Config
{
#nullable disable warnings

    /// <summary>
    /// Snapshot of settings whose values are JSON strings keyed by ConfigId.
    /// </summary>
    public class ChangedConfigurationSet
{
    public enum AuthTypes
    {
        None = 0,
        OAuth = 1,
        Basic = 2
    }

    public List<ConfigurationSetting> ConfigurationSettings { get; set; } = new List<ConfigurationSetting>();

    public int ConfigurationSetId { get; set; }

    /// <summary>
    /// List of applications where configurations was changed
    /// If the ChangedConfigurationSet gets deserialized from the past, this can be NULL
    /// If your service don't care other than reacting on a general updated config, make shure you check for NULL!
    /// </summary>
    public List<ApplicationTypes> ChangedApplications { get; set; } = new List<ApplicationTypes>();

    /// <summary>
    /// Get a Single Configuration based on generic ConfigId
    /// </summary>
    public T GetSingleConfiguration<T>(ConfigIds configId)
    {
        return this.GetSingleConfiguration<T>((int)configId);
    }

    public T GetSingleConfiguration<T>(int configId)
    {
        // Null entries and ones without HasValue are skipped; with duplicate ids the first wins.
        var jsonString = ConfigurationSettings.Where(cf => cf != null && cf.ConfigId == configId && cf.HasValue).Select(cf => cf.Value).FirstOrDefault();
        if (jsonString != null)
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(jsonString);
            }
            catch (Exception ex)
            {
                // Context is attached and the exception rethrown with its original stack.
                ex.AddData_withUniqueKey("ConfigId", configId);
                ex.AddData_withUniqueKey("Json-string", jsonString);
                ex.AddData_withUniqueKey("Type deserializing into", typeof(T).ToString());
                throw;
            }
        }

        // A missing setting gives default: null, or false and 0 for value types.
        return default;
    }

    public string GetSingleConfigurationJson(ConfigIds configId)
    {
        // Raw JSON, not deserialized, so malformed content does not throw here.
        return ConfigurationSettings.Where(cf => cf != null && cf.ConfigId == (int)configId && cf.HasValue).Select(cf => cf.Value).FirstOrDefault();
    }

    /// <summary>
    /// Get all advanced config values.
    /// </summary>
    public List<AdvancedconfigItem> GetAllAdvancedconfigvalues()
    {
        // 1110 is the same advanced keys id ConfigDbHelperBase writes to.
        return this.GetSingleConfiguration<List<AdvancedconfigItem>>(1110);
    }

    /// <summary>
    /// Get specific advanced config value.
    /// Ex: Timeout values time span in second.
    /// </summary>
    public AdvancedconfigItem GetSingleAdvancedconfigvalue(string id)
    {
        var list = this.GetSingleConfiguration<List<AdvancedconfigItem>>(1110);
        if (list?.Count > 0)
        {
            // Ids compare exactly and case-sensitively; the first match wins.
            return list.Where(a => a != null && a.Id == id).FirstOrDefault();
        }
        return null;
    }

    /// <summary>
    /// Get advanced config value as bool (defaults to primitive bool if value is not found)
    /// </summary>
    public bool GetAdvancedValueBool(string key, bool defaultValue=false)
    {
        var valuestring = this.GetSingleAdvancedconfigvalue(key);
        // A missing item or empty Name yields the default.
        if (string.IsNullOrEmpty(valuestring?.Name))
        {
            return defaultValue;
        }
            
        // A non-empty value decides alone; defaultValue is then ignored.
        return valuestring.isName_trueYes;
    }

        /// <summary>
        /// Get advanced config value as an int with min and max. Then sets values to be within the bounds
        /// </summary>
    public int GetAdvancedValueInt(string key, int defaultValue, int? minValue = null, int? maxValue = null)
    {
        // Missing or non-numeric values return defaultValue unclamped. Example: min 5, max 60,
        // "120" gives 60.
        if (int.TryParse(GetSingleAdvancedconfigvalue(key)?.Name, out int result))
        {
            if (minValue.HasValue && result < minValue)
            {
                return minValue.Value;
            }

            if (maxValue.HasValue && result > maxValue)
            {
                return maxValue.Value;
            }

            return result;
        }
        return defaultValue;
    }
            
    public bool IsKeycloakAuthActive
    {
        get
        {
            var authobj = this.GetSingleConfiguration<AuthTypeInformation>(ConfigIds.General_Settings_Authentication_Type);
            // A missing authentication setting counts as inactive.
            if (authobj != null && authobj.KeycloakOn)
            {
                return true;
            }

            return false;
        }
    }
        
    public bool IsControlEnabled
    {
        get
        {
           // A missing setting reads as false.
           return this.GetSingleConfiguration<bool>(ConfigIds.Control_Enable_Service);
        }
    }
}
}
