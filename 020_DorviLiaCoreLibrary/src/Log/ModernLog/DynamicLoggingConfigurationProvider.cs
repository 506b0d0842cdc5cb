using System;
using System.Collections.Generic;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace DorviLia.Core.Library.Log.ModernLog
{
    /// <summary>
    /// Configuration provider that raises the root log level to Trace while debug mode is turned on.
    /// This allows log messages of levels not typically visible to become visible.
    /// </summary>
    public sealed class DynamicLoggingConfigurationProvider : ConfigurationProvider, IConfigurationSource, IDisposable
    {
        private readonly IOldDebugModeChangedNotifier _debugModeNotifier;
        /// <summary>
        /// Holds at most the one override key. When empty, the provider contributes nothing and the
        /// other configuration sources decide the levels.
        /// </summary>
        private readonly Dictionary<string, string?> _logLevels = [];
        private readonly bool _consoleLogWhenDebugModeChanges;

        public DynamicLoggingConfigurationProvider(IOldDebugModeChangedNotifier debugModeNotifier, bool consoleLogWhenDebugModeChanges)
        {
            _debugModeNotifier = debugModeNotifier;
            _consoleLogWhenDebugModeChanges = consoleLogWhenDebugModeChanges;
            _debugModeNotifier.OnDebugModeChanged += OnDebugModeChanged;
        }

        /// <summary>
        /// Acts as its own source, so config.Add registers this same instance together with its
        /// event subscription.
        /// </summary>
        public IConfigurationProvider Build(IConfigurationBuilder builder) => this;

        private void OnDebugModeChanged(object? sender, DebugModeChangedEventArgs e)
        {
            // The logger runs after the config provider, so we can't see the changed values unless we do it
            // this way. The logger should get the change triggered by us.
            if (_consoleLogWhenDebugModeChanges) { Console.WriteLine($"DebugModeWasTurnedOn {e.DebugModeWasTurnedOn}"); }

            if (e.DebugModeWasTurnedOn)
            {
                // Targets only the 'DorviLia' root category. Logging filters pick the longest
                // matching category, so settings such as 'DorviLia.ResourceManager' still win.
                _logLevels["Logging:LogLevel:DorviLia"] = "Trace";
            }
            else
            {
                _logLevels.Remove("Logging:LogLevel:DorviLia");
            }

            // Data must be refreshed before OnReload fires the change token, or listeners
            // re-reading configuration would get the old values.
            Load();
            OnReload();
        }

        /// <summary>
        /// Copies the dictionary, so edits to _logLevels stay invisible until the next Load.
        /// </summary>
        public override void Load() => Data = new Dictionary<string, string?>(_logLevels);

        public void Dispose() => _debugModeNotifier.OnDebugModeChanged -= OnDebugModeChanged;
    }
}
