/*
 * Connects endpoint calendars to Exchange Web Services and turns their appointments into Meeting
 * records. GetUpdatedMeetings lets up to four parallel workers page through GetUpdates for each
 * endpoint mailbox. It then processes each calendar in turn: recurring series go to
 * HandleRecurringMeeting, others to the inherited HandleMeeting, and an initial sync reads a
 * two-year calendar view through GetAllFutureMeeting instead. AnalyzeMeeting loads extra
 * appointment properties and runs join matching around AppointmentToMeeting. All calls share one
 * lazily built ExchangeService per thread, and a calendar's sync cookie is saved only after its
 * changes have been processed.
 */
using Microsoft.Exchange.WebServices.Data;
using Microsoft.Extensions.Logging;
using DorviLia.SMS.Library.CalendarIntegration;
using DorviLia.SMS.Library.Database.Repositories;
using DorviLia.SMS.Library.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.Helpers.Collections;
using DorviLia.Core.Library;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using DorviLia.Appliance.Core.Library.StatusUpdating;
using DorviLia.Appliance.Core.Library.Models.Join;
using DorviLia.SMS.Library.Profiling;
using Microsoft.Identity.Client;

namespace DorviLia.SMS.Library
{
    /// <summary>
    /// Exchange implementation of CalendarIntegrationAPIAbstract. Database access and the
    /// single-meeting handlers (HandleMeeting, addOrUpdateMeeting, deleteMeeting) are inherited.
    /// This class supplies the EWS reads and writes, the reconciliation of recurring series, and
    /// the Exchange-specific equality rules for occurrences.
    /// </summary>
    public class CalendarIntegrationAPIExchange : CalendarIntegrationAPIAbstract
    {
        ILogger<CalendarIntegrationAPIExchange> _logger;
        /// <summary>
        /// ThreadStatic gives each thread its own copy of this field, shared by every instance of
        /// the class on that thread. Each thread that touches ExchangeAPIService builds its own
        /// service on first use, so the Parallel.For workers in GetUpdatedMeetings never share one.
        /// Apart from the OAuth token, the settings read during that build stay as they were for
        /// the life of the thread.
        /// </summary>
        [ThreadStatic]
        private static ExchangeService exchangeAPIService;

        /// <summary>
        /// Used only in VerifyAndUpdateCalendarWithDialInInfo, for Skype meetings when
        /// InsertSkypeInviteTemplate is enabled.
        /// </summary>
        private readonly SkypeTemplateInserter _skypeTemplateInserter;
        /// <summary>
        /// Used only in the failure path of VerifyAndUpdateCalendarWithDialInInfo to alert the
        /// administrator about calendar access problems.
        /// </summary>
        private readonly NotificationManager _notificationManager;

        /// <summary>
        /// Client-credential token requests ask for the resource's .default scope, which grants the
        /// application permissions configured for the app rather than named delegated scopes.
        /// </summary>
        private string[] _ewsScopes = new string[] { "https://outlook.office365.com/.default" };
        /// <summary>
        /// Returns this thread's service and creates it on first access. URL, authentication mode,
        /// impersonation and proxy are read from configuration only during that first build. After
        /// that, only the OAuth token is refreshed, once per access.
        /// </summary>
        private ExchangeService ExchangeAPIService
        {
            get
            {
                if (exchangeAPIService == null)
                {
                    exchangeAPIService = new ExchangeService(ExchangeVersion.Exchange2010_SP2);
                    // new Uri throws when EWSURL is not a valid absolute URI, and the exception
                    // propagates out of the getter to the calling EWS operation.
                    exchangeAPIService.Url = new Uri(GetCurrentConfiguration().EWSURL);
                    // The OAuth branch is taken only when client id, secret and tenant are all
                    // non-empty. Otherwise the service account logs on with its user name,
                    // decrypted password and domain.
                    if (UseOauth())
                    {
                        exchangeAPIService.Credentials = GetOAuthCredentials();
                        // With an app-only token, requests run as the configured service account.
                        // Impersonation names its SMTP address, and the X-AnchorMailbox header
                        // carries the same address so the request is routed to that mailbox.
                        exchangeAPIService.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, GetCurrentConfiguration().EWSServiceAccountUsername);
                        exchangeAPIService.HttpHeaders.Add("X-AnchorMailbox", GetCurrentConfiguration().EWSServiceAccountUsername);
                    }
                    else
                    {
                        // The password is stored encrypted in configuration and passed through
                        // EncryptionHelper.tryDecrypt before use; the domain comes from EWSDomain.
                        exchangeAPIService.Credentials = new WebCredentials(GetCurrentConfiguration().EWSServiceAccountUsername, EncryptionHelper.tryDecrypt(GetCurrentConfiguration().EWSServiceAccountPassword), GetCurrentConfiguration().EWSDomain);
                        exchangeAPIService.PreAuthenticate = true;
                        // Reads the runtime switch System.Net.Security.UseManagedNtlm. When the
                        // switch is missing or false the getter throws, so this credential mode
                        // requires the switch to be enabled in the project file.
                        AppContext.TryGetSwitch("System.Net.Security.UseManagedNtlm", out var UseManagedNtlm);
                        if (!UseManagedNtlm)
                        {
                            throw new System.Exception("UseManagedNtlm is missing in the project file");
                        }
                    }

                    if (GetCurrentConfiguration().ProxyServerConnectExchange)
                    {
                        // The Uri is formed as "{address}:{port}" with the address used verbatim,
                        // so ProxyServerAddress must already include its scheme and host; a port
                        // of 8080 simply appends ":8080".
                        exchangeAPIService.WebProxy = new WebProxy(new Uri(string.Format("{0}:{1}", GetCurrentConfiguration().ProxyServerAddress, GetCurrentConfiguration().ProxyServerPort)));
                        // Proxy credentials are attached only when a non-blank user name is
                        // configured, and the password is decrypted the same way as the EWS
                        // password.
                        if (!string.IsNullOrWhiteSpace(GetCurrentConfiguration().ProxyServerUsername))
                        {
                            exchangeAPIService.WebProxy.Credentials = new NetworkCredential(
                                GetCurrentConfiguration().ProxyServerUsername, 
                                EncryptionHelper.tryDecrypt(GetCurrentConfiguration().ProxyServerPassword));
                        }
                    }
                }

                // Pick up any recently applied changes to EWS credentials
                if (UseOauth())
                {
                    // Runs on every access, not only the first. GetOAuthCredentials calls
                    // AcquireTokenForClient each time, and MSAL returns the token cached on the
                    // application object until it nears expiry, so most accesses need no token
                    // round trip.
                    exchangeAPIService.Credentials = GetOAuthCredentials();
                }

                return exchangeAPIService;
            }
        }

        /// <summary>
        /// Decides the authentication mode from the current advanced settings each time it is
        /// called. All three OAuth values must be non-empty, so clearing any one of them sends a
        /// newly built service down the user name and password path.
        /// </summary>
        private bool UseOauth()
        {
            var advancedSettings = GetCurrentConfiguration().AdvancedSettings;
            return (!string.IsNullOrEmpty(advancedSettings.EWSOauthClientId) &&
                    !string.IsNullOrEmpty(advancedSettings.EWSOauthClientSecret) &&
                    !string.IsNullOrEmpty(advancedSettings.EWSOauthTenantId));
        }

        /// <summary>
        /// Built once per class instance from the OAuth settings present at first use, then reused.
        /// Later changes to client id, secret or tenant do not rebuild it.
        /// </summary>
        private IConfidentialClientApplication _confidentialClientApplication;
        private ExchangeCredentials GetOAuthCredentials()
        {
            if (_confidentialClientApplication == null)
            {
                // Client id, secret and tenant are read only here, on the first token request for
                // this instance.
                _confidentialClientApplication = ConfidentialClientApplicationBuilder.Create(GetCurrentConfiguration().AdvancedSettings.EWSOauthClientId)
                   .WithClientSecret(GetCurrentConfiguration().AdvancedSettings.EWSOauthClientSecret)
                   .WithTenantId(GetCurrentConfiguration().AdvancedSettings.EWSOauthTenantId)
                   .Build();
            }

            // Blocks on the token request with .Result, so a failed acquisition surfaces as an
            // AggregateException from the ExchangeAPIService getter. Each call wraps the token in
            // a new OAuthCredentials object.
            return new OAuthCredentials(_confidentialClientApplication
                .AcquireTokenForClient(_ewsScopes)
                .ExecuteAsync().Result.AccessToken);
        }

        /// <summary>
        /// True unless EWSURL contains the Office 365 host name tested in the constructor. It is
        /// set once there and used only to gate the EWS latency warning in GetUpdates.
        /// </summary>
        private bool IsOnPrem { get; }

        /// <summary>
        /// Always false, which matches the empty checkAndUpdateHybridCalendarInsert below.
        /// </summary>
        public override bool SupportsHybridCalendar
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// All repositories and managers are handed to the base class; only the logger, the Skype
        /// template inserter and the notification manager are kept here. EWSURL is read during
        /// construction, so a configuration without it fails here with a NullReferenceException
        /// from Contains.
        /// </summary>
        public CalendarIntegrationAPIExchange(ILogger<CalendarIntegrationAPIExchange> logger, ApplicationSettings currentconfig, IMCUIntegrationManager mcuManager, IDbConnectionFactory dbConnectionFactory, RecurringMeetingRepository recurringMeetingRepository, ScheduledMeetingRepository scheduledMeetingRepository, IUriReservationsRepository uriReservationsRepository, VMRPoolManager vmrPoolManager, EndpointRepository endpointRepository, UnbookRoomRepository unbookRoomRepository, SkypeTemplateInserter skypeTemplateInserter, DorviLia.Appliance.Core.Library.Database.CoreMeetingRepository coremeetingrepository, DorviLia.Appliance.Core.Library.Models.Core.Matching.Engine engine, JoinMatchingHelper matchinghelper, StatusDataManager statusDataManager, IProvisionedGatewayRepository provisionedGatewayRepository, IConnectivityPreferenceChecker connectivityPreferenceChecker, IMeetingProfilers meetingProfilers, MeetingParticipantEntrypointRepository meetingParticipantEntrypointRepository, NotificationManager notificationManager)
            : base(logger, currentconfig, mcuManager, scheduledMeetingRepository, recurringMeetingRepository, uriReservationsRepository, vmrPoolManager, endpointRepository, unbookRoomRepository, dbConnectionFactory, coremeetingrepository, engine, matchinghelper, statusDataManager, provisionedGatewayRepository, connectivityPreferenceChecker, meetingProfilers, meetingParticipantEntrypointRepository)
        {
            _logger = logger;

            var ewsUrl = GetCurrentConfiguration().EWSURL;
            // A hosted Office 365 URL gives false; any other host, such as an on-premises server,
            // gives true.
            IsOnPrem = !ewsUrl.Contains("outlook.office365.com");
            _skypeTemplateInserter = skypeTemplateInserter;
            _notificationManager = notificationManager;

            LogOutboundIp.Log(ewsUrl);
        }

        #region private_methods
        /// <summary>
        /// Prepares a meeting object for insertion into the database.
        /// </summary>
        /// <param name="appointment"></param>
        /// <returns></returns>
        private Meeting AnalyzeMeeting(Appointment appointment, string alias, Core.Library.Models.ChangeType meetingchange)
        {
            object cleanGlobalObjectId = null;
            string onlineMeetingUrl = "";
            string onlineMeetingExternalLink = "";
            string onlineMeetingUCInband = "";
            string onlineMeetingUCMeetingSetting = "";
            string onlineMeetingTeamsVtcConferenceId = "";
            // One property set is loaded for the appointment: first-class properties, the response
            // and meeting flags, the iCal UID, two binary properties from the Meeting set and five
            // named string properties. The body is requested as plain text, so AppointmentBody
            // passed to matching carries no HTML markup.
            var propertyset = new PropertySet(BasePropertySet.FirstClassProperties, AppointmentSchema.MyResponseType, AppointmentSchema.IsMeeting, AppointmentSchema.ICalUid);
            propertyset.RequestedBodyType = BodyType.Text;
            // gidpropertyset supplies the value that becomes cleanGlobalObjectId, the key that
            // ties a series, its occurrences and the database rows together. recurringpropertyset
            // is read only for orphan occurrences below.
            var gidpropertyset = new ExtendedPropertyDefinition(DefaultExtendedPropertySet.Meeting, 35, MapiPropertyType.Binary);
            var recurringpropertyset = new ExtendedPropertyDefinition(DefaultExtendedPropertySet.Meeting, 3, MapiPropertyType.Binary);
            // The five named string properties share one property-set GUID and are identified by
            // name. Each is read below first through its definition and then, if that gives
            // nothing, by scanning ExtendedProperties.
            var onlinemeetingconflinkpropertyset = new ExtendedPropertyDefinition(new Guid("00020329-0000-0000-C000-000000000046"), "OnlineMeetingConfLink", MapiPropertyType.String);
            var onlinemeetingexternallinkpropertyset = new ExtendedPropertyDefinition(new Guid("00020329-0000-0000-C000-000000000046"), "OnlineMeetingExternalLink", MapiPropertyType.String);
            var onlineMeetingUCInbandPropertySet = new ExtendedPropertyDefinition(new Guid("00020329-0000-0000-C000-000000000046"), "UCInband", MapiPropertyType.String);
            var onlineMeetingUCMeetingSettingPropertySet = new ExtendedPropertyDefinition(new Guid("00020329-0000-0000-C000-000000000046"), "UCMeetingSetting", MapiPropertyType.String);
            var onlineMeetingTeamsVtcConferenceIdPropertySet = new ExtendedPropertyDefinition(new Guid("00020329-0000-0000-C000-000000000046"), "TeamsVtcConferenceId", MapiPropertyType.String);
            propertyset.Add(gidpropertyset);
            propertyset.Add(recurringpropertyset);
            propertyset.Add(onlinemeetingconflinkpropertyset);
            propertyset.Add(onlinemeetingexternallinkpropertyset);
            propertyset.Add(onlineMeetingUCInbandPropertySet);
            propertyset.Add(onlineMeetingUCMeetingSettingPropertySet);
            propertyset.Add(onlineMeetingTeamsVtcConferenceIdPropertySet);

            // Load is a synchronous EWS round trip that fetches everything in propertyset onto
            // this appointment. It must run before TryGetProperty, or the extended properties are
            // not present to read.
            appointment.Load(propertyset).GetAwaiter().GetResult();
            // When the property is missing, outputBytes is null and so is cleanGlobalObjectId;
            // AppointmentToMeeting then stores an empty string as the meeting's key.
            appointment.TryGetProperty(gidpropertyset, out object outputBytes);
            cleanGlobalObjectId = (byte[])outputBytes;

            // The organizer address is resolved against the directory only for the log line below;
            // AppointmentToMeeting still uses appointment.Organizer.Address. A failed lookup is
            // ignored, and the unresolved address is logged instead.
            var organzierMail = appointment.Organizer.Address;
            try
            {
                // DirectoryOnly searches the directory and not contacts; true asks for contact
                // details. The first result's mailbox address replaces the original address.
                NameResolutionCollection ncCol = ExchangeAPIService.ResolveName(
                    organzierMail,
                    ResolveNameSearchLocation.DirectoryOnly,
                    true).GetAwaiter().GetResult();

                if (ncCol.Count > 0)
                {
                    organzierMail = ncCol[0].Mailbox.Address;
                }
            }
            catch (Exception)
            {
            }

            _logger.JalviviaInformation(string.Format("Room {5}: Getting body for \"{0}\" starts: {1} ends: {2}. Isrecurring: {3}. AppointmentType: {4}. FreeBusyStatus: {6}. Booked By: {7}. AppointmentSequenceNumber By: {8}", appointment.Subject, appointment.Start, appointment.End, appointment.IsRecurring, appointment.AppointmentType, alias, appointment.LegacyFreeBusyStatus, organzierMail, appointment.AppointmentSequenceNumber));

            Meeting meeting = AppointmentToMeeting(cleanGlobalObjectId, appointment, alias);
            // A recurring meeting whose variant is Single gets RecurringInfo.OriginalStart from
            // the bytes of recurringpropertyset through GetOriginalStartForOrphan, which yields a
            // midnight UTC date that IsSameOrphanOccurrence later compares. If the property is
            // absent, the byte array is null and the call throws out of AnalyzeMeeting.
            if (meeting.IsRecurring && meeting.MeetingVariant == DorviLia.Core.Library.Models.MeetingVariantType.Single)
            {
                appointment.TryGetProperty(recurringpropertyset, out byte[] recurringpattern);
                meeting.RecurringInfo.OriginalStart = GetOriginalStartForOrphan(recurringpattern);
            }

            // If the typed read yields nothing, the loop falls back to any loaded extended
            // property with the same name; when several match, the last non-null value wins. The
            // next four properties are read with the same two-step pattern.
            appointment.TryGetProperty(onlinemeetingconflinkpropertyset, out onlineMeetingUrl);
            if (string.IsNullOrEmpty(onlineMeetingUrl))
            {
                foreach (ExtendedProperty xprop in appointment.ExtendedProperties)
                {
                    if (xprop.PropertyDefinition != null && xprop.PropertyDefinition.Name == "OnlineMeetingConfLink")
                    {
                        if (xprop.Value != null)
                        {
                            onlineMeetingUrl = xprop.Value.ToString();
                        }
                    }
                }
            }
            
            if (!string.IsNullOrEmpty(onlineMeetingUrl))
            {
                _logger.JalviviaDebug("Found OnlineMeetingConfLink: " + onlineMeetingUrl);
            }

            // OnlineMeetingExternalLink is the fallback source for Video_URL_header and the link
            // used as MCU info when the MCU type is CMS.
            appointment.TryGetProperty(onlinemeetingexternallinkpropertyset, out onlineMeetingExternalLink);
            if (string.IsNullOrEmpty(onlineMeetingExternalLink))
            {
                foreach (ExtendedProperty xprop in appointment.ExtendedProperties)
                {
                    if (xprop.PropertyDefinition != null && xprop.PropertyDefinition.Name == "OnlineMeetingExternalLink")
                    {
                        if (xprop.Value != null)
                        {
                            onlineMeetingExternalLink = xprop.Value.ToString();
                        }
                    }
                }
            }

            if (!string.IsNullOrEmpty(onlineMeetingExternalLink))
            {
                _logger.JalviviaDebug("Found OnlineMeetingExternalLink: " + onlineMeetingExternalLink);
            }

            // UCInband and UCMeetingSetting are only forwarded as matching headers, and only when
            // they are non-empty.
            appointment.TryGetProperty(onlineMeetingUCInbandPropertySet, out onlineMeetingUCInband);
            if (string.IsNullOrEmpty(onlineMeetingUCInband))
            {
                foreach (ExtendedProperty xprop in appointment.ExtendedProperties)
                {
                    if (xprop.PropertyDefinition != null && xprop.PropertyDefinition.Name == "UCInband")
                    {
                        if (xprop.Value != null)
                        {
                            onlineMeetingUCInband = xprop.Value.ToString();
                        }
                    }
                }
            }

            if (!string.IsNullOrEmpty(onlineMeetingUCInband))
            {
                _logger.JalviviaDebug("Found OnlineMeetingUCInband: " + onlineMeetingUCInband);
            }

            appointment.TryGetProperty(onlineMeetingUCMeetingSettingPropertySet, out onlineMeetingUCMeetingSetting);
            if (string.IsNullOrEmpty(onlineMeetingUCMeetingSetting))
            {
                foreach (ExtendedProperty xprop in appointment.ExtendedProperties)
                {
                    if (xprop.PropertyDefinition != null && xprop.PropertyDefinition.Name == "UCMeetingSetting")
                    {
                        if (xprop.Value != null)
                        {
                            onlineMeetingUCMeetingSetting = xprop.Value.ToString();
                        }
                    }
                }
            }

            if (!string.IsNullOrEmpty(onlineMeetingUCMeetingSetting))
            {
                _logger.JalviviaDebug("Found OnlineMeetingUCMeetingSetting: " + onlineMeetingUCMeetingSetting);
            }

            // TeamsVtcConferenceId goes only into the serialized DataFromCalendarAPI JSON, not
            // into any header.
            appointment.TryGetProperty(onlineMeetingTeamsVtcConferenceIdPropertySet, out onlineMeetingTeamsVtcConferenceId);
            if (string.IsNullOrEmpty(onlineMeetingTeamsVtcConferenceId))
            {
                foreach (ExtendedProperty xprop in appointment.ExtendedProperties)
                {
                    if (xprop.PropertyDefinition != null && xprop.PropertyDefinition.Name == "TeamsVtcConferenceId")
                    {
                        if (xprop.Value != null)
                        {
                            onlineMeetingTeamsVtcConferenceId = xprop.Value.ToString();
                        }
                    }
                }
            }

            if (!string.IsNullOrEmpty(onlineMeetingTeamsVtcConferenceId))
            {
                _logger.JalviviaDebug("Found TeamsVtcConferenceId: " + onlineMeetingTeamsVtcConferenceId);
            }

            // onlineMeetingInfo takes the link that fits the configured MCU. Pexip takes
            // OnlineMeetingConfLink, CMS takes OnlineMeetingExternalLink, and any other MCU type
            // leaves it empty, so no OnlineMeetingInfo header is sent.
            string onlineMeetingInfo = "";
            if (GetCurrentConfiguration().MCUType == MCUType.Pexip)
            {
                onlineMeetingInfo = onlineMeetingUrl;
            }
            else if (GetCurrentConfiguration().MCUType == MCUType.CMS)
            {
                onlineMeetingInfo = onlineMeetingExternalLink;
            }

            if (!string.IsNullOrEmpty(onlineMeetingInfo))
            {
                _logger.JalviviaDebug($"The onlineMeetingInfo for this meeting is: {onlineMeetingInfo}");
            }

            // Metadata collection and matching are wrapped so that a failure is logged and the
            // meeting is still returned, only without a Matchingresult from this call.
            try
            {
                // Anonymous object serialized to JSON for DataFromCalendarAPI. Null-conditional
                // access turns a missing Id or subject into JSON nulls instead of an exception.
                var tmp = new
                          {
                              OnlineMeeting_AppointmentUniqueId = appointment?.Id?.UniqueId,
                              OnlineMeeting_AppointmentTitle = appointment?.Subject,
                              OnlineMeeting_ExchangeOnlineMeetingConfLink = onlineMeetingUrl,
                              OnlineMeeting_ExchangeOnlineMeetingExternalLink = onlineMeetingExternalLink,
                              OnlineMeeting_ExchangeOnlineMeetingTeamsVtcConferenceId = onlineMeetingTeamsVtcConferenceId
                          };
                var eventdata = new EventMetaData(DorviLia.Appliance.Core.Library.Models.Core.CalendarOriginEnum.Exchange)
                {
                    AppointmentuniqueId = appointment?.Id?.UniqueId,
                    AppointmentBody = appointment?.Body?.Text,
                    AppointmentTitle = appointment?.Subject,
                    DataFromCalendarAPI = Newtonsoft.Json.JsonConvert.SerializeObject(tmp),
                };

                // Headers are added only for non-empty values, so the matcher sees no key at all
                // for an absent property.
                if (!string.IsNullOrEmpty(onlineMeetingUCInband))
                {
                    eventdata.headers.Add("OnlineMeetingUCInband", onlineMeetingUCInband);
                }

                if (!string.IsNullOrEmpty(onlineMeetingUCMeetingSetting))
                {
                    eventdata.headers.Add("OnlineMeetingUCMeetingSetting", onlineMeetingUCMeetingSetting);
                }

                if (!string.IsNullOrEmpty(onlineMeetingInfo))
                {
                    eventdata.headers.Add("OnlineMeetingInfo", onlineMeetingInfo);
                }

                // Video_URL_header prefers OnlineMeetingConfLink and falls back to
                // OnlineMeetingExternalLink. Whitespace-only values count as absent here, unlike
                // the IsNullOrEmpty checks above. The key records which property supplied the URL.
                if (!string.IsNullOrWhiteSpace(onlineMeetingUrl))
                {
                    eventdata.Video_URL_header = new KeyValuePair<string, string>("CalendarIntegrationAPIExchange.EWS.(OnlineMeetingConfLink)", onlineMeetingUrl);
                }
                else if (!string.IsNullOrWhiteSpace(onlineMeetingExternalLink))
                {
                    eventdata.Video_URL_header = new KeyValuePair<string, string>("CalendarIntegrationAPIExchange.EWS.(OnlineMeetingExternalLink)", onlineMeetingExternalLink);
                }

                // A conference link containing "id:teams:" together with a non-blank body sets
                // Prematched. The prematch is built by CreatePrematchForOnlyMeetingtype from a
                // constant meeting-type id and a label, before matching runs.
                if (!string.IsNullOrWhiteSpace(onlineMeetingUrl) && onlineMeetingUrl.Contains("id:teams:") && !string.IsNullOrWhiteSpace(eventdata.AppointmentBody))
                {
                    eventdata.Prematched = DorviLia.Appliance.Core.Library.Models.Core.Basicmeetingtype.BasicmeetingtypePrematched.CreatePrematchForOnlyMeetingtype("e6fe5387-d9f1-47dc-bcfb-dc22138ddec7", "CalendarIntegrationAPIMicrosoftGraph.OnlineMeetingConfLink(:teams:)");
                }

                // Matching runs last so that it sees every header, the video URL and any prematch
                // set above.
                meeting.Matchingresult = Joinmatchinghelper.MatchCalendarmeeting(eventdata);

            }
            catch (Exception ex)
            {
                _logger.JalviviaError(ex, "AnalyzeMeeting(EWS).CollectingEventmetadata; Error: ");
            }

            // LastChange is set outside the try, so it is recorded even when matching failed.
            meeting.LastChange = meetingchange;

            return meeting;
        }

        private RecurringInfo AppointmentToRecurringInfo(Appointment exchangeappointment)
        {
            // The deleted and modified lists stay null, not empty, when EWS returns no collection.
            // That null-versus-empty difference is passed to the RecurringInfo constructor
            // unchanged.
            List<RecurringMeetingInstanceInfo> deletedOccurrences = null;
            if (exchangeappointment.DeletedOccurrences != null)
            {
                deletedOccurrences = new List<RecurringMeetingInstanceInfo>();
                foreach (DeletedOccurrenceInfo occurence in exchangeappointment.DeletedOccurrences)
                {
                    // Deleted occurrences carry only their original start, in UTC;
                    // UpdateDeletedOccurences matches stored rows on this value.
                    deletedOccurrences.Add(new RecurringMeetingInstanceInfo { OriginalStart = occurence.OriginalStart.ToUniversalTime() });
                }
            }

            List<RecurringMeetingInstanceInfo> modifiedOccurrences = null;
            if (exchangeappointment.ModifiedOccurrences != null)
            {
                modifiedOccurrences = new List<RecurringMeetingInstanceInfo>();
                foreach (OccurrenceInfo occurence in exchangeappointment.ModifiedOccurrences)
                {
                    // Modified occurrences keep the original start, which UpdateModifiedOccurences
                    // uses to find the stored row, together with the new start and end and the
                    // occurrence's item id.
                    modifiedOccurrences.Add(new RecurringMeetingInstanceInfo
                    {
                        OriginalStart = occurence.OriginalStart.ToUniversalTime(),
                        NativeID = occurence.ItemId.UniqueId,
                        Start = occurence.Start.ToUniversalTime(),
                        End = occurence.End.ToUniversalTime()
                    });
                }
            }

            var recurringInfo = new RecurringInfo(deletedOccurrences, modifiedOccurrences);

            var appointmentType = exchangeappointment.AppointmentType;

            // The item id as a string. GetMeetingInstanceForRecurringMeetingByIndex later passes
            // it to BindToOccurrence as the series id, so index lookups work only when this info
            // was built from the master.
            recurringInfo.Id = exchangeappointment.Id.ToString();
            recurringInfo.End = exchangeappointment.End.ToUniversalTime();
            // OriginalStart defaults to the item's own start, which is kept for masters and
            // singles. Exceptions and occurrences replace it below with their slot's original
            // start.
            recurringInfo.OriginalStart = exchangeappointment.Start.ToUniversalTime();

            //Data only relevant for RecurringMaster
            if (appointmentType == AppointmentType.RecurringMaster)
            {
                // EndDate is null for a series without an end date. LastOccurrenceOriginalStart
                // falls back to DateTime.MinValue when EWS returns no last occurrence;
                // GetMeetingInstancesForRecurringMeeting stops on that value only for a series
                // with an end date.
                recurringInfo.RecurrenceStartDate = exchangeappointment.Recurrence.StartDate.ToUniversalTime();
                recurringInfo.RecurrenceEndDate = exchangeappointment.Recurrence.EndDate?.ToUniversalTime();
                recurringInfo.LastOccurrenceOriginalStart = exchangeappointment.LastOccurrence?.OriginalStart.ToUniversalTime() ?? DateTime.MinValue;
                recurringInfo.HasEnd = exchangeappointment.Recurrence.HasEnd;
                recurringInfo.RecurrenceType = exchangeappointment.Recurrence.GetType().Name; //Yearly / Monthly / Weekly
                recurringInfo.DurationMinutes = exchangeappointment.Duration.Minutes;
            }
            else if (appointmentType != AppointmentType.Single)
            {
                //to overwrite start time from parent
                recurringInfo.OriginalStart = exchangeappointment.OriginalStart.ToUniversalTime();
            }


            // Is 0 when the appointment has no Recurrence object.
            recurringInfo.NumberOfOccurrences = exchangeappointment.Recurrence != null ? exchangeappointment.Recurrence.NumberOfOccurrences : 0;
            recurringInfo.Start = exchangeappointment.Start.ToUniversalTime();
            // The whole Recurrence object is serialized with Newtonsoft.Json into
            // RecurrencePattern. HandleRecurringMeeting compares this string with the stored one,
            // so any difference in the serialized text triggers a recalculation. A serialization
            // error is logged and leaves RecurrencePattern unset.
            if (exchangeappointment.Recurrence != null)
            {
                try
                {
                    TextWriter writer = new StringWriter();
                    var jsonserializer = new Newtonsoft.Json.JsonSerializer();
                    jsonserializer.Serialize(writer, exchangeappointment.Recurrence);
                    recurringInfo.RecurrencePattern = writer.ToString();
                }
                catch (Exception ex)
                {
                    _logger.JalviviaError(ex, "AppointmentToRecurringInfo - failed in serializing the recurring meeting's recurrence");
                }
            }

            return recurringInfo;
        }

        /// <summary>
        /// Maps EWS appointment types to meeting variants. A plain Occurrence becomes
        /// RecurringOrphan, and an unrecognized value falls back to Exception.
        /// </summary>
        public static Core.Library.Models.MeetingVariantType AppointmentTypeToMeetingVariantType(AppointmentType appointmenttype)
        {
            switch (appointmenttype)
            {
                case AppointmentType.Exception:
                    return Core.Library.Models.MeetingVariantType.Exception;
                case AppointmentType.Occurrence:
                    return Core.Library.Models.MeetingVariantType.RecurringOrphan;
                case AppointmentType.RecurringMaster:
                    return Core.Library.Models.MeetingVariantType.RecurringMaster;
                case AppointmentType.Single:
                    return Core.Library.Models.MeetingVariantType.Single;
                default:
                    return Core.Library.Models.MeetingVariantType.Exception;
            }
        }

        /// <summary>
        /// Converts an Exchange Appointment object to a DorviLia Meeting object
        /// </summary>
        /// <param name="cleanGlobalObjectId"></param>
        /// <param name="appointment"></param>
        /// <param name="calendarorigin"></param>
        /// <returns></returns>
        public Meeting AppointmentToMeeting(object cleanGlobalObjectId, Appointment appointment, string calendarorigin)
        {
            // Only logs when the calendar folder's mailbox differs from calendarorigin, compared
            // case-sensitively; the meeting is still built with calendarorigin as its origin.
            if (appointment.ParentFolderId.Mailbox != null && appointment.ParentFolderId.Mailbox.Address != calendarorigin)
            {
                _logger.JalviviaWarning("I would expect these two to be the same " + appointment.ParentFolderId.Mailbox.Address + " != " + calendarorigin);
            }

            RecurringInfo recurrencedata;
            // Non-recurring appointments get an empty RecurringInfo rather than null.
            if (appointment.IsRecurring)
            {
                recurrencedata = AppointmentToRecurringInfo(appointment);
            }
            else
            {
                recurrencedata = new RecurringInfo();
            }

            // The organizer's domain is looked up case-insensitively in EmailDomains, and the
            // negated result is passed to the Meeting constructor. An organizer outside every
            // configured domain therefore yields true for that argument.
            bool ownerIsMemberOfConfiguredEmailDomains = GetCurrentConfiguration().EmailDomains.Contains(Utility.GetDomainFromEmailAddress(appointment.Organizer.Address), StringComparer.OrdinalIgnoreCase);
            string organizerFirstname = string.Empty;
            string organizerSurname = string.Empty;
            // The name is split on single spaces: "First Middle Last" gives first name "First" and
            // surname "Middle Last". A missing or empty name leaves both parts empty.
            if (!String.IsNullOrEmpty(appointment.Organizer.Name))
            {
                string[] nameSplit = appointment.Organizer.Name.Split(' ');
                organizerFirstname = nameSplit[0];
                organizerSurname = String.Join(" ", nameSplit.Skip(1));
            }

            // A null subject becomes "", and Private sensitivity becomes true. cleanGlobalObjectId
            // is stored as text: a string as it is, a byte array as Base64 (bytes 01 02 03 give
            // "AQID"), and anything else, including null, as "". Start and end are converted to
            // UTC.
            Meeting meeting = new Meeting(Core.Library.Models.APIMeeting.CalendarOriginType.EXCHANGE, appointment.Id.UniqueId, appointment.ICalUid, appointment.Start.ToUniversalTime(), appointment.End.ToUniversalTime(), string.IsNullOrEmpty(appointment.Subject) ? "" : appointment.Subject, appointment.Body.Text, organizerFirstname, organizerSurname, appointment.Organizer.Address, !ownerIsMemberOfConfiguredEmailDomains, appointment.Sensitivity.ToString().ToLower() == "private" ? true : false, recurrencedata, AppointmentTypeToMeetingVariantType(appointment.AppointmentType), calendarorigin, cleanGlobalObjectId is string ? cleanGlobalObjectId.ToString() : cleanGlobalObjectId is byte[] ? System.Convert.ToBase64String((byte[])cleanGlobalObjectId) : "", appointment.IsRecurring);
            meeting.AppointmentSequenceNumber = appointment.AppointmentSequenceNumber;
            // Free maps to FREE and Busy to BUSY; every other status, including out-of-office and
            // no data, maps to TENTATIVE.
            meeting.MeetingStatus = appointment.LegacyFreeBusyStatus == LegacyFreeBusyStatus.Free ? Core.Library.Models.MeetingStatusType.FREE : appointment.LegacyFreeBusyStatus == LegacyFreeBusyStatus.Busy ? Core.Library.Models.MeetingStatusType.BUSY : Core.Library.Models.MeetingStatusType.TENTATIVE;
            // Invitees holds the required and then the optional attendee addresses, with no
            // filtering of duplicates. ScheduledInvitees below also lists resources.
            meeting.Invitees = new List<string>();

            foreach (Attendee attendee in appointment.RequiredAttendees)
            {
                meeting.Invitees.Add(attendee.Address);
            }

            foreach (Attendee attendee in appointment.OptionalAttendees)
            {
                meeting.Invitees.Add(attendee.Address);
            }

            meeting.ScheduledInvitees = GetScheduledInvitees(appointment);

            return meeting;
        }

        public List<ScheduledInvitee> GetScheduledInvitees(Appointment appointment)
        {
            // The list holds optional attendees first, then required attendees, then resources,
            // each tagged with its type.
            var scheduledInvitees = new List<ScheduledInvitee>();

            scheduledInvitees.AddRange(
            appointment.OptionalAttendees.Select(
                    x => CreateScheduledInvitee(x, ScheduledInviteeTypes.Optional, appointment)));

            scheduledInvitees.AddRange(
            appointment.RequiredAttendees.Select(
                    x => CreateScheduledInvitee(x, ScheduledInviteeTypes.Required, appointment)));

            scheduledInvitees.AddRange(
            appointment.Resources.Select(
                    x => CreateScheduledInvitee(x, ScheduledInviteeTypes.Resource, appointment)));

            return scheduledInvitees;

        }

        ScheduledInvitee CreateScheduledInvitee(Attendee attendee, string type, Appointment appointment)
        {
            // IsConfiguredRoom matches the address case-insensitively against the configured
            // endpoint aliases. IsOrganizer compares it with the organizer address exactly,
            // including case.
            return new ScheduledInvitee
            {
                Address = attendee.Address,
                Name = attendee.Name,
                IsConfiguredRoom = GetCurrentConfiguration().endpoints.Any(y => y.Alias.EqualsIgnoreCase(attendee.Address)),
                IsOrganizer = attendee.Address == appointment.Organizer.Address,
                Type = type
            };
        }

        private static DateTime GetOriginalStartForOrphan(byte[] globalObjectId)
        {
            // Bytes 16 and 17 are placed at indexes 2 and 3 of a four-byte array, which is
            // reversed to [b17, b16, 0, 0] and read by BitConverter. On a little-endian machine
            // this gives b16 × 256 + b17, so bytes 0x01 and 0x02 give 258. Byte 18 is the month
            // and byte 19 the day, and the result is midnight UTC of that date. An array shorter
            // than 20 bytes or an impossible date throws.
            byte[] yearOctets = new byte[4];
            Array.Copy(globalObjectId, 16, yearOctets, 2, 2);
            Array.Reverse(yearOctets);
            int year = BitConverter.ToInt32(yearOctets, 0);
            int month = globalObjectId[18];
            int day = globalObjectId[19];
            DateTime startdate = new DateTime(year, month, day, 0, 0, 0, DateTimeKind.Utc);
            return startdate;
        }

        /// <summary>
        /// Converts a UniqueID returned by an Exchange Appointment object to its corresponding cleanid
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        private static string GetObjectIdStringFromUid(string id)
        {
            // Reads the string as hex pairs: "0A0B" becomes bytes 0x0A and 0x0B, then the Base64
            // text "Cgs=". An odd trailing character is ignored, and a pair that is not hex throws
            // FormatException.
            var bytes = new byte[id.Length / 2];
            for (int i = 0; i < id.Length / 2; i++)
            {
                byte k = byte.Parse(id.Substring(i * 2, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                bytes[i] = k;
            }

            return Convert.ToBase64String(bytes);
        }

        /// <summary>
        /// Converts a DorviLia Meeting object to an Exchange Appointment Object
        /// </summary>
        /// <param name="meeting"></param>
        /// <returns></returns>
        public Appointment MeetingToExchangeAppointment(Meeting meeting)
        {
            // Returns a new Appointment bound to the calling thread's ExchangeService.
            Appointment exchangeAppointment = new Appointment(ExchangeAPIService);

            return exchangeAppointment;
        }

        /// <summary>
        /// Binds a meeting to its master and converts it to a DorviLia Meeting Object
        /// </summary>
        /// <param name="meeting"></param>
        /// <returns></returns>
        public Meeting BindOccurenceToMaster(Meeting meeting, string calendarorigin)
        {
            // Binds the recurring master of the occurrence whose item id is meeting.NativeID,
            // loading only first-class properties and gidpropertyset. This path skips
            // AnalyzeMeeting, so no online-meeting properties are read and no matching runs.
            ExtendedPropertyDefinition gidpropertyset = new ExtendedPropertyDefinition(DefaultExtendedPropertySet.Meeting, 35, MapiPropertyType.Binary);
            var propertyset = new PropertySet(BasePropertySet.FirstClassProperties);
            propertyset.Add(gidpropertyset);

            object cleanGlobalObjectId = null;

            Appointment occurrence = new Appointment(ExchangeAPIService);
            var tmpProps = new PropertySet(AppointmentSchema.AppointmentType, AppointmentSchema.Start, AppointmentSchema.End, AppointmentSchema.OriginalStart);
            var itemId = new ItemId(meeting.NativeID);
            // BindToRecurringMaster resolves the series master from an occurrence or exception id
            // in one call; the appointment created just above is replaced by its result.
            occurrence = Appointment.BindToRecurringMaster(ExchangeAPIService, itemId, propertyset).GetAwaiter().GetResult();
            occurrence.TryGetProperty(gidpropertyset, out object outputBytes);
            cleanGlobalObjectId = (byte[])outputBytes;
            // The conversion uses the master's data, so the returned meeting carries the master's
            // type and RecurringInfo. Matchingresult is copied from the occurrence because none is
            // computed on this path.
            Meeting convertedMeeting = AppointmentToMeeting(cleanGlobalObjectId, occurrence, calendarorigin);
            convertedMeeting.Matchingresult = meeting.Matchingresult;
            return convertedMeeting;
        }

        /// <summary>
        /// Does nothing for Exchange calendars, consistent with SupportsHybridCalendar returning
        /// false.
        /// </summary>
        public override void checkAndUpdateHybridCalendarInsert(string alias, string uniqueId, string uri)
        {
        }
        public override void checkAndUpdateBodywithPolycomToken(string alias, string uniqueId, string uri)
        {
            // The first phase runs only when StripMeetingHeadersForPolycomEndpoints is set. It
            // loads the five online-meeting properties, overwrites every non-empty one with a
            // single space, and saves the item only if at least one value changed. Its errors are
            // logged and do not stop the token phase below.
            if (GetCurrentConfiguration().StripMeetingHeadersForPolycomEndpoints)
            {
                try
                {
                    var propertyset = new PropertySet(BasePropertySet.FirstClassProperties, AppointmentSchema.MyResponseType, AppointmentSchema.IsMeeting, AppointmentSchema.ICalUid);
                    propertyset.RequestedBodyType = BodyType.Text;
                    var gidpropertyset = new ExtendedPropertyDefinition(DefaultExtendedPropertySet.Meeting, 35, MapiPropertyType.Binary);
                    var onlinemeetingconflinkpropertyset = new ExtendedPropertyDefinition(new Guid("00020329-0000-0000-C000-000000000046"), "OnlineMeetingConfLink", MapiPropertyType.String);
                    var onlinemeetingexternallinkpropertyset = new ExtendedPropertyDefinition(new Guid("00020329-0000-0000-C000-000000000046"), "OnlineMeetingExternalLink", MapiPropertyType.String);
                    var onlineMeetingUCInbandPropertySet = new ExtendedPropertyDefinition(new Guid("00020329-0000-0000-C000-000000000046"), "UCInband", MapiPropertyType.String);
                    var onlineMeetingUCMeetingSettingPropertySet = new ExtendedPropertyDefinition(new Guid("00020329-0000-0000-C000-000000000046"), "UCMeetingSetting", MapiPropertyType.String);
                    var onlineMeetingTeamsVtcConferenceIdPropertySet = new ExtendedPropertyDefinition(new Guid("00020329-0000-0000-C000-000000000046"), "TeamsVtcConferenceId", MapiPropertyType.String);
                    propertyset.Add(gidpropertyset);
                    propertyset.Add(onlinemeetingconflinkpropertyset);
                    propertyset.Add(onlinemeetingexternallinkpropertyset);
                    propertyset.Add(onlineMeetingUCInbandPropertySet);
                    propertyset.Add(onlineMeetingUCMeetingSettingPropertySet);
                    propertyset.Add(onlineMeetingTeamsVtcConferenceIdPropertySet);

                    var itemId = new ItemId(uniqueId);
                    Appointment appointment = Appointment.Bind(ExchangeAPIService, itemId, propertyset).GetAwaiter().GetResult();

                    bool changedProperty = false;
                    foreach (ExtendedProperty xprop in appointment.ExtendedProperties)
                    {
                        if (xprop.PropertyDefinition != null && xprop.PropertyDefinition.Name != null)
                        {
                            if (xprop.PropertyDefinition.Name == "OnlineMeetingConfLink" ||
                                xprop.PropertyDefinition.Name == "OnlineMeetingExternalLink" ||
                                xprop.PropertyDefinition.Name == "UCInband" ||
                                xprop.PropertyDefinition.Name == "UCMeetingSetting" ||
                                xprop.PropertyDefinition.Name == "TeamsVtcConferenceId")
                            {
                                if (xprop.Value != null && xprop.Value.ToString() != "")
                                {
                                    xprop.Value = " ";
                                    changedProperty = true;
                                }
                            }
                        }
                    }

                    if (changedProperty == true)
                    {
                        // AutoResolve asks the server to resolve conflicts with changes made to
                        // the item since it was bound.
                        appointment.Update(ConflictResolutionMode.AutoResolve).GetAwaiter().GetResult();
                    }
                }
                catch (Exception ex)
                {
                    _logger.JalviviaError(ex, "checkAndUpdateBody");
                }
            }

            try
            {
                // The second phase always runs. It rebinds the item with an HTML body and checks
                // it with PolycomIntegrationManager.verifyBody. If the body is not accepted for
                // uri, it runs RemoveToken on the text, appends a new encoded token capsule after
                // a blank line, and saves.
                var propertyset = new PropertySet(BasePropertySet.FirstClassProperties, AppointmentSchema.MyResponseType, AppointmentSchema.IsMeeting, AppointmentSchema.ICalUid);
                propertyset.RequestedBodyType = BodyType.HTML;
                var itemId = new ItemId(uniqueId);
                Appointment appointment = Appointment.Bind(ExchangeAPIService, itemId, propertyset).GetAwaiter().GetResult();

                if (appointment.Body != null && !PolycomIntegrationManager.verifyBody(appointment.Body, uri))
                {
                    appointment.Body.Text = PolycomOBTPEndpointManager.RemoveToken(appointment.Body.Text);
                    appointment.Body.Text = appointment.Body.Text + "\r\n\r\n" + PolycomIntegrationManager.addTokenCapsule(PolycomIntegrationManager.encodeToken(uri));
                    appointment.Update(ConflictResolutionMode.AutoResolve).GetAwaiter().GetResult();
                    _logger.JalviviaInformation("Meeting body updated with Polycom Meeting Token");
                }

            }
            catch (Exception ex)
            {
                _logger.JalviviaError(ex, "checkAndUpdateBody");
            }

        }

        /// <summary>
        /// Reads the calendar in CalendarView windows of two months each. The first window runs
        /// from now to today's UTC midnight plus two months, and each later one starts where the
        /// last ended. The loop stops once a window's end is no longer before now plus two years,
        /// so twelve windows cover about two years. CalendarView expands series into individual
        /// occurrences, and only the first meeting seen per cleanGlobalObjectId is kept.
        /// </summary>
        public override List<Meeting> GetAllFutureMeeting(string alias)
        {
            var result = new List<Meeting>();

            try
            {
                FolderId calendarFolderId = new FolderId(WellKnownFolderName.Calendar, alias);
                DateTime startTime = DateTime.UtcNow;
                DateTime endTime = DateTime.UtcNow.Date.AddMonths(2);
                // Each window requests at most 1000 items.
                const int pageSize = 1000;
                
                while (endTime < DateTime.UtcNow.AddYears(2))
                {
                    CalendarView calendarView = new CalendarView(startTime, endTime, pageSize);
                    _logger.JalviviaInformation($"Requesting future meetings for interval {startTime:yyyy-MM-dd} to {endTime:yyyy-MM-dd}");

                    try
                    {
                        // A failure for one window is logged and the loop moves on to the next
                        // window. A failure for one appointment skips only that appointment.
                        List<Appointment> appointments = ExchangeAPIService.FindAppointments(calendarFolderId, calendarView).GetAwaiter().GetResult().ToList();
                        _logger.JalviviaInformation($"{appointments.Count} appointments found for interval");

                        foreach (Appointment myAppointment in appointments)
                        {
                            try
                            {
                                // Each appointment costs a further Load and a directory lookup
                                // inside AnalyzeMeeting. Meetings are tagged ChangeType.None since
                                // they come from a calendar view, not from a change.
                                Meeting meeting = AnalyzeMeeting(myAppointment, alias, Core.Library.Models.ChangeType.None);
                                // Three occurrences of one weekly series share one
                                // cleanGlobalObjectId, so only the first one found is added.
                                // GetUpdatedMeetings later binds its master and expands the series
                                // from there.
                                if (!result.Any(x => x.cleanGlobalObjectId == meeting.cleanGlobalObjectId))
                                {
                                    result.Add(meeting);
                                }
                            }
                            catch (Exception ex)
                            {
                                _logger.JalviviaError(ex, "getAllFutureMeeting");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.JalviviaError(ex, "getAllFutureMeetings2");
                    }

                    startTime = endTime;
                    endTime = startTime.AddMonths(2);
                }

            }
            catch (Exception ex)
            {
                _logger.JalviviaError(ex, "getAllFutureMeetings_outer");
            }

            return result;
        }

        /// <summary>
        /// The Inbox bind of the account the service acts as is a round trip, after which the
        /// service's ServerInfo holds the server version reported in the response. Any failure
        /// returns the exception message instead, so callers always get a string.
        /// </summary>
        public override string GetIntegrationVersion()
        {
            try
            {
                Folder folder = Folder.Bind(ExchangeAPIService,
                     WellKnownFolderName.Inbox).GetAwaiter().GetResult();
                ExchangeServerInfo serverinfo = folder.Service.ServerInfo;
                return string.Format("EWS API: {0} ({1})", serverinfo.VersionString, serverinfo.ToString());
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Binds the item by unique id and hard-deletes it, sending cancellations to all attendees
        /// without keeping a copy. EWS errors propagate to the caller.
        /// </summary>
        public override void DeleteMeetingFromCalendar(string calendarId, string uniqueId)
        {
            var propertyset = new PropertySet(BasePropertySet.FirstClassProperties, AppointmentSchema.MyResponseType, AppointmentSchema.IsMeeting, AppointmentSchema.ICalUid);
            propertyset.RequestedBodyType = BodyType.HTML;

            var itemId = new ItemId(uniqueId);
            Appointment appointment = Appointment.Bind(ExchangeAPIService, itemId, propertyset).GetAwaiter().GetResult();

            appointment.Delete(DeleteMode.HardDelete, SendCancellationsMode.SendOnlyToAll).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Sends a decline for the item identified by uniqueId; errors propagate to the caller.
        /// </summary>
        public override void DeclineMeetingInviteForCalendar(string calendarId, string uniqueId)
        {
            var itemId = new ItemId(uniqueId);
            Appointment appointment = Appointment.Bind(ExchangeAPIService, itemId).GetAwaiter().GetResult();
            appointment.CreateDeclineMessage().Send().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Binds occurrence number index of the series (EWS counts from 1) with a small property
        /// set. AnalyzeMeeting then reloads it with the full set and runs matching. A deleted or
        /// out-of-range index throws ServiceResponseException, which the callers handle.
        /// </summary>
        public Meeting GetMeetingInstanceForRecurringMeetingByIndex(Meeting meetingMaster, string calendarorigin, int index)
        {
            var tmpProps = new PropertySet(AppointmentSchema.AppointmentType, AppointmentSchema.Start, AppointmentSchema.End, AppointmentSchema.OriginalStart, AppointmentSchema.MyResponseType, AppointmentSchema.IsMeeting);
            var occurrence = Appointment.BindToOccurrence(ExchangeAPIService, meetingMaster.RecurringInfo.Id, index, tmpProps).GetAwaiter().GetResult();

            Meeting meeting = AnalyzeMeeting(occurrence, calendarorigin, Core.Library.Models.ChangeType.None);
            meeting.RecurringInstanceIndex = index;

            return meeting;
        }

        /// <summary>
        /// Walks occurrence indexes from 1 upward. It stops when EWS reports the index out of
        /// range, when the count in NumberOfOccurrences is reached, or, for a series with an end
        /// date, when the fetched occurrence's original start equals LastOccurrenceOriginalStart.
        /// With NumberOfOccurrences = 3, indexes 1, 2 and 3 are bound and the loop stops after the
        /// third. Each occurrence costs EWS round trips.
        /// </summary>
        public List<Meeting> GetMeetingInstancesForRecurringMeeting(Meeting meetingMaster, string calendarorigin)
        {
            int counter = 1;
            var tmp = new List<Meeting>();
            while (meetingMaster.IsRecurring)
            {
                Meeting meetingInstance = null;
                try
                {
                    meetingInstance = GetMeetingInstanceForRecurringMeetingByIndex(meetingMaster, calendarorigin, counter);
                    tmp.Add(meetingInstance);
                    _logger.JalviviaInformation(meetingInstance.starttime + " - " + meetingInstance.endtime + " Original starttime: " + meetingInstance.RecurringInfo.OriginalStart);
                }
                catch (Microsoft.Exchange.WebServices.Data.ServiceResponseException exception)
                {
                    // A deleted occurrence keeps its index slot, so the counter still advances to
                    // stay aligned with the EWS numbering; the end checks below are skipped for
                    // that index.
                    if (exception.ErrorCode == ServiceError.ErrorCalendarOccurrenceIsDeletedFromRecurrence)
                    {
                        counter++;
                        continue;
                    }
                    else if (exception.ErrorCode == ServiceError.ErrorCalendarOccurrenceIndexIsOutOfRecurrenceRange)
                    {
                        break;
                    }
                }
                catch (System.Exception ex)
                {
                    _logger.JalviviaError(ex, "GetMeetingInstancesForRecurringMeeting");
                }

                if (meetingMaster.RecurringInfo.NumberOfOccurrences >= 0 && counter >= meetingMaster.RecurringInfo.NumberOfOccurrences)
                {
                    break;
                }

                if (meetingMaster.RecurringInfo.RecurrenceEndDate != null && meetingInstance.RecurringInfo.OriginalStart == meetingMaster.RecurringInfo.LastOccurrenceOriginalStart)
                {
                    break;
                }

                counter++;
            }

            return tmp;
        }

        /// <summary>
        /// Makes one SyncFolderItems call for the alias's calendar, returning at most 64 changes
        /// after the state in syncCookie; an empty cookie starts from the beginning. During an
        /// initial sync the changes are not analyzed and only the cookie advances, since
        /// GetUpdatedMeetings then rebuilds that calendar from GetAllFutureMeeting. The caller
        /// repeats the call while moreChangesAvailable is true.
        /// </summary>
        public override List<Meeting> GetUpdates(string alias, ref String syncCookie, ref bool moreChangesAvailable, bool isInitialSync)
        {
            List<Meeting> meetingsToUpdate = new List<Meeting>();

            try
            {
                if (isInitialSync)
                {
                    _logger.JalviviaInformation($"Initial sync for {alias}. Getting up to 64 meeting events per iteration");
                }

                Stopwatch syncTimer = Stopwatch.StartNew();
                // Requests only first-class properties, with no ignore list; creates and updates
                // are loaded more fully inside AnalyzeMeeting.
                ChangeCollection<ItemChange> changes = ExchangeAPIService.SyncFolderItems(new FolderId(WellKnownFolderName.Calendar, alias),
                                               PropertySet.FirstClassProperties, null, 64, SyncFolderItemsScope.NormalItems, syncCookie).GetAwaiter().GetResult();

                _logger.JalviviaDebug($"{changes.Count} ItemChange objects for room: {alias}");

                // Warns only for on-premises servers, and only when this single sync call took
                // longer than 300 ms.
                if (syncTimer.Elapsed > TimeSpan.FromMilliseconds(300) && IsOnPrem)
                {
                    _logger.JalviviaDebug($"WARNING: High EWS latency observed. Sync used {syncTimer.Elapsed}");
                }

                foreach (ItemChange change in changes)
                {
                    if (!isInitialSync)
                    {
                        try
                        {
                            _logger.JalviviaDebug($"ItemChange type: {change.ChangeType} for room: {alias}");
                            switch (change.ChangeType)
                            {
                                case ChangeType.Create:
                                    // The cast throws for a non-appointment item in the calendar.
                                    // The catch below logs that change and skips it, and the
                                    // remaining changes are still processed.
                                    meetingsToUpdate.Add(AnalyzeMeeting((Appointment)change.Item, alias, Core.Library.Models.ChangeType.Add));
                                    break;
                                case ChangeType.Update:
                                    meetingsToUpdate.Add(AnalyzeMeeting((Appointment)change.Item, alias, Core.Library.Models.ChangeType.Update));

                                    break;
                                case ChangeType.Delete:
                                    // A deletion carries no item data, so a marker Meeting built
                                    // from the alias, true and the item's unique id is queued.
                                    // GetUpdatedMeetings forces an endpoint update when any result
                                    // has Deleted set.
                                    meetingsToUpdate.Add(new Meeting(alias, true, change.ItemId.UniqueId) { });
                                    _logger.JalviviaInformation(string.Format("Meeting with ID: {0} was deleted from room {1}.", change.ItemId.UniqueId, alias));
                                    break;
                                // Other change kinds, such as read-flag changes, are only logged.
                                default:
                                    _logger.JalviviaError("The changetype was different from CRUD");
                                    break;
                            }

                        }
                        catch (Exception ex)
                        {
                            _logger.JalviviaError(ex);
                        }
                    }
                }

                // The new sync state is taken after all changes have been handled and is returned
                // through the ref parameter for the next call.
                syncCookie = changes.SyncState;
                try
                {
                    if (!string.IsNullOrWhiteSpace(syncCookie))
                    {
                        syncCookie = syncCookie.Replace("\r\n", ""); //remove newLines from syncCookie, otherwise it generates problems with postgresql query
                    }
                }
                catch (Exception)
                {
                }

                moreChangesAvailable = changes.MoreChangesAvailable;
                return meetingsToUpdate;
            }

            //http://blogs.msdn.com/b/webdav_101/archive/2014/11/18/incremental-synchronization-of-calendar-items-with-ews-managed-api.aspx // INVALID_SYNC_STATE
            catch (ServiceResponseException ex) when (ex.ErrorCode == ServiceError.ErrorInvalidSyncStateData)
            {
                // The empty cookie is handed back, so the next call starts synchronization from
                // the beginning; whatever was collected so far is still returned.
                syncCookie = string.Empty;
                _logger.JalviviaError(ex, "Invalid sync cookie for " + alias + ", clearing it");
                return meetingsToUpdate;
            }
            catch (Exception ex)
            {
                // Any other error leaves syncCookie and moreChangesAvailable as they were and
                // returns the meetings collected before the error.
                _logger.JalviviaError(ex, "getUpdates - alias: " + alias);
                return meetingsToUpdate;
            }
        }

        /// <summary>
        /// Two regular occurrences are the same when they share the series key and the 1-based
        /// instance index set in GetMeetingInstanceForRecurringMeetingByIndex.
        /// </summary>
        protected override bool IsSameOccurrence(Meeting x, Meeting y)
        {
            return x.cleanGlobalObjectId == y.cleanGlobalObjectId && x.RecurringInstanceIndex == y.RecurringInstanceIndex;
        }

        /// <summary>
        /// Orphans have no index, so they match on series key plus the calendar date of
        /// OriginalStart, ignoring time of day; GetOriginalStartForOrphan only yields midnight UTC
        /// dates.
        /// </summary>
        protected override bool IsSameOrphanOccurrence(Meeting x, Meeting y)
        {
            return x.cleanGlobalObjectId == y.cleanGlobalObjectId && x.RecurringInfo.OriginalStart.Year == y.RecurringInfo.OriginalStart.Year && x.RecurringInfo.OriginalStart.Month == y.RecurringInfo.OriginalStart.Month && x.RecurringInfo.OriginalStart.Day == y.RecurringInfo.OriginalStart.Day;
        }

        /// <summary>
        /// Finds the meeting in the organizer's own calendar, writes dial-in text into its body,
        /// and sends the update to all attendees. The loop retries the search and the update when
        /// EWS asks to reload the item. waittime counts these retries across both phases, so after
        /// 61 waits of two seconds the next such error is rethrown. Returns true when the body was
        /// updated or already holds the URI. Returns false when the item is not found, a template
        /// is not verified, or any error reaches the outer catch.
        /// </summary>
        public override bool VerifyAndUpdateCalendarWithDialInInfo(ApplicationSettings appSettings, ScheduledMeeting scheduledMeeting, string inviteMessage, out bool bodyUpdated)
        {
            bodyUpdated = false;
            try
            {
                Appointment appointment;
                string appointmentId = "";
                var waittime = 0;
                while (true)
                {
                    try
                    {
                        // The Meeting-set binary property with id 3, the same definition as
                        // recurringpropertyset in AnalyzeMeeting. The search compares it with the
                        // meeting's cleanGlobalObjectId string.
                        var onlinemeetingconflinkpropertyset = new ExtendedPropertyDefinition(DefaultExtendedPropertySet.Meeting, 3, MapiPropertyType.Binary);

                        var searchId = scheduledMeeting.meeting.cleanGlobalObjectId;
                        // Binding the organizer's calendar folder needs the service account to
                        // have access to that mailbox. An access error goes to the catch below
                        // and, if rethrown, on to the admin notification.
                        var organizerFolder = Folder.Bind(ExchangeAPIService, new FolderId(WellKnownFolderName.Calendar, scheduledMeeting.meeting.organizer_email)).GetAwaiter().GetResult();

                        var searchfilter = new SearchFilter.IsEqualTo(onlinemeetingconflinkpropertyset, searchId);
                        var itemView = new ItemView(1);
                        var findResults = default(FindItemsResults<Item>);
                        //This loop makes sure, that we check for up to 2 minutes if the meeting exists in the organizers mailbox.
                        var i = 0;
                        var appointmentFound = false;
                        //This is the normal flow, polling until the meeting is found and perform the dialin update
                        do
                        {
                            // Each poll is one FindItems call for a single match, followed by a
                            // one-second sleep when nothing matched, for 120 polls in total; the
                            // sleep also runs after the last miss.
                            findResults = organizerFolder.FindItems(searchfilter, itemView).GetAwaiter().GetResult();
                            i++;
                            if (findResults.Items.Count > 0)
                            {
                                appointmentId = findResults.Items[0].Id.UniqueId;
                                // The found item is kept, but the update phase rebinds it by
                                // appointmentId with an HTML body before editing.
                                appointment = (Appointment)findResults.Items[0];
                                _logger.JalviviaDebug($"Appointment with title '{scheduledMeeting.MeetingTitle}' found in the organizer's ({scheduledMeeting.meeting.organizer_email}) calendar");
                                appointmentFound = true;
                                break;
                            }

                            Thread.Sleep(1000);
                        } while (i != 120);

                        // Not finding the meeting returns false directly from inside the try, so
                        // no admin notification is sent for that case.
                        if (!appointmentFound)
                        {
                            //This is not the normal flow, just record it, if the code get to it, we can identify something.
                            _logger.JalviviaWarning($"Could not find appointment with title '{scheduledMeeting.MeetingTitle}' in the organizer's ({scheduledMeeting.meeting.organizer_email}) calendar");
                            return false;
                        }
                    }
                    catch (System.Exception ex)
                    {
                        // This exact message is replaced by a new exception with a set message.
                        // The outer catch recognizes that text to choose a shorter admin message.
                        if (ex.Message == "Access is denied. Check credentials and try again., Can't look up the requested Entry ID.")
                        {
                            throw new Exception("The calendar could not be accessed because the user has shared the calendar with an external user. The problem is caused by a Microsoft Exchange bug.");
                        }
                        else if (ex.Message.ToLower().Contains("reload the item and try again"))
                        {
                            // Errors asking to reload the item sleep two seconds and restart the
                            // loop from the search, until more than 60 retries have been made.
                            if(waittime > 60)
                            {
                                throw;
                            }
                            _logger.JalviviaInformation($"Could not find appointment with title '{scheduledMeeting.MeetingTitle}' in the organizer's ({scheduledMeeting.meeting.organizer_email}) calendar. Retrying...");
                            System.Threading.Thread.Sleep(2000);
                            waittime++;
                            continue;
                        }
                        else
                        {
                            _logger.JalviviaError(ex, $"Error while finding the appointment: {ex.Message}");
                            throw;
                        }
                    }

                    try
                    {
                        var propertyset = new PropertySet(BasePropertySet.FirstClassProperties, AppointmentSchema.MyResponseType, AppointmentSchema.IsMeeting, AppointmentSchema.ICalUid);
                        propertyset.RequestedBodyType = BodyType.HTML;
                        // Rebinding with an HTML body means the edits below work on HTML markup:
                        // the default branch inserts <br/> tags and looks for the <body> tag.
                        appointment = (Appointment)Microsoft.Exchange.WebServices.Data.Appointment.Bind(ExchangeAPIService, new ItemId(appointmentId), propertyset).GetAwaiter().GetResult();

                        if (appointment.Body != null)
                        {
                            // Configured endpoints that are optional attendees and appear in
                            // RecentlyRemovedEndpoints for this scheduled meeting id are dropped
                            // from the attendee list before saving. The first filter compares
                            // aliases case-insensitively; the second uses exact string equality.
                            if (RecentlyRemovedEndpoints.Any())
                            {
                                IEnumerable<string> endpoints = GetCurrentConfiguration().endpoints.Select(x => x.Alias);
                                List<Attendee> endpointsInOptionalAttendees = appointment.OptionalAttendees.Where(x => endpoints.Contains(x.Address, StringComparer.OrdinalIgnoreCase)).ToList();
                                if (endpointsInOptionalAttendees.Any())
                                {
                                    foreach (Attendee endpointInOptionalAttendee in endpointsInOptionalAttendees)
                                    {
                                        if (RecentlyRemovedEndpoints.Any(x => x.EndpointAlias == endpointInOptionalAttendee.Address && x.MeetingId == scheduledMeeting.Id.ToString()))
                                        {
                                            _logger.JalviviaInformation($"Found endpoint {endpointInOptionalAttendee.Address} as optional attendee in meeting which was recently removed from its calendar. Removing it as optional attendee to avoid it getting added back to its calendar");
                                            appointment.OptionalAttendees.Remove(endpointInOptionalAttendee);
                                        }
                                    }
                                }
                            }

                            // Skype meetings with template insertion enabled go through the
                            // template inserter. An unverified result returns false without
                            // saving, and only a verified update replaces the body text.
                            if (scheduledMeeting.BasicMeetingType == DorviLia.Appliance.Core.Library.Models.Core.Basicmeetingtype.BasicmeetingtypeEnum.SKYPE && GetCurrentConfiguration().InsertSkypeInviteTemplate)
                            {
                                TemplateInsertionOutput templateInsertionOutput = _skypeTemplateInserter.CreateNewBodyText(appointment.Body.Text, scheduledMeeting.URI, scheduledMeeting);
                                bodyUpdated = templateInsertionOutput.bodyupdated;
                                if (!templateInsertionOutput.verified) { return false; }
                                if (templateInsertionOutput.bodyupdated && templateInsertionOutput.verified) { appointment.Body.Text = templateInsertionOutput.bodytext; }
                            }
                            else //POLYCOM
                            {
                                // Dial-in text is framed by two lines of 45 underscores. The regex
                                // finds the span from the first run of 45 or more underscores to
                                // the last such run, because Singleline lets . cross line breaks
                                // and .* is greedy, so an existing framed block is located as a
                                // whole.
                                var separator = new string('_', 45);
                                var replystring = String.Format("{0}<br/>{1}<br/>{0}<br/>", separator, inviteMessage);
                                string origintextstring = System.Text.RegularExpressions.Regex.Match((appointment.Body.Text ?? ""), "[_]{45,}.*[_]{45,}", System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.IgnoreCase).Value;

                                if (!String.IsNullOrEmpty(origintextstring))
                                {
                                    // If the existing block, lowercased, already contains the URI
                                    // or the numeric VMR URI, nothing is saved and true is
                                    // returned with bodyUpdated false.
                                    if (origintextstring.ToLower().Contains(scheduledMeeting.URI) || scheduledMeeting.NumericVMRURI != null && origintextstring.ToLower().Contains(scheduledMeeting.NumericVMRURI))
                                    {
                                        _logger.JalviviaDebug("No major changes in dial-in info. Aborting body update");
                                        bodyUpdated = false;
                                        return true;
                                    }

                                    // Otherwise the old block is removed, so the new one replaces
                                    // it instead of being added next to it.
                                    appointment.Body.Text = System.Text.RegularExpressions.Regex.Replace((appointment.Body.Text ?? ""), "[_]{45,}.*[_]{45,}", "", System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                                }

                                // Without Singleline, .* stops at line breaks, so the match spans
                                // from the start of the line holding the first <body ...> tag
                                // through that tag, and the new block is inserted right after it.
                                // With no body tag, the block is put in front of the existing
                                // text.
                                var match = System.Text.RegularExpressions.Regex.Match((appointment.Body.Text ?? ""), ".*<body.*?>", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                                if (match.Success)
                                {
                                    string html = match.Value;
                                    _logger.JalviviaDebug("Updating body 1, match.value: " + match.Value);
                                    appointment.Body.Text = appointment.Body.Text.Replace(html, $"{html}{separator}<br/>{inviteMessage}<br/>{separator}");
                                }
                                else
                                {
                                    _logger.JalviviaDebug("Updating body 2, appointment.Body.Text: " + appointment.Body.Text);
                                    appointment.Body.Text = String.Format("{0}<br/>{1}<br/>{0}<br/>{2}", separator, inviteMessage, appointment.Body.Text);
                                }
                            }

                            _logger.JalviviaDebug("Updating body with " + appointment.Body.Text);

                            // SendToAllAndSaveCopy sends the updated meeting to every attendee and
                            // keeps a copy in Sent Items.
                            appointment.Update(Microsoft.Exchange.WebServices.Data.ConflictResolutionMode.AutoResolve, SendInvitationsOrCancellationsMode.SendToAllAndSaveCopy).GetAwaiter().GetResult();

                            _logger.JalviviaInformation("Meeting body updated with DorviLia Dial-in info");
                            bodyUpdated = true;
                            return true;
                        }

                    }
                    catch (System.Exception ex) when (ex.Message.ToLower().Contains("reload the item and try again"))
                    {
                        // Same retry rule as in the search phase: after a two-second wait, the
                        // while loop starts over with a fresh search.
                        if (waittime > 60)
                        {
                            throw;
                        }

                        _logger.JalviviaWarning($"Could not find appointment with title '{scheduledMeeting.MeetingTitle}' in the organizer's ({scheduledMeeting.meeting.organizer_email}) calendar. Retrying...");
                        System.Threading.Thread.Sleep(2000);
                        waittime++;
                    }
                    catch (System.Exception ex)
                    {
                        // Any other update error is logged and rethrown to the outer catch.
                        _logger.JalviviaError(ex, $"Error while updating the appointment: {ex.Message}");
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                // The admin is notified only when InvitationSentToParticipantsAtStartupBuffer is
                // false. The message names the service account and the organizer and suggests
                // Exchange management commands that grant Editor rights on the calendar and
                // send-as rights.
                if (!scheduledMeeting.InvitationSentToParticipantsAtStartupBuffer)
                {
                    string message = $"The resource account {GetCurrentConfiguration().EWSServiceAccountUsername} does not seem to have access to the calendar of user {scheduledMeeting.meeting.organizer_email} or the meeting could not be found. The conference information has therefore been sent to the meeting organizer in a separate email. <br/>" +
                                     $"The error occurred when trying to find and update the meeting with title '{scheduledMeeting.MeetingTitle}' scheduled for '{scheduledMeeting.meeting.starttime.ToString()}'.<br/>" +
                                     $"Running the following commands could fix the problem:" +
                                     $"<br/>" +
                                     $"Add-MailboxFolderPermission -Identity {scheduledMeeting.meeting.organizer_email}:\\Calendar -user {GetCurrentConfiguration().EWSServiceAccountUsername} -AccessRights Editor" +
                                     $"<br/>" +
                                     $"Add-RecipientPermission -Identity {scheduledMeeting.meeting.organizer_email} -Trustee {GetCurrentConfiguration().EWSServiceAccountUsername} -AccessRights sendas" +
                                     $"<br/><br/>The error message is: {ex.Message}";

                    // An exact text comparison with the exception thrown in the search phase
                    // selects the shorter message, without the permission commands.
                    if (ex.Message == "The calendar could not be accessed because the user has shared the calendar with an external user. The problem is caused by a Microsoft Exchange bug.")
                    {
                        message = $"The resource account {GetCurrentConfiguration().EWSServiceAccountUsername} could not access the calendar of user {scheduledMeeting.meeting.organizer_email}. The conference information has therefore been sent to the meeting organizer in a separate email. <br/>" +
                                  $"The error occurred when trying to find and update the meeting with title '{scheduledMeeting.MeetingTitle}' scheduled for '{scheduledMeeting.meeting.starttime.ToString()}'.<br/>" +
                                  $"<br/><br/>The error message is: {ex.Message}";
                    }

                    _notificationManager.notifyAdmin(NotificationTypes.SERVICE_ACCOUNT_PERMISSIONS_ISSUE, message);
                }

                _logger.JalviviaError(ex, "verifyAndUpdateCalendarWithDialInInfo");
                // Every error path ends here with false; the exception does not reach the caller.
                return false;
            }
        }

        /// <summary>
        /// Collects changes for every configured endpoint in two phases. First, EWS changes are
        /// fetched in parallel into calendarUpdateResults. Then each endpoint is processed in turn
        /// against the database inside one connection. A failure for one endpoint is logged and
        /// recorded in its calendar status without stopping the others. A failure outside that loop
        /// returns null, so callers must handle a null response.
        /// </summary>
        public override UpdatedMeetingResponse GetUpdatedMeetings(int syncGeneration, DateTime syncStartTime, CancellationToken cancellationToken)
        {
            var updatedMeetingResponse = new UpdatedMeetingResponse();
            var endpoints = GetCurrentConfiguration().endpoints;

            try
            {
                using (var db = DbConnectionFactory.GetDbConnection())
                {

                    //Get list of calendars that were recovered after not responding to availability checks
                    var calendarsThatRequireFullSync = EndpointRepository.GetCalendarsPendingFullSync();

                    //Create a list of parameters for getting updates from the calendar of each endpoint.
                    //Clear the sync cookie for a given calendar if it is in list of calendars that requires a full sync
                    var calendarUpdateParameters = new ConcurrentQueue<CalendarUpdateParameters>();

                    foreach (Endpoint endpoint in endpoints)
                    {
                        // Alias matching against the pending-full-sync list ignores case.
                        if (calendarsThatRequireFullSync.Contains(endpoint.Alias, StringComparer.OrdinalIgnoreCase))
                        {
                            _logger.JalviviaInformation("Doing full sync for " + endpoint.Alias);
                            endpoint.syncCookie = null;
                            EndpointRepository.ClearSyncCookie(endpoint.Alias); //Clear the cached sync cookie in the database and ensuing in memory settings object
                        }

                        // Each endpoint is queued with its cookie, which may have just been
                        // cleared; the concurrent queue lets the parallel workers share the
                        // endpoints without a lock.
                        calendarUpdateParameters.Enqueue(new CalendarUpdateParameters { CalendarOrigin = endpoint.Alias, SyncCookie = endpoint.syncCookie });

                    }

                    //Dictionary of results
                    var calendarUpdateResults = new ConcurrentDictionary<string, CalendarUpdate<Appointment>>();

                    int endpointCounter = 0;
                    // Up to four iterations run at once, each draining the shared queue until it
                    // is empty, so at most four mailboxes are synced concurrently. Each worker
                    // thread uses its own thread-static ExchangeService.
                    Parallel.For(0, 4, i =>
                    {
                        //Dequeue parameters until empty
                        while (calendarUpdateParameters.TryDequeue(out CalendarUpdateParameters parameters))
                        {
                            _logger.JalviviaDebug($"Getting meetings for endpoint {parameters.CalendarOrigin} ({++endpointCounter}/{endpoints.Count})");

                            var syncCookie = parameters.SyncCookie;
                            var moreChangesAvailable = false;
                            // Whether a calendar is in initial sync is decided once from its
                            // starting cookie and kept for every page, even though the cookie
                            // changes between pages.
                            var isInitialSync = string.IsNullOrEmpty(syncCookie);
                            var calendarUpdate = new CalendarUpdate<Appointment>(parameters.CalendarOrigin);
                            // The result entry is stored before any EWS call, and GetUpdates
                            // catches its own errors, so every dequeued endpoint ends up with an
                            // entry.
                            calendarUpdateResults[parameters.CalendarOrigin] = calendarUpdate;

                            calendarUpdate.IsInitialSync = isInitialSync;
                            // Pages are fetched until Exchange reports no more changes; each
                            // page's cookie feeds the next call.
                            do
                            {
                                var meetingsNext = GetUpdates(parameters.CalendarOrigin, ref syncCookie, ref moreChangesAvailable, isInitialSync);
                                calendarUpdate.Meetings.AddRange(meetingsNext);

                            } while (moreChangesAvailable);

                            calendarUpdate.SyncCookie = syncCookie;
                        }
                    });

                    //Process responses from Exchange API
                    endpointCounter = 0;
                    foreach (Endpoint endpoint in endpoints)
                    {
                        try
                        {
                            // Endpoints are processed in configured order. A missing entry throws
                            // KeyNotFoundException, which the catch below turns into a failed
                            // calendar status.
                            CalendarUpdate<Appointment> calendarUpdate = calendarUpdateResults[endpoint.Alias];

                            // Runs for every calendar before any meeting handling. During an
                            // initial sync the list is empty, because GetUpdates collects nothing
                            // then.
                            HandleNotAcceptedMeetings(calendarUpdate.CalendarOrigin, calendarUpdate.Meetings);

                            if (calendarUpdate.Meetings.Count > 0 && !calendarUpdate.IsInitialSync)
                            {
                                _logger.JalviviaDebug($"Processing {calendarUpdate.Meetings.Count} meetings for endpoint {endpoint.Alias} ({++endpointCounter}/{endpoints.Count})");
                            }

                            foreach (var meeting in calendarUpdate.Meetings)
                            {
                                if (!calendarUpdate.IsInitialSync)
                                {
                                    var scheduledMeetings = new List<ScheduledMeeting>();
                                    var cancelledMeetings = new List<ScheduledMeeting>();
                                    var nonSupportedMeetings = new List<Meeting>();
                                    var forceUpdateEndpoints = new List<Endpoint>();

                                    // Masters, exceptions and occurrences of a series are
                                    // reconciled as a whole. The four result lists are merged into
                                    // the response, replacing entries with the same id so that
                                    // each meeting appears once.
                                    if (meeting.IsRecurring && meeting.MeetingVariant != DorviLia.Core.Library.Models.MeetingVariantType.Single)
                                    {
                                        HandleRecurringMeeting(db, syncGeneration, meeting, endpoint, out scheduledMeetings, out nonSupportedMeetings, out forceUpdateEndpoints, out cancelledMeetings);
                                        foreach (ScheduledMeeting scheduledmeeting in scheduledMeetings)
                                        {
                                            updatedMeetingResponse.updatedMeetings.AddOrReplace(scheduledmeeting, ScheduledMeeting.IdComparer);
                                        }

                                        foreach (ScheduledMeeting scheduledmeeting in cancelledMeetings)
                                        {
                                            updatedMeetingResponse.cancelledMeetings.AddOrReplace(scheduledmeeting, ScheduledMeeting.IdComparer);
                                        }

                                        foreach (Meeting tmpMeeting in nonSupportedMeetings)
                                        {
                                            // Non-supported meetings are merged by finding an
                                            // entry with the same series key and instance index
                                            // and passing it, with the new one, to AddOrReplace.
                                            Meeting existingMeeting = updatedMeetingResponse.nonSupportedMeetings.Find(x => x.cleanGlobalObjectId == tmpMeeting.cleanGlobalObjectId && x.RecurringInstanceIndex == tmpMeeting.RecurringInstanceIndex);
                                            updatedMeetingResponse.nonSupportedMeetings.AddOrReplace(existingMeeting, tmpMeeting);
                                        }

                                        foreach (Endpoint tmpEndpoint in forceUpdateEndpoints)
                                        {
                                            Endpoint existingEndpoint = updatedMeetingResponse.forceUpdateEndpoints.Find(x => x.Alias.EqualsIgnoreCase(tmpEndpoint.Alias));
                                            updatedMeetingResponse.forceUpdateEndpoints.AddOrReplace(tmpEndpoint, Endpoint.AliasComparer);
                                        }

                                        // Series meetings skip the single-meeting handling below.
                                        continue;
                                    }

                                    //Ignore orphan recurring meetings here (Ignored in repository getUpdates())
                                    if (!meeting.IsRecurring)
                                    {
                                        //It is not a recurring master, but could have been changed from a recurring master to a single meeting
                                        var existingRecurringMeeting = RecurringMeetingRepository.GetRecurringMeetingByUniqueGlobalMeetingId(db, meeting.cleanGlobalObjectId);
                                        var existingMeetings = new List<ScheduledMeeting>();
                                        // Only a stored series record with the same key leads to a
                                        // lookup of its stored occurrences.
                                        if (existingRecurringMeeting != null)
                                            existingMeetings = ScheduledMeetingRepository.FindByCleanGlobalObjectId(db, existingRecurringMeeting.UniqueGlobalMeetingId.ToString());

                                        // Each stored occurrence is deleted together with its URI
                                        // reservation, with unbook true for occurrences that
                                        // already started. Each is reported as cancelled, and this
                                        // endpoint is forced to update once.
                                        if (existingMeetings != null && existingMeetings.Count > 0)
                                        {
                                            _logger.JalviviaInformation(string.Format("Meeting changed from recurring to single. Found {0} existing occurences for recurring meeting '{1}'. Deleting them and recalculating...", existingMeetings.Count, meeting.subject != null ? meeting.subject : (meeting.organizer_firstname + " " + meeting.organizer_lastname)));

                                            foreach (var existingMeeting in existingMeetings)
                                            {
                                                UriReservationsRepository.RemoveReservation(db, existingMeeting.Id.ToString(), existingMeeting.VMRURI);
                                                var unbook = existingMeeting.meeting.starttime < DateTime.UtcNow;
                                                ScheduledMeetingRepository.Delete(db, existingMeeting.Id.ToString(), unbook);

                                                _logger.JalviviaInformation(string.Format("The '{0}' meeting was removed from database.", existingMeeting.MeetingTitle));

                                                if (!updatedMeetingResponse.forceUpdateEndpoints.Contains(endpoint))
                                                    updatedMeetingResponse.forceUpdateEndpoints.Add(endpoint);

                                                updatedMeetingResponse.cancelledMeetings.AddOrReplace(existingMeeting, ScheduledMeeting.IdComparer);
                                            }
                                        }
                                    }

                                    // Non-recurring meetings and orphan occurrences (recurring but
                                    // of variant Single) both reach HandleMeeting here; only its
                                    // updated and cancelled results are merged.
                                    var singleMeetingResult = HandleMeeting(db, syncGeneration, meeting, endpoint);
                                    foreach (ScheduledMeeting scheduledmeeting in singleMeetingResult.updatedMeetings)
                                    {
                                        updatedMeetingResponse.updatedMeetings.AddOrReplace(scheduledmeeting, ScheduledMeeting.IdComparer);
                                    }

                                    foreach (ScheduledMeeting scheduledmeeting in singleMeetingResult.cancelledMeetings)
                                    {
                                        updatedMeetingResponse.cancelledMeetings.AddOrReplace(scheduledmeeting, ScheduledMeeting.IdComparer);
                                    }
                                }
                            }

                            //Schedule deletes
                            if (calendarUpdate.Meetings.Any(x => x.Deleted == true))
                            {
                                // A deletion marker from GetUpdates forces this endpoint to
                                // refresh.
                                updatedMeetingResponse.forceUpdateEndpoints.Add(endpoint);
                            }

                            //Use calendar view to cover initial sync
                            if (calendarUpdate.IsInitialSync)
                            {
                                // An initial sync ignores the change feed and rebuilds the
                                // calendar from the two-year calendar view.
                                List<Meeting> IncomingFutureMeetings = GetAllFutureMeeting(endpoint.Alias);
                                _logger.JalviviaInformation(string.Format("{0} future meetings found on initial sync.", IncomingFutureMeetings.Count.ToString()));
                                foreach (Meeting meeting in IncomingFutureMeetings)
                                {

                                    try
                                    {

                                        if (meeting.IsRecurring && meeting.MeetingVariant != DorviLia.Core.Library.Models.MeetingVariantType.Single)
                                        {
                                            _logger.JalviviaInformation($"Looking up recurrence pattern for meeting \"{meeting.subject}\" starts: {meeting.starttime} " +
                                                                      $"ends: {meeting.endtime}. Isrecurring: {meeting.IsRecurring}. MeetingVariant: {meeting.MeetingVariant}");
                                            // The kept occurrence stands in for its series. Its
                                            // master is bound and given the occurrence's
                                            // cleanGlobalObjectId, so the series is stored under
                                            // the key AnalyzeMeeting produced, and then reconciled
                                            // by HandleRecurringMeeting. Only updated meetings and
                                            // forced endpoints are merged from that call.
                                            Meeting meetingMaster = BindOccurenceToMaster(meeting, endpoint.Alias);

                                            var cleanGlobalObjectId = meeting.cleanGlobalObjectId;
                                            meetingMaster.cleanGlobalObjectId = cleanGlobalObjectId;

                                            UpdatedMeetingResponse singlemeetingresult = new UpdatedMeetingResponse();
                                            HandleRecurringMeeting(db, syncGeneration, meetingMaster, endpoint, out singlemeetingresult.updatedMeetings, out singlemeetingresult.nonSupportedMeetings, out singlemeetingresult.forceUpdateEndpoints, out singlemeetingresult.cancelledMeetings);
                                            foreach (ScheduledMeeting scheduledmeeting in singlemeetingresult.updatedMeetings)
                                            {
                                                updatedMeetingResponse.updatedMeetings.AddOrReplace(scheduledmeeting, ScheduledMeeting.IdComparer);
                                            }

                                            foreach (Endpoint tmpEndpoint in singlemeetingresult.forceUpdateEndpoints)
                                            {
                                                updatedMeetingResponse.forceUpdateEndpoints.AddOrReplace(tmpEndpoint, Endpoint.AliasComparer);
                                            }

                                            continue;
                                        }

                                        // Non-recurring meetings go to HandleMeeting. Orphan
                                        // occurrences, recurring but of variant Single, match
                                        // neither branch and are not handled during an initial
                                        // sync.
                                        if (!meeting.IsRecurring)
                                        {
                                            var singlemeetingresult = HandleMeeting(db, syncGeneration, meeting, endpoint);
                                            foreach (ScheduledMeeting scheduledmeeting in singlemeetingresult.updatedMeetings)
                                            {
                                                updatedMeetingResponse.updatedMeetings.AddOrReplace(scheduledmeeting, ScheduledMeeting.IdComparer);
                                            }

                                            foreach (Endpoint tmpEndpoint in singlemeetingresult.forceUpdateEndpoints)
                                            {
                                                updatedMeetingResponse.forceUpdateEndpoints.AddOrReplace(tmpEndpoint, Endpoint.AliasComparer);
                                            }
                                        }

                                    }
                                    catch (Exception ex)
                                    {
                                        _logger.JalviviaError(ex, "GetUpdates - iterating future meetings: ");
                                    }
                                }
                            }

                            // The cookie is saved only after this endpoint's meetings were
                            // processed. An exception above leaves the old cookie in place, so the
                            // same changes are fetched again on the next run.
                            EndpointRepository.SaveSyncCookie(calendarUpdate.SyncCookie, endpoint.Alias);

                            endpoint.syncCookie = calendarUpdate.SyncCookie;
                            UpdateCalendarStatus(endpoint.Alias, true);

                        }
                        catch (Exception ex)
                        {
                            _logger.JalviviaError(ex, "GetUpdates");
                            UpdateCalendarStatus(endpoint.Alias, false, ex.Message);
                        }
                    }

                    return updatedMeetingResponse;
                }
            }
            catch (Exception ex)

            {
                _logger.JalviviaError(ex, "GetUpdates");
                // A failure before or outside the per-endpoint loop, such as opening the database
                // connection, yields null instead of a partial response.
                return null;
            }
        }

        /// <summary>
        /// Binds with default properties, then AnalyzeMeeting loads its full property set and runs
        /// matching; the result is tagged as an update. Bind errors propagate to the awaiting
        /// caller.
        /// </summary>
        public async Task<Meeting> GetMeetingById(string calendarId, string meetingId)
        {
            var appointment = await Appointment.Bind(ExchangeAPIService, new ItemId(meetingId));
            return AnalyzeMeeting(appointment, calendarId, Core.Library.Models.ChangeType.Update);
        }

        /// <summary>
        /// Returns null, after logging, when the id does not belong to a series master.
        /// </summary>
        public async Task<Meeting> GetMasterForRecurringMeeting(string calendarId, string recurringMasterId)
        {
            var meeting = await GetMeetingById(calendarId, recurringMasterId);

            if (meeting.MeetingVariant != Core.Library.Models.MeetingVariantType.RecurringMaster)
            {
                _logger.JalviviaError($"Expected RecurringMaster on {calendarId}, found {meeting.MeetingVariant} {recurringMasterId}");
                return null;
            }

            return meeting;
        }
        /// <summary>
        /// Bulks out a recurring meeting by itterating all occurences that are new or modified and updates the corresponding entries in the database with them
        /// </summary>
        /// <param name="meetingMaster"></param>
        private void HandleRecurringMeeting(IDbConnection db, int syncGeneration, Meeting meetingMaster, Endpoint endpoint, out List<ScheduledMeeting> updatedMeetings, out List<Meeting> nonSupportedMeetings, out List<Endpoint> forceUpdateEndpoints, out List<ScheduledMeeting> cancelledMeetings)
        {
            // The outputs are created before any early return, so callers always receive empty
            // lists rather than null.
            updatedMeetings = new List<ScheduledMeeting>();
            nonSupportedMeetings = new List<Meeting>();
            cancelledMeetings = new List<ScheduledMeeting>();
            forceUpdateEndpoints = new List<Endpoint>();

            // Meetings that fail IsMeetingValid (the log names their booking status) are dropped
            // before any database work.
            if (!meetingMaster.IsMeetingValid())
            {
                _logger.JalviviaInformation($"The meeting was booked as {meetingMaster.MeetingStatus}, and therefore ignored by JOIN.");
                return;
            }

            // A series without an end is reported as non-supported and is neither stored nor
            // expanded.
            if (meetingMaster.RecurringInfo.HasEnd == false)
            {
                nonSupportedMeetings.Add(meetingMaster);
                return;
            }

            // Both lookups use cleanGlobalObjectId: the series record, and every stored row with
            // that key, exceptions and earlier single rows included.
            RecurringMeeting existingRecurringMeeting = RecurringMeetingRepository.GetRecurringMeetingByUniqueGlobalMeetingId(db, meetingMaster.cleanGlobalObjectId);
            var allExistingOccurrences = ScheduledMeetingRepository.FindByCleanGlobalObjectId(db, meetingMaster.cleanGlobalObjectId);

            bool recalculateMeetings = false;
            bool alreadyHandled = false;

            if (existingRecurringMeeting != null)
            {
                // A master can reach this code under more than one item id; each id is recorded on
                // the series record.
                if (!existingRecurringMeeting.RecurringMasterUniqueIds.Contains(meetingMaster.NativeID))
                {
                    existingRecurringMeeting.RecurringMasterUniqueIds.Add(meetingMaster.NativeID);
                }

                // The stored title is kept before being overwritten, so the title comparison
                // further down can still detect a rename.
                string recurringMeetingOrigTitle = existingRecurringMeeting.MeetingTitle;

                string subject = meetingMaster.subject != null ? meetingMaster.subject : (meetingMaster.organizer_firstname + " " + meetingMaster.organizer_lastname);
                existingRecurringMeeting.MeetingTitle = subject;

                // existingMeetings excludes Exception variants, so the participant, title and
                // invitee changes below never touch individually modified occurrences.
                List<ScheduledMeeting> existingMeetings = allExistingOccurrences
                                            .Where(d => d.meeting.cleanGlobalObjectId == existingRecurringMeeting.UniqueGlobalMeetingId.ToString()
                                                && !(d.meeting.MeetingVariant == Core.Library.Models.MeetingVariantType.Exception)).ToList();

                // True only when some stored occurrence already lists this endpoint as a
                // participant and the master carries a deleted or modified occurrence list.
                bool meetingRoomAlreadyInSeries = existingMeetings.Any(m => m.participants.Any(p => p.EmailAddress.EqualsIgnoreCase(endpoint.Alias)))
                                          && (meetingMaster.RecurringInfo.DeletedOccurrencesList != null || meetingMaster.RecurringInfo.ModifiedOccurrencesList != null);

                //Check if there is added a meetingroom to the series, then add it to the existing meetings if so
                if (meetingMaster.AppointmentSequenceNumber <= existingRecurringMeeting.AppointmentSequenceNumber || !meetingRoomAlreadyInSeries)
                {
                    // This block is entered when the master's sequence number is not newer than
                    // the stored one, or when the room is not yet in the series. Stored 5,
                    // incoming 5, room present: alreadyHandled becomes true. Stored 5, incoming 6,
                    // room present: the block is skipped and the full change checks run. Stored 5,
                    // incoming 6, room absent: the room is added to the stored occurrences and
                    // alreadyHandled stays false.
                    if (!meetingRoomAlreadyInSeries && meetingMaster.AppointmentSequenceNumber > existingRecurringMeeting.AppointmentSequenceNumber)
                    {
                        _logger.JalviviaInformation($"Meeting '{(meetingMaster.subject != null ? meetingMaster.subject : meetingMaster.organizer_firstname + " " + meetingMaster.organizer_lastname)}' has a new meeting room '{endpoint.Alias}' added to the series, adding it to the existing meetings");
                    }
                    else if (GetCurrentConfiguration().CreateVMRmeetings && GetCurrentConfiguration().CreateVMRmeetingsOnlyWhenResoureAccountIsAdded && endpoint.Alias.EqualsIgnoreCase(GetCurrentConfiguration().oneTimeVMRresourcesAccount))
                    {
                        //Incase a new meeting is added (like oneTimeVMRresourcesAccount) to an already handled meeting (by sequence number) then add it to each occurence
                        _logger.JalviviaInformation($"Meeting '{(meetingMaster.subject != null ? meetingMaster.subject : meetingMaster.organizer_firstname + " " + meetingMaster.organizer_lastname)}' with sequence number {meetingMaster.AppointmentSequenceNumber.ToString()} is already handled, but the conditional one-time-vmr resource is newly added to the series.");
                    }
                    else
                    {
                        _logger.JalviviaInformation($"Meeting '{(meetingMaster.subject != null ? meetingMaster.subject : meetingMaster.organizer_firstname + " " + meetingMaster.organizer_lastname)}' with sequence number {meetingMaster.AppointmentSequenceNumber.ToString()} is already handled, only processing modified and deleted occurences.");
                        alreadyHandled = true;
                    }

                    // Stored occurrences that lack this endpoint get it as a participant, are
                    // listed as updated, and force a recalculation. All of them are stamped with
                    // the current sync generation and title.
                    if (existingMeetings.Count > 0)
                    {
                        foreach (ScheduledMeeting existingMeeting in existingMeetings)
                        {
                            bool addParticipant = false;
                            if (!existingMeeting.participants.Any(p => p.EmailAddress.EqualsIgnoreCase(endpoint.Alias)))
                            {
                                addParticipant = true;
                                recalculateMeetings = true;
                                //If the new meeting room exists in an existing series, then add it to the series
                                updatedMeetings.AddOrReplace(existingMeeting, ScheduledMeeting.IdComparer);
                            }

                            ScheduledMeetingRepository.MergeUpsert(existingMeeting,
                            (x) =>
                            {
                                x.LastSyncGen = syncGeneration;
                                x.meeting.subject = subject;
                                if (addParticipant)
                                {
                                    x.addParticipant(meetingMaster, endpoint);
                                }
                            }
                            );
                        }
                    }
                }

                if (existingMeetings.Count > 0)
                {
                    foreach (ScheduledMeeting existingMeeting in existingMeetings)
                    {
                        // A changed basic meeting type from matching triggers recalculation.
                        // Invitee lists are compared as sorted, comma-joined strings, so order
                        // does not matter but case and duplicates do: {b, a} and {a, b} both give
                        // "a,b".
                        bool result = DorviLia.Appliance.Core.Library.ExtensionMethods.BasicmeetingtypeEnumExtensions.IsEquivalentTo(meetingMaster.Matchingresult?.SelectedBasicMeetingType, existingMeeting.BasicMeetingType);

                        if (!result)
                        {
                            recalculateMeetings = true;
                        }

                        bool updateInvitees = false;

                        if (string.Join(",", meetingMaster.Invitees.OrderBy(x => x)) != string.Join(",", existingMeeting.meeting.Invitees.OrderBy(y => y)))
                        {
                            //Update the invitees list for all occurences (not exceptions)
                            updateInvitees = true;
                            string subjectToLog = meetingMaster.subject != null ? meetingMaster.subject : meetingMaster.organizer_firstname;
                            _logger.JalviviaInformation($"Invitees list for recurring meeting '{subjectToLog} {meetingMaster.organizer_lastname}' changed. Updating the invitees list for all occurences (not exceptions) and flagging as updated meetings.");
                            existingMeeting.meeting.Invitees = meetingMaster.Invitees;
                        }

                        // Each stored non-exception occurrence is upserted again with the sync
                        // generation and title, and with the master's invitees when they differ.
                        ScheduledMeetingRepository.MergeUpsert(existingMeeting,
                         (x) =>
                         {
                             x.LastSyncGen = syncGeneration;
                             x.meeting.subject = subject;
                             if (updateInvitees)
                             {
                                 x.meeting.Invitees = meetingMaster.Invitees;
                             }
                         }
                         );
                    }
                }

                // Unless already handled, a difference in recurrence type, serialized pattern,
                // duration, occurrence count, end or start date, first start or title marks the
                // series for recalculation. The else-if chains stop at the first difference, since
                // one is enough.
                if (!alreadyHandled)
                {
                    if (meetingMaster.RecurringInfo.RecurrenceType != existingRecurringMeeting.RecurringInfo.RecurrenceType)
                    {
                        recalculateMeetings = true;
                    }
                    else if (meetingMaster.RecurringInfo.RecurrencePattern != existingRecurringMeeting.RecurringInfo.RecurrencePattern) //serialized RecurrencePattern
                    {
                        recalculateMeetings = true;
                    }

                    if (meetingMaster.RecurringInfo.DurationMinutes != existingRecurringMeeting.RecurringInfo.DurationMinutes)
                    {
                        recalculateMeetings = true;
                    }
                    else if (meetingMaster.RecurringInfo.NumberOfOccurrences != existingRecurringMeeting.RecurringInfo.NumberOfOccurrences)
                    {
                        recalculateMeetings = true;
                    }
                    else if (meetingMaster.RecurringInfo.RecurrenceEndDate != existingRecurringMeeting.RecurringInfo.RecurrenceEndDate)
                    {
                        recalculateMeetings = true;
                    }
                    else if (meetingMaster.RecurringInfo.RecurrenceStartDate != existingRecurringMeeting.RecurringInfo.RecurrenceStartDate)
                    {
                        recalculateMeetings = true;
                    }
                    else if (meetingMaster.starttime != existingRecurringMeeting.RecurringInfo.Start)
                    {
                        recalculateMeetings = true;
                    }
                    else if (subject != recurringMeetingOrigTitle)
                    {
                        recalculateMeetings = true;
                    }
                }

                //DeletedOccurrences is relevant even when the meeting is brand new, as the deleted meetings need to be deleted from the database
                if (meetingMaster.RecurringInfo.ModifiedOccurrencesList != null && meetingMaster.RecurringInfo.ModifiedOccurrences > 0)
                {
                    // Modified occurrences are processed whenever the master lists any, even for
                    // an already handled sequence number. If the master now lists none while the
                    // stored count is above zero, the series is recalculated unless already
                    // handled.
                    UpdateModifiedOccurences(db, syncGeneration, meetingMaster, existingRecurringMeeting, endpoint, updatedMeetings, allExistingOccurrences, ref recalculateMeetings);
                }
                else if (meetingMaster.RecurringInfo.ModifiedOccurrences == 0 && existingRecurringMeeting.RecurringInfo.ModifiedOccurrences > 0 && !alreadyHandled)
                {
                    recalculateMeetings = true;
                }

                // Deleted occurrences are removed from the database whenever the master lists any.
                // A master with none while the stored deleted count is above zero triggers
                // recalculation, even when already handled.
                if (meetingMaster.RecurringInfo.DeletedOccurrences > 0)
                {
                    UpdateDeletedOccurences(db, syncGeneration, meetingMaster, endpoint, existingRecurringMeeting, updatedMeetings, cancelledMeetings, allExistingOccurrences, forceUpdateEndpoints);
                }
                else if (meetingMaster.RecurringInfo.DeletedOccurrences == 0 && existingRecurringMeeting.RecurringInfo.DeletedOccurrences > 0)
                {
                    recalculateMeetings = true;
                }

                //Only update if the found meeting URI has changed
                if (!alreadyHandled)
                {
                    // When matching found a URI different from the stored FoundURI and the master
                    // has a URI outside the VMR pool, each stored non-exception occurrence gets a
                    // new entry point from the primary match. Each such occurrence is listed as
                    // updated once, keyed by series key and instance index.
                    if (meetingMaster.Matchingresult?.MatchingResults_primary?.VideoconferenceUri != existingRecurringMeeting.FoundURI && meetingMaster.HasNonVmrPoolUri)
                    {
                        var scheduledMeetings = allExistingOccurrences.Where(x => x.meeting.cleanGlobalObjectId == existingRecurringMeeting.UniqueGlobalMeetingId.ToString() && !(x.meeting.MeetingVariant == Core.Library.Models.MeetingVariantType.Exception)).ToList();
                        var subjectToLog = meetingMaster.subject != null ? meetingMaster.subject : meetingMaster.organizer_firstname;
                        _logger.JalviviaInformation($"The found URI has changed from '{existingRecurringMeeting.FoundURI}' to '{meetingMaster.Matchingresult.MatchingResults_primary.VideoconferenceUri}' for meeting '{subjectToLog} {meetingMaster.organizer_lastname}'. Propagating the all meeting occurences that are not exceptions: ({scheduledMeetings.Count} instances)");
                        foreach (var meetingOccurence in scheduledMeetings)
                        {
                            if (meetingOccurence.CoreMeeting != null)
                            {
                                meetingOccurence.CoreMeeting.MeetingEntrypoint = new DorviLia.Appliance.Core.Library.Models.Core.MeetingEntrypoint(meetingMaster.Matchingresult.MatchingResults_primary);
                            }

                            if (updatedMeetings.Find(x => x.meeting.cleanGlobalObjectId == meetingOccurence.meeting.cleanGlobalObjectId && x.meeting.RecurringInstanceIndex == meetingOccurence.meeting.RecurringInstanceIndex) == null)
                            {
                                updatedMeetings.Add(meetingOccurence);
                            }
                        }

                        existingRecurringMeeting.FoundURI = meetingMaster.Matchingresult?.MatchingResults_primary?.VideoconferenceUri;
                    }
                }

                // Any stored occurrence without a NativeID forces a recalculation.
                if (existingMeetings.Any(x => x.meeting.NativeID == null))
                {
                    recalculateMeetings = true;
                }
            }

            else
            {
                //This is a new recurring meeting
                existingRecurringMeeting = new RecurringMeeting { UniqueGlobalMeetingId = meetingMaster.cleanGlobalObjectId, RecurringInfo = meetingMaster.RecurringInfo, FoundURI = meetingMaster.Matchingresult?.MatchingResults_primary?.VideoconferenceUri, GlobalVMRURI = "" };

                //Add a reference to the original recurring meeting ID in addition to the generated unique global meeting id wich is added for overcomming id changes for the recurring master.
                existingRecurringMeeting.RecurringMasterUniqueIds.Add(meetingMaster.NativeID);

                //An update without recurring information for a recurring meeting has already been handled by the repository so only if the information doesnt exist in any shape then none of the if-statements below should be triggered
                if (allExistingOccurrences.Count > 0)
                {
                    // Rows already stored under this key are deleted with their URI reservations,
                    // with unbook true for those that already started, and the endpoint is forced
                    // to update.
                    _logger.JalviviaInformation(string.Format("Found {0} existing single occurences for recurring meeting '{1}'. Deleting them and recalculating...", allExistingOccurrences.Count, meetingMaster.subject != null ? meetingMaster.subject : (meetingMaster.organizer_firstname + " " + meetingMaster.organizer_lastname)));
                    foreach (var existingMeeting in allExistingOccurrences)
                    {
                        UriReservationsRepository.RemoveReservation(db, existingMeeting.Id.ToString(), existingMeeting.VMRURI);
                        var unbook = existingMeeting.meeting.starttime < DateTime.UtcNow;
                        ScheduledMeetingRepository.Delete(db, existingMeeting.Id.ToString(), unbook);

                        forceUpdateEndpoints.Add(endpoint);
                    }
                }

                // A new series is marked as an addition and always expanded below. Its record
                // starts with an empty GlobalVMRURI, so a URI is assigned during recalculation
                // when the VMR rules apply.
                meetingMaster.RecurringInfo.ChangeType = MeetingChangeTypeEnum.Add;
                _logger.JalviviaInformation(string.Format("New recurring meeting added to cache '{0}')", meetingMaster.subject != null ? meetingMaster.subject : (meetingMaster.organizer_firstname + " " + meetingMaster.organizer_lastname)));
                recalculateMeetings = true;
            }

            // Recalculation binds every occurrence through EWS and keeps only those that end now
            // or later.
            if (recalculateMeetings)
            {
                //When updating the recurring meeting - we need to update all the modified occurences to not have to deal with the full buildout of the meetings.
                List<Meeting> allOccurences = GetMeetingInstancesForRecurringMeeting(meetingMaster, endpoint.Alias)
                                        .Where(instance => instance.endtime.ToUniversalTime() >= DateTime.UtcNow)
                                        .ToList();

                _logger.JalviviaInformation(string.Format("Found {0} occurences for recurring meeting '{1}'. Recalculating...", allOccurences.Count, meetingMaster.subject != null ? meetingMaster.subject : (meetingMaster.organizer_firstname + " " + meetingMaster.organizer_lastname)));

                // URI, pins and the two random lookup strings are created once here and passed to
                // HandleMeeting for every occurrence, so all occurrences of the series share them.
                string URI = "";
                int hostPin = 0;
                int guestPin = 0;
                string clientLookupPrefix = Utility.Get8CharacterRandomString();
                string clientLookupId = Utility.Get8CharacterRandomString();

                //Generate one URI for the whole meeting
                if (!meetingMaster.HasNonVmrPoolUri)
                {
                    // A series-wide VMR is arranged only when the master has no URI outside the
                    // pool and the conditional VMR rule accepts either the invitees or the room
                    // alias, together with the subject.
                    if (GetCurrentConfiguration().createVMRMeetingsConditional(meetingMaster.Invitees, meetingMaster.subject) ||
                        GetCurrentConfiguration().createVMRMeetingsConditional(new List<string>() { meetingMaster.CalendarOriginId }, meetingMaster.subject))
                    {
                        // Occurrences are first written with addOrUpdateMeeting, so that the pool
                        // lookup below sees the complete set, new rows included, in
                        // allExistingOccurrencesIncludingNew.
                        foreach (Meeting meeting in allOccurences)
                        {
                            bool newentrypointcreated = false;
                            bool entrypointmappingupdated = false;
                            bool changedmeeting = false;
                            bool deletedmeeting = false;
                            object returnvalue = addOrUpdateMeeting(db, syncGeneration, meeting, endpoint, out newentrypointcreated, out entrypointmappingupdated, out changedmeeting, out deletedmeeting);
                            if (changedmeeting && returnvalue is ScheduledMeeting scheduledMeeting)
                            {
                                updatedMeetings.AddOrReplace(scheduledMeeting, ScheduledMeeting.IdComparer);
                            }
                        }

                        List<ScheduledMeeting> allExistingOccurrencesIncludingNew = ScheduledMeetingRepository.FindByCleanGlobalObjectId(db, meetingMaster.cleanGlobalObjectId);

                        VMRInfo vmrInfo = null;
                        // Pool switching happens when the series has a pool, the best candidate
                        // pool differs and CanChangeVmrPool allows the change; a new suggestion is
                        // then taken. If the suggestion's pool also differs, the series either
                        // adopts it and keeps its URI, when
                        // RecurringMeetingHasInvalidVMRPoolButMatchesOtherPool agrees, or drops
                        // GlobalVMRURI so the suggestion is used below.
                        if (!string.IsNullOrEmpty(existingRecurringMeeting.VmrPoolId))
                        {
                            VMRPool availablePool = VmrPoolManager.GetVMRPoolCandidates(allExistingOccurrencesIncludingNew.ToArray()).FirstOrDefault();

                            if (availablePool != null && existingRecurringMeeting.VmrPoolId != null && availablePool.Id != existingRecurringMeeting.VmrPoolId)
                            {
                                if (CanChangeVmrPool(allExistingOccurrencesIncludingNew))
                                {
                                    vmrInfo = VmrPoolManager.GetUriSuggestion(db, allExistingOccurrencesIncludingNew.ToArray());
                                    if (vmrInfo.VMRPoolId != existingRecurringMeeting.VmrPoolId)
                                    {
                                        if (VmrPoolManager.RecurringMeetingHasInvalidVMRPoolButMatchesOtherPool(vmrInfo.VMRPoolId, existingRecurringMeeting))
                                        {
                                            existingRecurringMeeting.VmrPoolId = vmrInfo.VMRPoolId;
                                        }
                                        else
                                        {
                                            existingRecurringMeeting.GlobalVMRURI = null;
                                        }
                                    }
                                }
                            }
                        }

                        // An existing series URI is reused with its pins. Otherwise a suggestion,
                        // the one from above if already fetched, supplies URI, pins and pool.
                        // Suggestion errors are swallowed and leave URI empty, and then nothing is
                        // stored on the series.
                        if (!string.IsNullOrWhiteSpace(existingRecurringMeeting.GlobalVMRURI))
                        {
                            URI = existingRecurringMeeting.GlobalVMRURI;
                            hostPin = existingRecurringMeeting.HostPin;
                            guestPin = existingRecurringMeeting.GuestPin;
                        }
                        else
                        {
                            try
                            {
                                if (vmrInfo == null)
                                {
                                    vmrInfo = VmrPoolManager.GetUriSuggestion(db, allExistingOccurrencesIncludingNew.ToArray());
                                }

                                URI = vmrInfo.Uri;
                                hostPin = vmrInfo.HostPin;
                                guestPin = vmrInfo.GuestPin;
                                existingRecurringMeeting.VmrPoolId = vmrInfo.VMRPoolId;
                            }
                            catch (Exception) { }
                        }

                        if (!String.IsNullOrEmpty(URI))
                        {
                            existingRecurringMeeting.GlobalVMRURI = URI;
                            existingRecurringMeeting.HostPin = hostPin;
                            existingRecurringMeeting.GuestPin = guestPin;
                        }
                    }
                }

                // Stored rows that no longer match a fetched future occurrence by series key and
                // index are deleted. This includes rows of occurrences that already ended, because
                // past occurrences were filtered out above. A deletion is reported as cancelled
                // only if deleteMeeting says so and the row is not already in updatedMeetings.
                if (allExistingOccurrences.Count > 0)
                {
                    foreach (ScheduledMeeting delMeeting in allExistingOccurrences)
                    {
                        //Remove non-exsisting meetings
                        if (!allOccurences.Any(x => x.cleanGlobalObjectId == delMeeting.meeting.cleanGlobalObjectId && x.RecurringInstanceIndex == delMeeting.meeting.RecurringInstanceIndex))
                        {
                            bool updatedMeeting = false;
                            bool cancelledMeeting = false;
                            deleteMeeting(db, syncGeneration, delMeeting, endpoint.Alias, out updatedMeeting, out cancelledMeeting);
                            forceUpdateEndpoints.Add(endpoint);
                            if (updatedMeetings.Find(x => x.meeting.cleanGlobalObjectId == delMeeting.meeting.cleanGlobalObjectId && x.meeting.RecurringInstanceIndex == delMeeting.meeting.RecurringInstanceIndex) == null && cancelledMeeting == true)
                            {
                                cancelledMeetings.Add(delMeeting);
                            }

                            if (!forceUpdateEndpoints.Contains(endpoint))
                                forceUpdateEndpoints.Add(endpoint);
                        }
                    }
                }

                // Each future occurrence then goes through HandleMeeting with the series id,
                // shared URI, pool and pins; only its updated meetings are merged.
                foreach (Meeting meeting in allOccurences)
                {
                    List<ScheduledMeeting> singlemeetingresult = HandleMeeting(db, syncGeneration, meeting, endpoint, meetingMaster.RecurringInfo.Id, URI, existingRecurringMeeting.VmrPoolId, hostPin, guestPin, clientLookupPrefix, clientLookupId).updatedMeetings;
                    foreach (ScheduledMeeting scheduledmeeting in singlemeetingresult)
                    {
                        updatedMeetings.AddOrReplace(scheduledmeeting, ScheduledMeeting.IdComparer);
                    }
                }
            }

            // The series record is refreshed from the master on every path that reaches this
            // point, whether or not it was recalculated, and is then upserted. The comparisons
            // above therefore see the values stored by the previous sync.
            existingRecurringMeeting.RecurringInfo.NumberOfOccurrences = meetingMaster.RecurringInfo.NumberOfOccurrences;
            existingRecurringMeeting.RecurringInfo.RecurrenceEndDate = meetingMaster.RecurringInfo.RecurrenceEndDate;
            existingRecurringMeeting.RecurringInfo.RecurrenceStartDate = meetingMaster.RecurringInfo.RecurrenceStartDate;
            existingRecurringMeeting.RecurringInfo.Start = meetingMaster.starttime;
            existingRecurringMeeting.RecurringInfo.LastOccurrenceOriginalStart = meetingMaster.RecurringInfo.LastOccurrenceOriginalStart;
            existingRecurringMeeting.MeetingTitle = meetingMaster.subject != null ? meetingMaster.subject : (meetingMaster.organizer_firstname + " " + meetingMaster.organizer_lastname);
            existingRecurringMeeting.RecurringInfo.DurationMinutes = meetingMaster.RecurringInfo.DurationMinutes;
            existingRecurringMeeting.RecurringInfo.RecurrenceType = meetingMaster.RecurringInfo.RecurrenceType;
            existingRecurringMeeting.AppointmentSequenceNumber = meetingMaster.AppointmentSequenceNumber;
            existingRecurringMeeting.RecurringInfo.RecurrencePattern = meetingMaster.RecurringInfo.RecurrencePattern; //serialized RecurrencePattern

            RecurringMeetingRepository.Upsert(db, existingRecurringMeeting);
        }

        private void UpdateModifiedOccurences(IDbConnection db, int syncGeneration, Meeting meetingMaster, RecurringMeeting existingRecurringMeeting, Endpoint endpoint, List<ScheduledMeeting> updatedMeetings, List<ScheduledMeeting> allExistingOccurrences, ref bool recalculateMeetings)
        {
            // The stored modified count is updated first; HandleRecurringMeeting compares it with
            // the master's count on later syncs.
            existingRecurringMeeting.RecurringInfo.ModifiedOccurrences = meetingMaster.RecurringInfo.ModifiedOccurrences;
            _logger.JalviviaInformation($"{meetingMaster.RecurringInfo.ModifiedOccurrences} modified occurences received for recurring meeting '{(meetingMaster.subject != null ? meetingMaster.subject : meetingMaster.organizer_firstname + " " + meetingMaster.organizer_lastname)}'");
            foreach (var modifiedOccurence in meetingMaster.RecurringInfo.ModifiedOccurrencesList)
            {
                // Occurrences whose original and new start are both in the past are ignored; an
                // occurrence moved from the past into the future is still processed.
                if (modifiedOccurence.OriginalStart.ToUniversalTime() < DateTime.UtcNow && modifiedOccurence.Start < DateTime.UtcNow)
                {
                    _logger.JalviviaInformation(string.Format("Skipping historical occurence with OriginalStart {0} and Start {1}", modifiedOccurence.OriginalStart.ToUniversalTime().ToString(), modifiedOccurence.Start.ToString()));
                    continue;
                }

                _logger.JalviviaInformation(string.Format("Binding occurence with OriginalStart {0}", modifiedOccurence.OriginalStart.ToUniversalTime().ToString()));

                bool newentrypointcreated = false;
                bool entrypointmappingupdated = false;
                bool changedmeeting = false;
                bool deletedmeeting = false;

                //check if modified occurence exists in database
                ScheduledMeeting existingOccurence = allExistingOccurrences.Find(x => x.meeting.RecurringInfo != null && x.meeting.RecurringInfo.OriginalStart.ToUniversalTime() == modifiedOccurence.OriginalStart.ToUniversalTime() && x.meeting.cleanGlobalObjectId == meetingMaster.cleanGlobalObjectId);
                // The stored row is found by original start in UTC and series key; a modified
                // occurrence without a stored row is skipped here.
                if (existingOccurence == null)
                {
                    continue;
                }

                // Without a positive stored index, the occurrence cannot be bound by index, so the
                // series is recalculated instead.
                if (existingOccurence.meeting.RecurringInstanceIndex <= 0)
                {
                    recalculateMeetings = true;
                    continue;
                }

                Meeting occurence = null;
                try
                {
                    // The fresh occurrence is bound by its stored index. An index that EWS reports
                    // as deleted or out of range also triggers recalculation.
                    occurence = GetMeetingInstanceForRecurringMeetingByIndex(meetingMaster, endpoint.Alias, existingOccurence.meeting.RecurringInstanceIndex);
                }
                catch (ServiceResponseException ex) when (ex.ErrorCode == ServiceError.ErrorCalendarOccurrenceIndexIsOutOfRecurrenceRange || ex.ErrorCode == ServiceError.ErrorCalendarOccurrenceIsDeletedFromRecurrence)
                {
                    _logger.JalviviaError(ex, $"Invalid RecurringInstanceIndex {existingOccurence.meeting.RecurringInstanceIndex}, triggering recalculate");
                    recalculateMeetings = true;
                    continue;
                }

                bool hasNonVmrPoolUri = occurence.HasNonVmrPoolUri;
                // The upserted row replaces the old one in allExistingOccurrences, so the
                // deleted-occurrence and cleanup steps later in HandleRecurringMeeting work on the
                // updated data.
                object returnvalue = addOrUpdateMeeting(db, syncGeneration, occurence, endpoint, out newentrypointcreated, out entrypointmappingupdated, out changedmeeting, out deletedmeeting);
                ScheduledMeeting scheduledMeeting = returnvalue as ScheduledMeeting;
                allExistingOccurrences.Remove(existingOccurence);
                allExistingOccurrences.Add(scheduledMeeting);
                existingOccurence = scheduledMeeting;

                // For pool VMR meetings, the stored URI is checked against the occurrence's new
                // time slot. If it is taken, the reservation is released and a new URI is
                // allocated and set as a VMR or pre-provisioned VMR entry point. Pins are written
                // only when above zero, and the core meeting is saved keeping related data. If the
                // URI is free, the reservation just moves to the new times.
                if (!hasNonVmrPoolUri && GetCurrentConfiguration().createVMRMeetingsConditional(scheduledMeeting.GetMeetingRoomParticipantEmails(), scheduledMeeting.MeetingTitle))
                {
                    if (!VmrPoolManager.IsUriAvailable(db, existingOccurence.Id.ToString(), existingOccurence.VMRURI, occurence.starttime, occurence.endtime))
                    {
                        UriReservationsRepository.RemoveReservation(db, existingOccurence.Id.ToString(), existingOccurence.VMRURI);
                        VMRInfo vmrInfo = VmrPoolManager.GetAndAllocateUri(db, existingOccurence);
                        if (vmrInfo.IsPreProvisioned)
                        {
                            scheduledMeeting.CoreMeeting.AddOrUpdateSpecialJoinEntryPoint(DorviLia.Appliance.Core.Library.Models.Core.Basicmeetingtype.BasicmeetingtypeEnum.PREPROVISIONED_VMR, vmrInfo.Uri);
                        }
                        else
                        {
                            scheduledMeeting.CoreMeeting.AddOrUpdateSpecialJoinEntryPoint(DorviLia.Appliance.Core.Library.Models.Core.Basicmeetingtype.BasicmeetingtypeEnum.VMR, vmrInfo.Uri);
                        }

                        ScheduledMeetingRepository.MergeUpsert(existingOccurence,
                        (x) =>
                        {
                            x.LastSyncGen = syncGeneration;
                            x.VMRURI = vmrInfo.Uri;
                            x.NumericVMRURI = vmrInfo.NumericUri;
                            x.VMRPoolId = vmrInfo.VMRPoolId;
                            if (vmrInfo.GuestPin > 0)
                            {
                                x.GuestPin = vmrInfo.GuestPin.ToString();
                            }

                            if (vmrInfo.HostPin > 0)
                            {
                                x.HostPin = vmrInfo.HostPin.ToString();
                            }
                        }
                        );

                        Coremeetingrepository.SaveMeetingIgnoresMeetingentrpoints(scheduledMeeting.CoreMeeting, CoreMeetingRepositoryBase.RelateddeletelogicEnum.Keep);
                    }
                    else
                    {
                        UriReservationsRepository.UpdateReservation(db, existingOccurence.Id.ToString(), existingOccurence.URI, occurence.starttime, occurence.endtime);
                    }
                }

                // Changed occurrences are added to updatedMeetings once, marked as updates.
                if (updatedMeetings.Find(x => x.meeting.cleanGlobalObjectId == scheduledMeeting.meeting.cleanGlobalObjectId && x.meeting.RecurringInstanceIndex == scheduledMeeting.meeting.RecurringInstanceIndex) == null && changedmeeting)
                {
                    scheduledMeeting.meeting.RecurringInfo.ChangeType = MeetingChangeTypeEnum.Update;
                    updatedMeetings.Add(scheduledMeeting);
                }
            }
        }

        private void UpdateDeletedOccurences(IDbConnection db, int syncGeneration, Meeting meetingMaster, Endpoint endpoint, RecurringMeeting existingRecurringMeeting, List<ScheduledMeeting> updatedMeetings, List<ScheduledMeeting> cancelledMeetings, List<ScheduledMeeting> allExistingOccurrences, List<Endpoint> forceUpdateEndpoints)
        {
            _logger.JalviviaInformation($"{meetingMaster.RecurringInfo.DeletedOccurrences} deleted occurences received for recurring meeting '{(meetingMaster.subject != null ? meetingMaster.subject : meetingMaster.organizer_firstname + " " + meetingMaster.organizer_lastname)}'");
            // Each deleted occurrence is matched to a stored row by original start in UTC and
            // series key; a deletion with no matching row needs no work.
            foreach (var deletedOccurence in meetingMaster.RecurringInfo.DeletedOccurrencesList)
            {
                //check if deleted occurence exists in database
                ScheduledMeeting deletedMeeting = allExistingOccurrences.Find(x => x.meeting.RecurringInfo != null && x.meeting.RecurringInfo.OriginalStart.ToUniversalTime() == deletedOccurence.OriginalStart.ToUniversalTime() && x.meeting.cleanGlobalObjectId == meetingMaster.cleanGlobalObjectId);
                if (deletedMeeting != null)
                {
                    _logger.JalviviaInformation(string.Format("Deleting occurence with OriginalStart {0}", deletedMeeting.meeting.RecurringInfo.OriginalStart.ToString()));
                    bool updateMeeting = false;
                    bool cancelledMeeting = false;

                    // Deleting forces this endpoint to refresh. The stored deleted count grows
                    // only when the row was cancelled and is not already listed as updated;
                    // HandleRecurringMeeting compares that count on later syncs.
                    deleteMeeting(db, syncGeneration, deletedMeeting, endpoint.Alias, out updateMeeting, out cancelledMeeting);
                    forceUpdateEndpoints.Add(endpoint);

                    if (updatedMeetings.Find(x => x.meeting.cleanGlobalObjectId == deletedMeeting.meeting.cleanGlobalObjectId && x.meeting.RecurringInstanceIndex == deletedMeeting.meeting.RecurringInstanceIndex) == null && cancelledMeeting == true)
                    {
                        cancelledMeetings.Add(deletedMeeting);
                        existingRecurringMeeting.RecurringInfo.DeletedOccurrences++;
                    }
                }
            }
        }

        /// <summary>
        /// Always returns false for Exchange meetings.
        /// </summary>
        public override bool HandleNonUCMeeting(ScheduledMeeting scheduledMeeting)
        {
            return false;
        }

        #endregion
    }



}
