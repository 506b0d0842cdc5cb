/*
 * Answers feature flag queries from environment variables instead of an Unleash server, and caches
 * each answer per flag for the life of the instance. Every IsEnabled and GetVariant overload
 * funnels into the four-argument IsEnabled. That method maps the toggle name to a variable name,
 * returns a cached value if there is one, and otherwise reads the variable once. The
 * UnleashContext is accepted but not used, and the event, dispose and toggle-listing members do
 * nothing or return an empty list.
 */
using System.Collections.Concurrent;
using Unleash;
using Unleash.Internal;

namespace DorviLia.Appliance.Core.Library.FeatureFlags;

public class OfflineFeatureFlagClient : IUnleash
{
    private ConcurrentDictionary<string, bool> _featureFlagValues = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// For example, "new-ui" maps to FEATUREFLAG_NEW_UI.
    /// </summary>
    private string GetEnvironmentVariableName(string toggleName)
    {
        return "FEATUREFLAG_" + toggleName.ToUpper().Replace("-", "_");
    }
    private bool GetValueFromEnvironment(string name, bool defaultValue)
    {
        var value = Environment.GetEnvironmentVariable(name);
        if (value == null)
        {
            return defaultValue;
        }
        // Only "true", in any letter case, enables the flag; any other set value, such as "1" or
        // "yes", disables it.
        return value.Equals("true", StringComparison.OrdinalIgnoreCase);
    }
    
    public Variant GetVariant(string toggleName)
    {
        return GetVariant(toggleName, null, null);
    }

    public Variant GetVariant(string toggleName, Variant defaultValue)
    {
        return GetVariant(toggleName, null, defaultValue);
    }

    public Variant GetVariant(string toggleName, UnleashContext context)
    {
        return GetVariant(toggleName, context, null);
    }

    public Variant GetVariant(string toggleName, UnleashContext context, Variant defaultValue)
    {
        // A missing default variant counts as a default of false. The returned variant is named
        // after the toggle, and both of its boolean arguments carry the resolved value.
        bool isEnabled = IsEnabled(toggleName, context, defaultValue?.Enabled ?? false);
        return new Variant(toggleName, null, isEnabled, isEnabled);
    }


    public bool IsEnabled(string toggleName)
    {
        return IsEnabled(toggleName, null, false);
    }

    public bool IsEnabled(string toggleName, bool defaultSetting)
    {
        return IsEnabled(toggleName, null, defaultSetting);
    }

    public bool IsEnabled(string toggleName, UnleashContext context)
    {
        // Default value for 'defaultSetting' is false.
        // https://docs.unleash.io/sdks/dotnet#federated-feature-flag-resolution
        return IsEnabled(toggleName, context, false);
    }

    public bool IsEnabled(string toggleName, UnleashContext context, bool defaultSetting)
    {
        var envVariableName = GetEnvironmentVariableName(toggleName);
        // The cache is keyed by variable name and keeps the first resolved value, including a
        // default used because the variable was unset. Later changes to the environment, or a
        // different defaultSetting, have no effect on that flag.
        if (_featureFlagValues.TryGetValue(envVariableName, out var value))
        {
            return value;
        }
        
        value = GetValueFromEnvironment(GetEnvironmentVariableName(toggleName), defaultSetting);
        _featureFlagValues[envVariableName] = value;
        return value;
    }

    public void ConfigureEvents(Action<EventCallbackConfig> config)
    {
    }

    public void Dispose()
    {
    }

    public ICollection<ToggleDefinition> ListKnownToggles()
    {
        return new List<ToggleDefinition>();
    }
}
