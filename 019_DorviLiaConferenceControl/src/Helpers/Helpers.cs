/*
 * Static utilities used across the service. The largest part filters scheduled meetings and live
 * conferences against a CustomViewCriteria: the MeetsCriteria methods read the criteria's public
 * properties by reflection, skip unset ones, and ask the matching HasPropertyWithValue method to
 * test each set property by its name. The rest extract hosts from URIs, compare dotted version
 * strings, tidy dial-in URIs, fill, decrypt and check configuration, and retry an async call until
 * a condition holds or time runs out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.ConferenceControl.Helpers
{
    public static class Helpers
    {
        public static string StripUri(string uri)
        {
            System.Uri myUri = new System.Uri(uri);
            return myUri.Host;
        }

        public static string StripAndReplaceUri(string uri)
        {
            // Null or empty input is passed back unchanged instead of reaching the Uri
            // constructor.
            if (string.IsNullOrEmpty(uri))
            {
                return uri;
            }
            if (uri.Contains("*"))
            {
                uri = uri.Replace("*", "127.0.0.1");
            }
            else if (uri.Contains("localhost"))
            {
                uri = uri.Replace("localhost", "127.0.0.1");
            }
            return Helpers.StripUri(uri);
        }

        /// <summary>
        /// Case-insensitive substring test in one direction: string2 must occur inside string1.
        /// ("Board Review", "board") is true, the reverse is false, and a null or empty argument on
        /// either side is false.
        /// </summary>
        private static bool StringAreSimilar(string string1, string string2)
        {
            if (!String.IsNullOrEmpty(string1) && !String.IsNullOrEmpty(string2) && string1.ToLower().Contains(string2.ToLower()))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Compares two addresses by their domain, case-insensitively. Both empty counts as equal,
        /// one empty as different.
        /// </summary>
        private static bool DomainComparison(string domain1, string domain2)
        {
            if (string.IsNullOrEmpty(domain1) && string.IsNullOrEmpty(domain2))
            {
                return true;
            }
            if ((!string.IsNullOrEmpty(domain1) && string.IsNullOrEmpty(domain2)) || (string.IsNullOrEmpty(domain1) && !string.IsNullOrEmpty(domain2)))
            {
                return false;
            }
            
            var regexMatch = new Regex(@"(?<=@)(.*)");
            var domainOne = domain1.Contains("@") ? regexMatch.Match(domain1.ToLower()).Value : domain1.ToLower();
            var domainTwo = domain2.Contains("@") ? regexMatch.Match(domain2.ToLower()).Value : domain2.ToLower();
            
            return domainOne.Equals(domainTwo);
        }

        /// <summary>
        /// Tests one criterion of a scheduled meeting, named by a CustomViewCriteria property and
        /// given its value as dynamic. The value is a string or a List&lt;string&gt; depending on
        /// the case.
        /// </summary>
        private static bool ScheduledConferenceHasPropertyWithValue(string criteriaPropName, dynamic criteriaPropValue, DorviLia.ConferenceControl.CoreBridge.CoreDBbridge.Models.SynergyControlMeeting meeting, Dictionary<string, Models.Conference> matchedConferences)
        {
            bool hasProperty = false;

            Models.Conference conferenceMeeting;
            // TryGetValue leaves conferenceMeeting null when the meeting has no matched live
            // conference, which the Participants case checks.
            matchedConferences.TryGetValue(meeting.Id, out conferenceMeeting);

            switch (criteriaPropName)
            {
                case "MeetingSubject":
                    if (StringAreSimilar(meeting.Subject, criteriaPropValue))
                    {
                        hasProperty = true;
                    }
                    break;
                case "DialInUri":
                    if (StringAreSimilar(meeting.DialinURI, criteriaPropValue))
                    {
                        hasProperty = true;
                    }
                    break;
                case "Invitees":
                    // A meeting satisfies an invitee term when the term appears in the organizer's
                    // email or in any invitee's email.
                    List<string> invitees = criteriaPropValue;
                    foreach (var invitee in invitees)
                    {
                        if (StringAreSimilar(meeting.OrganizerEmail, invitee) || meeting.Invitees.FindAll(inv => StringAreSimilar(inv.Email, invitee)).Count > 0)
                        {
                            hasProperty = true;
                        }
                        else
                        {
                            hasProperty = false;
                        }

                    }
                    break;
                case "Participants":
                    List<string> participants = criteriaPropValue;
                    foreach (var part in participants)
                    {
                        // Participants can only match when a live conference was matched to this
                        // meeting, since names come from its participant list.
                        if (conferenceMeeting != null && conferenceMeeting.Participants.FindAll(p => StringAreSimilar(p.Name, part)).Count > 0)
                        {
                            hasProperty = true;
                        }
                        else
                        {
                            hasProperty = false;
                        }

                    }
                    break;
                case "Rooms":
                    List<string> rooms = criteriaPropValue;
                    foreach (var room in rooms)
                    {
                        if (meeting.Resources.FindAll(res => StringAreSimilar(res.Email, room)).Count > 0)
                        {
                            hasProperty = true;
                        }
                        else
                        {
                            hasProperty = false;
                        }

                    }
                    break;
                case "WarningTypes":
                    List<string> warningCriteria = criteriaPropValue;
                    foreach (var crit in warningCriteria)
                    {
                        if (meeting.Resources != null)
                        {
                            if (meeting.Resources.Exists(m => m.ResourceWarnings.WarningOnOBTP == true))
                            {
                                hasProperty = true;
                                continue;
                            }
                            else
                            {
                                hasProperty = false;
                            }
                        }
                        else
                        {
                            hasProperty = false;
                        }
                    }
                    break;
                case "MeetingOwner":
                    if (StringAreSimilar(meeting.OrganizerEmail, criteriaPropValue))
                    {
                        hasProperty = true;
                    }
                    break;
                case "MeetingType":
                    // The core meeting type overrides the meeting's own type whenever it is
                    // present and neither 0 nor -1.
                    string meetingTypeCriteria = meeting.MeetingType.ToString();
                    if (meeting.Coremeetingdata != null && meeting.Coremeetingdata.Coremeetingtype != 0 && (int)meeting.Coremeetingdata.Coremeetingtype != -1)
                    {
                        meetingTypeCriteria = meeting.Coremeetingdata.Coremeetingtype.ToString();
                    }
                    if (StringAreSimilar(meetingTypeCriteria, criteriaPropValue))
                    {
                        hasProperty = true;
                    }
                    break;
                default:
                    // Any other property name, including Domains, gives false for scheduled
                    // meetings.
                    hasProperty = false;
                    break;
            }

            if (hasProperty)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Decides whether a scheduled meeting passes a custom view. A criterion counts as set when
        /// a non-list, non-MeetingTiming property is non-null, or a List&lt;string&gt; property is
        /// non-null and non-empty; MeetingTiming properties are never tested here.
        /// </summary>
        public static bool ScheduledConeferenceMeetsCritera(DorviLia.ConferenceControl.CoreBridge.CoreDBbridge.Models.SynergyControlMeeting meeting, DorviLia.ConferenceControl.Models.CustomViewCriteria customViewCriteria, Dictionary<string, Models.Conference> matchedConferences, bool allCriteriaNeedsToBeMet = true)
        {
            var emptyResult = true;
            var anyInCriteriaTrue = true;
            PropertyInfo[] properties = typeof(DorviLia.ConferenceControl.Models.CustomViewCriteria).GetProperties();
            foreach (var prop in properties.ToList())
            {
                // && binds tighter than ||, so this groups like the explicitly bracketed test in
                // ActiveConferenceMeetsCriteria.
                if (prop.PropertyType != typeof(List<string>) && prop.GetValue(customViewCriteria, null) != null && prop.PropertyType != typeof(Models.MeetingTiming) ||
                   (prop.PropertyType == typeof(List<string>) && prop.GetValue(customViewCriteria, null) != null && ((List<string>)prop.GetValue(customViewCriteria, null)).Count > 0))
                {
                    emptyResult = false;
                    if (ScheduledConferenceHasPropertyWithValue(prop.Name, prop.GetValue(customViewCriteria, null), meeting, matchedConferences))
                    {
                        // In AND mode a failing criterion sets anyInCriteriaTrue to false and
                        // nothing resets it. In OR mode the first match returns true. Example:
                        // subject "board" and one room, where the meeting matches only the
                        // subject: AND gives false, OR gives true.
                        if (allCriteriaNeedsToBeMet)
                            continue;
                        else
                        {
                            anyInCriteriaTrue = true;
                            break;
                        }
                            
                    }
                    else
                        anyInCriteriaTrue = false;
                }
            }

            // With no criterion set, every meeting passes.
            if (emptyResult) return true;
            if (anyInCriteriaTrue == true) return true;

            return false;
        }

        public static List<DorviLia.ConferenceControl.CoreBridge.CoreDBbridge.Models.SynergyControlMeeting> ScheduledConferencesCustomViewFiltering(List<DorviLia.ConferenceControl.CoreBridge.CoreDBbridge.Models.SynergyControlMeeting> scheduledConferences, DorviLia.ConferenceControl.Models.CustomViewCriteria customViewCriteria, Dictionary<string, Models.Conference> matchedConferences)
        {
            // Uses the default AND mode; FindAll keeps the input order.
            return new List<CoreBridge.CoreDBbridge.Models.SynergyControlMeeting>(scheduledConferences.FindAll(conf => ScheduledConeferenceMeetsCritera(conf, customViewCriteria, matchedConferences)));
        }

        /// <summary>
        /// Live-conference counterpart of the scheduled check. Most cases fall back to the attached
        /// scheduled meeting, which may be null.
        /// </summary>
        private static bool ActiveConferenceHasPropertyWithValue(string criteriaPropName, dynamic criteriaPropValue, Models.Conference conference)
        {
            bool hasProperty = false;
            switch (criteriaPropName)
            {
                case "MeetingOwner":
                    if (conference.ScheduledMeeting != null && StringAreSimilar(conference.ScheduledMeeting.OrganizerEmail, criteriaPropValue))
                    {
                        hasProperty = true;
                    }
                    break;
                // DialInUri is matched in the same way, against the conference URI or the
                // scheduled VMR name.
                case "MeetingSubject": //Search against conference name and conference subject
                    if (StringAreSimilar(conference.Name, criteriaPropValue) || (conference.ScheduledMeeting != null && StringAreSimilar(conference.ScheduledMeeting.Subject, criteriaPropValue)))
                    {
                        hasProperty = true;
                    }
                    break;
                case "DialInUri":
                    if (StringAreSimilar(conference.Uri, criteriaPropValue) || (conference.ScheduledMeeting != null && StringAreSimilar(conference.ScheduledMeeting.VMRName, criteriaPropValue)))
                    {
                        hasProperty = true;
                    }
                    break;
                case "Domains":
                    List<string> domains = criteriaPropValue;
                    // Each domain is tried against the conference name, every participant's
                    // destination address, and the scheduled dial-in URI. When McuName equals one
                    // specific literal, outgoing participants' source addresses are also tried.
                    // The first domain that matches ends the loop with true.
                    foreach (var dom in domains)
                    {
                        if (DomainComparison(conference.Name, dom) || conference.Participants.Where(part => DomainComparison(part.DestinationAddress, dom)).ToList().Count > 0 || 
                            ((conference.McuName == "Pexip") && conference.Participants.Where(part => (part.Direction == "outgoing") && DomainComparison(part.SourceAddress, dom)).ToList().Count > 0) || 
                            (conference.ScheduledMeeting != null && DomainComparison(conference.ScheduledMeeting.DialinURI, dom)))
                        {
                            hasProperty = true;
                            break;
                        }
                        else 
                        {
                            hasProperty = false;
                        }
                    }
                    break;
                case "Invitees":
                    // Conferences that are not scheduled meetings have no invitee list and fail
                    // this criterion.
                    if (!conference.IsScheduledMeeting) break;
                    List<string> invitees = criteriaPropValue;
                    foreach (var invitee in invitees)
                    {
                        if (conference.ScheduledMeeting.Invitees.Where(p => StringAreSimilar(p.Email, invitee)).ToList().Count > 0)
                        {
                            hasProperty = true;
                        }
                        else
                        {
                            hasProperty = false;
                        }
                    }
                    break;
                case "Participants":
                    List<string> participants = criteriaPropValue;
                    foreach (var part in participants)
                    {
                        if (conference.Participants.Where(p => StringAreSimilar(p.Name, part)).ToList().Count > 0)
                        {
                            hasProperty = true;
                        }
                        else
                        {
                            hasProperty = false;
                        }

                    }
                    break;
                case "WarningTypes":
                    foreach (var crit in (List<string>)criteriaPropValue)
                    {
                        if (conference.IsScheduledMeeting && conference.ScheduledMeeting.Resources != null && conference.ScheduledMeeting.Resources.Exists(r => r.ResourceWarnings.WarningOnOBTP == true))
                        {
                            hasProperty = true;
                            continue;
                        }
                        else
                        {
                            hasProperty = false;
                        }
                    }
                    break;
                case "MeetingType":
                    // With no scheduled meeting this stays null, and StringAreSimilar then returns
                    // false.
                    string meetingTypeCriteria = null;
                    if(conference.ScheduledMeeting != null)
                    {
                        meetingTypeCriteria = conference.ScheduledMeeting.MeetingType.ToString();
                    }
                    if (conference.ScheduledMeeting != null && conference.ScheduledMeeting.Coremeetingdata != null && conference.ScheduledMeeting.Coremeetingdata.Coremeetingtype != 0 && (int)conference.ScheduledMeeting.Coremeetingdata.Coremeetingtype != -1)
                    {
                        meetingTypeCriteria = conference.ScheduledMeeting.Coremeetingdata.Coremeetingtype.ToString();
                    }
                    if (StringAreSimilar(meetingTypeCriteria, criteriaPropValue))
                    {
                        hasProperty = true;
                    }
                    break;
                default:
                    hasProperty = false;
                    break;
            }

            if (hasProperty)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Same counting of set criteria and the same AND/OR handling as the scheduled version,
        /// applied through ActiveConferenceHasPropertyWithValue.
        /// </summary>
        public static bool ActiveConferenceMeetsCriteria(Models.Conference conference, Models.CustomViewCriteria customViewCriteria, bool allCriteriaNeedsToBeMet = true)
        {
            var emptyResult = true;
            var anyInCriteriaTrue = true;
            PropertyInfo[] properties = typeof(DorviLia.ConferenceControl.Models.CustomViewCriteria).GetProperties();
            foreach (var prop in properties.ToList())
            {
                if ((prop.PropertyType != typeof(List<string>) && prop.GetValue(customViewCriteria, null) != null && prop.PropertyType != typeof(Models.MeetingTiming)) || 
                    (prop.PropertyType == typeof(List<string>) && prop.GetValue(customViewCriteria, null) != null && ((List<string>)prop.GetValue(customViewCriteria, null)).Count > 0))
                {
                    emptyResult = false;
                    if (ActiveConferenceHasPropertyWithValue(prop.Name, prop.GetValue(customViewCriteria, null), conference))
                    {
                        if (allCriteriaNeedsToBeMet)
                            continue;
                        else
                        {
                            anyInCriteriaTrue = true;
                            break;
                        }
                    }
                    else
                        anyInCriteriaTrue = false;
                }
            }

            if (emptyResult) return true;
            if (anyInCriteriaTrue == true) return true;

            return false;
        }

        public static List<Models.Conference> ActiveConferencesCustomViewFiltering(List<Models.Conference> activeConferences, Models.CustomViewCriteria customViewCriteria)
        {
            // Filters live conferences in AND mode, keeping their order.
            return new List<Models.Conference>(activeConferences.FindAll(conf => ActiveConferenceMeetsCriteria(conf, customViewCriteria)));
        }



        /// <summary>
        /// Compares dotted versions segment by segment over the shorter length. An empty new
        /// version is never an increment; an empty old version paired with a non-empty new one
        /// always is.
        /// </summary>
        public static bool SoftwareVersionIsIncremented(string oldVersion, string newVersion)
        {
            if (String.IsNullOrEmpty(newVersion))
            {
                return false;
            }
            if (String.IsNullOrEmpty(oldVersion) && !String.IsNullOrEmpty(newVersion))
            {
                return true;
            }

            var oldVersionArr = oldVersion.Split('.');
            var newVersionArr = newVersion.Split('.');
            var count = oldVersionArr.Length <= newVersionArr.Length ? oldVersionArr.Length : newVersionArr.Length;
            bool sameVersion = false;
            for (int i = 0; i < count; i++)
            {
                int oldSegment;
                int newSegment;

                // Non-numeric segments: both non-numeric gives false, a number replacing text
                // gives true, text replacing a number gives false. Example: "1.a" to "1.2" is
                // true.
                if (!int.TryParse(oldVersionArr[i], out oldSegment) && !int.TryParse(newVersionArr[i], out newSegment))
                {
                    return false;
                }
                if (!int.TryParse(oldVersionArr[i], out oldSegment) && int.TryParse(newVersionArr[i], out newSegment))
                {
                    return true;
                }
                if (int.TryParse(oldVersionArr[i], out oldSegment) && !int.TryParse(newVersionArr[i], out newSegment))
                {
                    return false;
                }
                if (int.TryParse(oldVersionArr[i], out oldSegment) && int.TryParse(newVersionArr[i], out newSegment))
                {
                    // The first differing numeric segment decides: "1.3" to "1.2.5" is false at
                    // the second segment.
                    if (oldSegment < newSegment)
                    {
                        return true;
                    }
                    else if (oldSegment > newSegment)
                    {
                        return false;
                    }
                    else
                    {
                        sameVersion = true;
                    }
                }
            }
            // All shared segments equal and the new version longer: "1.2" to "1.2.1" is true,
            // while "1.2" to "1.2" is false.
            if (count == oldVersionArr.Length && count < newVersionArr.Length && sameVersion)
            {
                return true;
            }
            return false;
        }

		public static string PurifyTeamsDialInUri(string dialInUriTeams)
		{
			// Input with no asterisk is returned as is.
			if (!dialInUriTeams.Contains("*"))
			{
				return dialInUriTeams;
			}

			int astrixIndex = 0;
			// Every asterisk is removed. astrixIndex keeps the position of the last removal in the
			// shortened string, and one dot is inserted there. "abc*def" becomes "abc.def"; "a**b"
			// becomes "a.b".
			while (dialInUriTeams.Contains("*"))
			{
				astrixIndex = dialInUriTeams.IndexOf("*");
				dialInUriTeams = dialInUriTeams.Remove(astrixIndex, 1);
            }

			dialInUriTeams = dialInUriTeams.Insert(astrixIndex, ".");
			return dialInUriTeams;
		}

        /// <summary>
        /// Builds a new dictionary on each call. The colon in the keys puts all entries under a
        /// "heartbeat" section when the dictionary is loaded as configuration; the version is read
        /// at call time.
        /// </summary>
        public static Dictionary<string, string> GetHeartBeatConfig()
        {
            Dictionary<string, string> config = new Dictionary<string, string>
            {
                {"heartbeat:ServiceId", "28d81ecf-867e-445f-95cc-3a1478303dcb"},
                {"heartbeat:Name", "Synergy CONTROL"},
                {"heartbeat:Type", "control"},
                {"heartbeat:Role", "master"},
                {"heartbeat:Version", ProgramVersion.Version.GetVersion()}
            };

            return config;
        }

        public static void AddBoostrapConfigData(Models.Config.Config config, DorviLia.Appliance.Core.Library.Database.Bootstrap.BootstrapPersistentData bootstrapConfig)
        {
            // Overwrites the database connection settings with the bootstrap values. The port is
            // stored as text, the admin user name is a fixed literal, and both the encrypted and
            // decrypted password forms are kept.
            config.CoreDBsettings.ServerAddress = bootstrapConfig.DatabaseHostname;
            config.CoreDBsettings.Port = bootstrapConfig.DatabasePort.ToString();
            config.CoreDBsettings.DBname = bootstrapConfig.DatabaseMain.DatabaseName;
            config.CoreDBsettings.AdminUsername = "postgres";
            config.CoreDBsettings.AdminPasswordCipherBase64 = bootstrapConfig.DatabaseMain.DatabasePasswordEncrypted;
            config.CoreDBsettings.AdminPassword = bootstrapConfig.DatabaseMain.DatabasePasswordDecrypted;
        }

        public static void DecryptConfigPasswords(Models.Config.Config config, Microsoft.Extensions.Logging.ILogger logger)
        {
            try
            {
                // Only bridge configs with a non-blank cipher are decrypted. An exception stops
                // the ForEach, so later bridges keep their previous Password; the error is logged
                // and not rethrown.
                config.BridgeConfigs.FindAll(m => !string.IsNullOrWhiteSpace(m.PasswordCipherBase64)).ForEach(bc => bc.Password = DorviLia.Appliance.Core.Library.EncryptionHelper.tryDecrypt(bc.PasswordCipherBase64));
            }
            catch (Exception e)
            {
                logger.JalviviaError("Could not decrypt passwords " + e);
            }
        }

        public static bool ConfigIsValid(Models.Config.Config config, Microsoft.Extensions.Logging.ILogger logger)
        {
            // A null config is invalid. When OAuth is enabled, a missing client id or redirect URI
            // is logged and makes it invalid; nothing else is checked.
            if (config is null) return false;
            if(config.UseOAuth)
            {
                if(String.IsNullOrEmpty(config.OAuthClientConfig.ClientId) || String.IsNullOrEmpty(config.OAuthClientConfig.RedirectUri))
                {
                    logger.JalviviaError("Azure OAuth is enabled but not properly configured.");
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Calls asyncMethod repeatedly with the same parameters, 200 ms apart. It stops when
        /// decisionMethod, given a one-element list holding the latest result, returns true, or
        /// when the counted time exceeds the timeout; the latest result is returned either way.
        /// </summary>
        public static async Task<T> RepeatMethodWithinGivenTimeout<T>(Func<List<object>, Task<T>> asyncMethod, Func<List<object>, bool> decisionMethod, int timeOutSeconds, List<object> parameters)
        {
            var tryInterval = 200; //ms
            T result = default(T);
            decimal elapsedTime = 0;
            while (true)
            {
                var resultTask = await asyncMethod(parameters);
                // Only the fixed interval is counted, not the time asyncMethod takes. Math.Round
                // on a decimal rounds halves to even. With timeOutSeconds 2, the 13th attempt
                // counts 2600 ms, which rounds to 3 seconds and ends the loop even if the decision
                // is still false.
                elapsedTime += tryInterval;
                if (decisionMethod(new List<object> { resultTask }) || Math.Round(elapsedTime / 1000) > timeOutSeconds)
                {
                    result = resultTask;
                    break;
                }
                await Task.Delay(tryInterval);
            }

            return result;
        }
    }
}
