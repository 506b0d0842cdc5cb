// Replacement of the Unleash .NET client (namespaces Unleash and Unleash.Internal), which NuGet does not serve here.
// Only the members DorviLia calls. DefaultUnleash reads its toggles from a local JSON file: the file that
// UnleashSettings.UnleashApi names as a file: URI (UNLEASH_URL=file:///path/toggles.json), in the form of
// Unleash's feature API: {"features":[{"name":"my-flag","enabled":true}]}. A toggle that is not there
// answers the caller's default.
using System.Text.Json;
using Unleash.Internal;

namespace Unleash
{
    public interface IUnleash : IDisposable
    {
        bool IsEnabled(string toggleName);
        bool IsEnabled(string toggleName, bool defaultValue);
        bool IsEnabled(string toggleName, UnleashContext context);
        bool IsEnabled(string toggleName, UnleashContext context, bool defaultSetting);
        Variant GetVariant(string toggleName);
        Variant GetVariant(string toggleName, Variant defaultValue);
        Variant GetVariant(string toggleName, UnleashContext context);
        Variant GetVariant(string toggleName, UnleashContext context, Variant defaultValue);
        void ConfigureEvents(Action<EventCallbackConfig> config);
        ICollection<ToggleDefinition> ListKnownToggles();
    }

    public interface IUnleashContextProvider
    {
        UnleashContext Context { get; }
    }

    public class UnleashContext
    {
        public Dictionary<string, string> Properties { get; set; } = new Dictionary<string, string>();
    }

    public class EventCallbackConfig
    {
        public Action<ErrorEvent> ErrorEvent { get; set; }
    }

    public class ErrorEvent
    {
        public Exception Error { get; set; }
    }

    public class UnleashSettings
    {
        public string AppName { get; set; }
        public Uri UnleashApi { get; set; }
        public Dictionary<string, string> CustomHttpHeaders { get; set; } = new Dictionary<string, string>();
        public IUnleashContextProvider UnleashContextProvider { get; set; }
    }

    public class DefaultUnleash : IUnleash
    {
        private readonly UnleashSettings _settings;
        private readonly object _lock = new object();
        private Dictionary<string, ToggleDefinition> _toggles = new Dictionary<string, ToggleDefinition>();
        private DateTime _readAt = DateTime.MinValue;
        private EventCallbackConfig _events = new EventCallbackConfig();

        public DefaultUnleash(UnleashSettings settings)
        {
            _settings = settings;
        }

        public bool IsEnabled(string toggleName) => IsEnabled(toggleName, null, false);

        public bool IsEnabled(string toggleName, bool defaultValue) => IsEnabled(toggleName, null, defaultValue);

        public bool IsEnabled(string toggleName, UnleashContext context) => IsEnabled(toggleName, context, false);

        /// <summary>
        /// Context and activation strategies play no part here: a toggle listed in the file answers
        /// its enabled flag and any other answers defaultSetting, whereas the real client evaluates
        /// the toggle's strategies against the context.
        /// </summary>
        public bool IsEnabled(string toggleName, UnleashContext context, bool defaultSetting)
        {
            return Toggles().TryGetValue(toggleName, out var toggle) ? toggle.Enabled : defaultSetting;
        }

        public Variant GetVariant(string toggleName) => GetVariant(toggleName, null, null);

        public Variant GetVariant(string toggleName, Variant defaultValue) => GetVariant(toggleName, null, defaultValue);

        public Variant GetVariant(string toggleName, UnleashContext context) => GetVariant(toggleName, context, null);

        public Variant GetVariant(string toggleName, UnleashContext context, Variant defaultValue)
        {
            if (!Toggles().TryGetValue(toggleName, out var toggle))
            {
                return defaultValue ?? Variant.DISABLED_VARIANT;
            }
            // A listed toggle gives a variant named after itself and enabled as the toggle is,
            // while the real client picks among the variants configured on the toggle.
            return new Variant(toggleName, null, toggle.Enabled, toggle.Enabled);
        }

        public void ConfigureEvents(Action<EventCallbackConfig> config)
        {
            config?.Invoke(_events);
        }

        public ICollection<ToggleDefinition> ListKnownToggles()
        {
            return Toggles().Values.ToList();
        }

        /// <summary>
        /// Empty here, whereas the real client stops its background fetching on Dispose.
        /// </summary>
        public void Dispose()
        {
        }

        // Reads the toggles file again whenever it has changed since the last read.
        private Dictionary<string, ToggleDefinition> Toggles()
        {
            // Toggles come from a local file read on demand, not from an Unleash server polled in
            // the background, so a null or non-file UnleashApi leaves every query on its default.
            var api = _settings.UnleashApi;
            if (api == null || !api.IsFile || !File.Exists(api.LocalPath))
            {
                return new Dictionary<string, ToggleDefinition>();
            }
            lock (_lock)
            {
                var writtenAt = File.GetLastWriteTimeUtc(api.LocalPath);
                if (writtenAt == _readAt)
                {
                    return _toggles;
                }
                try
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(api.LocalPath));
                    var toggles = new Dictionary<string, ToggleDefinition>(StringComparer.Ordinal);
                    foreach (var feature in doc.RootElement.GetProperty("features").EnumerateArray())
                    {
                        var name = feature.GetProperty("name").GetString();
                        var enabled = feature.TryGetProperty("enabled", out var e) && e.GetBoolean();
                        // The project comes from AppName and the type defaults to release, while
                        // the real client takes both from the server's feature definitions.
                        toggles[name] = new ToggleDefinition(name, _settings.AppName, feature.TryGetProperty("type", out var t) ? t.GetString() : "release") { Enabled = enabled };
                    }
                    _toggles = toggles;
                    _readAt = writtenAt;
                }
                catch (Exception ex)
                {
                    _events.ErrorEvent?.Invoke(new ErrorEvent { Error = ex });
                }
                return _toggles;
            }
        }
    }
}

namespace Unleash.Internal
{
    public class Variant
    {
        public static readonly Variant DISABLED_VARIANT = new Variant("disabled", null, false, false);

        public Variant(string name, Payload payload, bool enabled, bool featureEnabled)
        {
            Name = name;
            Payload = payload;
            Enabled = enabled;
            FeatureEnabled = featureEnabled;
        }

        public string Name { get; }
        public Payload Payload { get; }
        public bool Enabled { get; }
        public bool FeatureEnabled { get; }
    }

    public class Payload
    {
        public string Type { get; set; }
        public string Value { get; set; }
    }

    public class ToggleDefinition
    {
        public ToggleDefinition(string name, string project, string type)
        {
            Name = name;
            Project = project;
            Type = type;
        }

        public string Name { get; }
        public string Project { get; }
        public string Type { get; }
        public bool Enabled { get; set; }
    }
}
