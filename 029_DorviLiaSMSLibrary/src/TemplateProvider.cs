using DorviLia.SMS.Library.Database.Repositories;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace DorviLia.SMS.Library
{
    /// <summary>
    /// Maps template file names, case-insensitively, to config entry IDs and reads the template
    /// text from ConfigRepository.
    /// </summary>
    public class TemplateProvider : ITemplateProvider
    {
        private readonly ConfigRepository configRepository;

        /// <summary>
        /// A duplicate name, including one differing only in case, throws when this initializer
        /// runs. The IDs are not contiguous, so each new template needs its config ID entered here
        /// explicitly.
        /// </summary>
        [SuppressMessage("Style", "IDE0044:Modifier 'readonly' hinzufügen", Justification = "Is initialized inline")]
        private readonly Dictionary<string, int> templateMapping = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase)
        {
            { "dontUnbookRoomClicked.html", 1088 },
            { "error_recurringmeeting.html", 1089 },
            { "externalInvite.html", 1090 },
            { "externalInviteSkype.html", 1091 },
            { "externalInviteStaticVMR.html", 1092 },
            { "fallbackHeader.html", 1093 },
            { "hostPin.html", 1094 },
            { "internalInvite.html", 1095 },
            { "internalInviteSkype.html", 1096 },
            { "internalInviteStaticVMR.html", 1097 },
            { "notifyOrganizerAboutNoShow.html", 1099 },
            { "notifyOrganizerAboutPostInitInviteesTemplate.html", 1100 },
            { "organizerInvite.html", 1101 },
            { "organizerInviteSkype.html", 1102 },
            { "organizerInviteStaticVMR.html", 1103 },
            { "recordingFooter.html", 1104 },
            { "skypeInsertionTemplate.html", 1105 },
            { "teamsInsertionTemplate.html", 1142 },
            { "googleMeetInsertionTemplate.html", 1143 },
            { "zoomInsertionTemplate.html", 1144 },
            { "forwardedMeetingDeclined.html", 1113 },
            { "forwardedMeetingAccepted.html", 1114 },
            { "notifyOrganizerAboutIncompatibleRoom.html", 1115 },
        };

        /// <param name="configRepository">The configuration repository to load the templates from the database</param>
        public TemplateProvider(ConfigRepository configRepository)
        {
            this.configRepository = configRepository;
        }

        /// <summary>
        /// Returns the content of the requested template or an empty string, if it does not exist.
        /// </summary>
        /// <param name="templateName">The name of the template (the key in the templateMapping table)</param>
        /// <returns>The content of the requested template or an empty string, if it does not exist.</returns>
        public string GetTemplate(string templateName)
        {
            // Names not in the table return an empty string without reading the repository. A null
            // name throws from ContainsKey.
            if (!templateMapping.ContainsKey(templateName))
            {
                return string.Empty;
            }
            return configRepository.Get(templateMapping[templateName]).GetValue<string>();
        }
    }
}
