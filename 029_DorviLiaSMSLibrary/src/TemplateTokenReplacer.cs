/*
 * Fills text templates from an object's properties. Each readable property of the declared type T
 * becomes a "%Name%" token, and a "%if Name%...%endif Name%" block is kept or cut depending on
 * whether the value is set. ObjectToString formats the values, showing dates in the configured
 * culture and, if one is configured, in the configured time zone.
 */
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.SMS.Library.Extensions;
using DorviLia.SMS.Library.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using Microsoft.Extensions.Logging;

namespace DorviLia.SMS.Library
{
    public class TemplateTokenReplacer
    {
        private readonly ILogger<TemplateTokenReplacer> logger;
        private readonly ApplicationSettings applicationSettings;
        private TimeZoneInfo timeZone;
        private CultureInfo culture = CultureInfo.CurrentCulture;

        public TemplateTokenReplacer(ILogger<TemplateTokenReplacer> logger, ApplicationSettings applicationSettings)
        {
            this.logger = logger;
            this.applicationSettings = applicationSettings;
            // The culture and time zone settings are looked up once here; an unknown name throws
            // from the constructor.
            if (!string.IsNullOrEmpty(applicationSettings.AdvancedSettings.EmailTemplateCulture))
            {
                culture = CultureInfo.GetCultureInfo(applicationSettings.AdvancedSettings.EmailTemplateCulture);
            }
            if (!string.IsNullOrEmpty(applicationSettings.AdvancedSettings.EmailTemplateTimezone))
            {
                timeZone = TimeZoneInfo.FindSystemTimeZoneById(applicationSettings.AdvancedSettings.EmailTemplateTimezone);
            }
        }

        public string ReplaceMessageTemplateTokensForObject<T>(string templateText, T objectContainingTheProperties)
        {
            if (objectContainingTheProperties == null)
            {
                return templateText;
            }

            // Uses typeof(T), so properties that exist only on a derived runtime type are not
            // replaced.
            foreach (var prop in typeof(T).GetProperties())
            {
                if (!prop.CanRead)
                {
                    continue;
                }

                string value;
                if (prop.GetValue(objectContainingTheProperties, null) != null)
                {
                    value = ObjectToString(prop.GetValue(objectContainingTheProperties));
                }
                else
                {
                    // Null becomes "Not Set", which Replace treats like an empty value and so
                    // removes conditional blocks for it.
                    value = "Not Set";
                }
                var tokenName = prop.Name;
                templateText = this.Replace(templateText, tokenName, value);

                // The same value also replaces a token named after each DisplayName attribute, so
                // a token such as "%Start Time%" works alongside the property name.
                foreach (var attr in prop.GetCustomAttributes(true))
                {
                    var attDisplayName = attr as DisplayNameAttribute;
                    if (attDisplayName == null)
                        continue;

                    tokenName = attDisplayName.DisplayName;
                    templateText = this.Replace(templateText, tokenName, value);
                }
            }
            return templateText;
        }

        public string Replace(string templateText, string propertyName, string value)
        {
            var startToken = "%if " + propertyName + "%";
            var endToken = "%endif " + propertyName + "%";

            var startTokenIndex = templateText.IndexOf(startToken);
            var endTokenIndex = templateText.IndexOf(endToken);
            // Only the first start and end markers are located; unless both are present, the name
            // is treated as a plain token.
            if (startTokenIndex < 0 || endTokenIndex < 0)
            {
                return templateText.Replace("%" + propertyName + "%", value);
            }

            if (string.IsNullOrEmpty(value) || value == "Not Set")
            {
                // Example: "A%if Room%R=%Room%%endif Room%B" becomes "AB" when Room is empty, and
                // "AR=XB" when it is "X".
                return templateText.Remove(startTokenIndex, endTokenIndex + endToken.Length - startTokenIndex);
            }

            return templateText
                .Replace(startToken, "")
                .Replace(endToken, "")
                .Replace("%" + propertyName + "%", value);
        }

        private string ObjectToString(object obj)
        {
            // Participant lists become their display names, separated by commas.
            if (obj is List<ScheduledParticipant>)
            {
                return ((List<ScheduledParticipant>)obj).DisplayNameToCommaSeparatedList();
            }
            if (obj is DateTime)
            {
                if (timeZone != null)
                {
                    try
                    {
                        // ToUniversalTime leaves a Utc value as it is and treats a Local or
                        // Unspecified value as local time before converting to the configured
                        // zone.
                        var output = TimeZoneInfo.ConvertTimeFromUtc(((DateTime)obj).ToUniversalTime(), timeZone);
                        return output.ToString(culture);
                    }
                    catch (Exception e)
                    {
                        logger.JalviviaWarning("Failed to convert to timezone '" + applicationSettings.AdvancedSettings.EmailTemplateTimezone + "': " + e.Message);
                    }
                }
                // Reached without a zone or after a failed conversion, in which case the original
                // value is printed unconverted.
                return ((DateTime)obj).ToString(culture);
            }
            return obj.ToString();
        }
    }
}
