using System.ComponentModel;
using DorviLia.Core.Integrations.MicrosoftGraph;

namespace DorviLia.ConfigV2.Helpers
{
    /// <summary>
    /// Represents a selectable Microsoft Azure cloud environment for UI controls.
    /// </summary>
    /// <param name="Value">The selected Microsoft cloud environment.</param>
    /// <param name="Text">The human-readable description shown in the UI.</param>
    public record MicrosoftCloudEnvironmentOption(GraphEnvironment Value, string Text);

    /// <summary>
    /// Provides helpers for mapping Microsoft cloud environment values to UI labels.
    /// </summary>
    public static class MicrosoftCloudEnvironmentHelper
    {
        /// <summary>
        /// Gets the selectable Microsoft cloud environment options for Blazor UI controls.
        /// </summary>
        public static IReadOnlyList<MicrosoftCloudEnvironmentOption> Options { get; } =
        [
            new(GraphEnvironment.Global, GetCloudEnvironmentLabel(GraphEnvironment.Global)),
            new(GraphEnvironment.USGovernment, GetCloudEnvironmentLabel(GraphEnvironment.USGovernment)),
            new(GraphEnvironment.USGovernmentDOD, GetCloudEnvironmentLabel(GraphEnvironment.USGovernmentDOD))
        ];

        /// <summary>
        /// Gets the description text configured for a Microsoft cloud environment value.
        /// </summary>
        /// <param name="cloudEnvironment">The stored Microsoft cloud environment value.</param>
        public static string GetCloudEnvironmentLabel(string cloudEnvironment)
        {
            // Stored text is labelled by whatever GraphEnvironmentParser.ParseOrDefault yields for
            // it.
            return GetCloudEnvironmentLabel(GraphEnvironmentParser.ParseOrDefault(cloudEnvironment));
        }

        /// <summary>
        /// Gets the description text configured for a Microsoft cloud environment value.
        /// </summary>
        /// <param name="cloudEnvironment">The Microsoft cloud environment value.</param>
        public static string GetCloudEnvironmentLabel(GraphEnvironment cloudEnvironment)
        {
            // An undefined numeric value has no matching field, so the label falls back to its
            // digits.
            var memberInfo = typeof(GraphEnvironment).GetField(cloudEnvironment.ToString());
            var descriptionAttribute = memberInfo?.GetCustomAttributes(typeof(DescriptionAttribute), false)
                .FirstOrDefault() as DescriptionAttribute;

            // Members without a [Description] show their enum name.
            return descriptionAttribute?.Description ?? cloudEnvironment.ToString();
        }
    }
}
