using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.Database;
using DorviLia.Appliance.Core.Library.Models.Core;
using DorviLia.Appliance.Core.Library.Models.Core.Matching;
using DorviLia.Appliance.Core.Library.Models.Core.MeetingEntryPointMerging;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.SMS.Library.Models;
using System.Text.RegularExpressions;
using Rule = DorviLia.Appliance.Core.Library.Models.Core.Matching.Rule;

namespace DorviLia.SMS.Library;
/// <summary>
/// Configures the shared engine with customer rules at construction and starts its hang detection.
/// Dispose stops it again, so instances must be disposed.
/// </summary>
public class JoinMatchingHelper : IDisposable
{
    private readonly ILogger<JoinMatchingHelper> _logger;
    private readonly ILogger<SkypeUrlLookupComplexRule> _loggerSkypeUrlLookupComplexRule;
    private readonly ILoggerFactory _loggerFactory;
    private readonly Engine _engine;
    private readonly ApplicationSettings _appsettings;
    private readonly CoreMeetingRepository _coreRepository;
    private readonly MeetingParticipantEntrypointRepository _meetingParticipantEntrypointRepository;
    private readonly EntryPointMerge _entryPointMerge;

    public JoinMatchingHelper(ILogger<JoinMatchingHelper> logger, ILogger<SkypeUrlLookupComplexRule> loggerSkypeUrlLookupComplexRule, ILogger<MicrosoftTeamsHeaderComplexRule> loggerMicrosoftTeamsHeaderComplexRule, ILoggerFactory loggerFactory, Engine engine, ApplicationSettings appSettings, ApplicationProxySettings proxysettings, CoreMeetingRepository coreRepository, MeetingParticipantEntrypointRepository meetingParticipantEntrypointRepository, EntryPointMerge entryPointMerge)
    {
        _logger = logger;
        _loggerSkypeUrlLookupComplexRule = loggerSkypeUrlLookupComplexRule;
        _loggerFactory = loggerFactory;
        _appsettings = appSettings;
        _coreRepository = coreRepository;
        _meetingParticipantEntrypointRepository = meetingParticipantEntrypointRepository;

        _engine = engine;

        // The proxy settings are either copied from app settings or nulled field by field. This
        // keeps values already on the shared proxysettings instance from staying in use when
        // external Skype URL resolving is off.
        if (appSettings.ProxyServerConnectResolveExternalSkypeURL)
        {
            proxysettings.ServerAddress = appSettings.ProxyServerAddress;
            proxysettings.ServerPort = appSettings.ProxyServerPort;
            proxysettings.ServerUsername = appSettings.ProxyServerUsername;
            proxysettings.ServerPassword = appSettings.ProxyServerPassword;
        }
        else
        {
            proxysettings.ServerAddress = null;
            proxysettings.ServerPort = null;
            proxysettings.ServerUsername = null;
            proxysettings.ServerPassword = null;
        }


        // Customer rules become Platform_and_specialrequest rules with a case-insensitive regex.
        // Null rules, rules with a blank matching value and types rejected by
        // HasUniqueBasicmeetingtype are skipped. Priority is shifted by 100, so a rule with
        // priority 5 is added at 105.
        List<Rule> insertSpecialRequestRules = _appsettings.matchingRules
            .Where(r => r != null && //Only process Rules that is set!
                        !string.IsNullOrWhiteSpace(r.matchingValue) &&
                        // Ignore basic *join* rules
                        // NOTE: Never more than one rule per type (with support for default rule added by the matching engine's Helper)
                        _engine.HasUniqueBasicmeetingtype(r.matchingRuleType))
            .Select(r => new Rule(
                Guid.Empty,
                Appliance.Core.Library.Models.Core.Matching.MatchingrulecategoryEnum.Platform_and_specialrequest,
                (int)r.matchingRulePriority + 100, //Prioritize these matches before the already existing specialrequest matches. ;-)
                r.matchingRuleType,
                _engine.GetBasicmeetingtypeFromRule(r.matchingRuleType),
                null,
                new List<RuleRegexdata> { new RuleRegexdata { Expression = r.matchingValue, Options = RegexOptions.IgnoreCase } },
                Rule.DatatypeEnum.SpecialRequest,
                r.replaceValue,
                r.matchingRuleAppliesToEnum,
                false,
                Rule.ContentTypeEnum.CalendarMeeting,
                null,
                null,
                null))
            .ToList();

        _engine.Init_customerspecificrules(insertSpecialRequestRules);

        InsertCustomerSkypeRulesIntoInternalSkypeRules();
        InsertCustomerTeamsRulesIntoInternalTeamsRules(loggerMicrosoftTeamsHeaderComplexRule);

        _entryPointMerge = entryPointMerge;

        // Hang detection starts only after all rules and handlers are in place.
        _engine.StartHangDetection();
    }

    /// <summary>
    /// Stops only the hang detection started in the constructor. The engine itself is not disposed
    /// here.
    /// </summary>
    public void Dispose()
    {
        _engine.StopHangDetection();
    }

    /// <summary>
    /// Attaches customer-configured Skype URL lookup probes to the engine's built-in Platform
    /// rules. Local and remote rules get separate probes that differ only in isLocalURL.
    /// </summary>
    public void InsertCustomerSkypeRulesIntoInternalSkypeRules()
    {
        //Find Local Skype URL matching rule
        MatchingRule? skypeUrlLocalSRule = _appsettings.matchingRules
            .FirstOrDefault(x =>
                x.matchingRuleType == MatchingruleEnum.SkypeUrlLookup_Local);

        //Find Remote Skype URL matching rule
        MatchingRule? skypeUrlRemoteSRule = _appsettings.matchingRules
            .FirstOrDefault(x =>
                x.matchingRuleType == MatchingruleEnum.SkypeUrlLookup_Remote);

        // If no remote rule exists, use the global rule (SkypeUrlLookup) as a fallback
        if (skypeUrlRemoteSRule == null)
        {
            // The generic SkypeUrlLookup rule is a fallback for the remote lookup only, never for
            // the local one.
            skypeUrlRemoteSRule = _appsettings.matchingRules
                .FirstOrDefault(x =>
                    x.matchingRuleType == MatchingruleEnum.SkypeUrlLookup);
        }

        //Find Local Skype URL matching rule in internal rules
        Rule? internalSkypeUrlLocalSRule = _engine.MatchingRules
            .FirstOrDefault(x =>
                x.Matchingruletype == MatchingruleEnum.SkypeUrlLookup_Local &&
                x.Ruletypecategory == MatchingrulecategoryEnum.Platform
                );

        //Find Remote Skype URL matching rule in internal rules
        Rule? internalSkypeUrlRemoteSRule = _engine.MatchingRules
            .FirstOrDefault(x =>
                x.Matchingruletype == MatchingruleEnum.SkypeUrlLookup_Remote &&
                x.Ruletypecategory == MatchingrulecategoryEnum.Platform
                );


        // A handler is replaced only when both a customer rule and a matching internal Platform
        // rule exist. Otherwise the internal rule keeps its own handler. Only the first customer
        // rule of each type is used.
        if (skypeUrlLocalSRule != null && internalSkypeUrlLocalSRule != null)
        {
            // Overwrite logic - Create probe with isLocalURL TRUE and assign to the new Local internal rule
            internalSkypeUrlLocalSRule.ComplexrulesHandler = new SkypeUrlLookupComplexRule(_loggerSkypeUrlLookupComplexRule, _loggerFactory, _appsettings, skypeUrlLocalSRule, isLocalURL: true);
        }

        if (skypeUrlRemoteSRule != null && internalSkypeUrlRemoteSRule != null)
        {
            // Overwrite logic - Create probe with isLocalURL FALSE and assign to the new Remote internal rule
            internalSkypeUrlRemoteSRule.ComplexrulesHandler = new SkypeUrlLookupComplexRule(_loggerSkypeUrlLookupComplexRule, _loggerFactory, _appsettings, skypeUrlRemoteSRule, isLocalURL: false);
        }
    }

    /// <summary>
    /// Same pattern as the Skype rules: the first HeadderReader customer rule supplies the
    /// configuration for the built-in Platform header rule.
    /// </summary>
    private void InsertCustomerTeamsRulesIntoInternalTeamsRules(ILogger<MicrosoftTeamsHeaderComplexRule> loggerMicrosoftTeamsHeaderComplexRule)
    {
        //Find Teams header matching rule
        MatchingRule? teamsUrlRule = _appsettings.matchingRules
            .FirstOrDefault(x =>
                x.matchingRuleType == MatchingruleEnum.HeadderReader);

        //Find Teams header matching rule in internal rules
        Rule? internalTeamsUrlRule = _engine.MatchingRules
            .FirstOrDefault(x =>
                x.Matchingruletype == MatchingruleEnum.HeadderReader &&
                x.Ruletypecategory == MatchingrulecategoryEnum.Platform
                );


        if (teamsUrlRule != null && internalTeamsUrlRule != null)
        {
            // Overwrite logic - Create with preconfig for the new Teams internal rule
            internalTeamsUrlRule.ComplexrulesHandler = new MicrosoftTeamsHeaderComplexRule(loggerMicrosoftTeamsHeaderComplexRule, _loggerFactory, teamsUrlRule);
        }
    }

    public MatchingResult MatchCalendarmeeting(DorviLia.SMS.Library.CalendarIntegration.EventMetaData eventmetadata)
    {
        // define input
        Matchinginput inputdata = new(eventmetadata.Calendarorigin, true)
        {
            AppointmentId = eventmetadata?.AppointmentuniqueId,
            AppointmentTitle = eventmetadata?.AppointmentTitle,
            AppointmentBody = eventmetadata?.AppointmentBody,
            Headers = eventmetadata?.headers ?? new(),
            Prematched = eventmetadata?.Prematched,
            PrioritizeCustomerRules = IsPrioritizeCustomerrulesTurnedOn,
        };

        //Add support for VMR override! :-)
        if (_appsettings.CreateVMRmeetings)
        {
            // VMR pools are passed only when VMR meetings are enabled and at least one pool is
            // configured. The one-time pool list is set even if it ends up empty, but
            // preprovisioned pools are set only when at least one exists.
            if (_appsettings.VMRPools?.Count > 0)
            {
                //Add OneTimeRoomPools
                inputdata.OnetimeVmrPools = _appsettings.VMRPools
                    .Where(vmrPool => vmrPool is OneTimeVMRPool)
                    .Select(oneTimeVmrPool => oneTimeVmrPool)
                    .Cast<Matchinginput.IVmrPoolInterface>().ToList();

                //Add PreProvisionedVmrPools
                var preprovisionedVmrPools_Isnull = _appsettings.VMRPools
                    .Where(vmrPool => vmrPool != null && vmrPool is PreProvisionedVMRPool)
                    .Select(preprovisionedVmrPool => preprovisionedVmrPool)
                    .Cast<PreProvisionedVMRPool>();

                if (preprovisionedVmrPools_Isnull != null && preprovisionedVmrPools_Isnull.Count() > 0)
                {
                    // Each preprovisioned pool is rebuilt as a matching-input pool holding the
                    // same VMRs.
                    inputdata.PreprovisionedVmrPools = [.. preprovisionedVmrPools_Isnull.Where(p => p != null).Select(p => new Matchinginput.PreProvisionedVmrPool([.. p.VMRs.Cast<Matchinginput.IPreprovisionedvmrInfoInterface>()]))];
                }
            }

        }

        // Workaround for Teams. Workaround for Microsoft ThirdPartyServer returning false data when the user
        // didn't register their Teams ID on their Outlook identity.
        // Secondary: This will store the Teams Id on its Skype entrypoint if one exists (completed by MicrosoftTeamsHeaderComplexRule)
        if (!string.IsNullOrEmpty(eventmetadata?.Video_URL_header.Value))
        {
            inputdata.Headers.Add(eventmetadata.Video_URL_header.Key, eventmetadata.Video_URL_header.Value);
        }

        // Ran matching and return results
        MatchingResult matchingResult = _engine.Match_fromSinglecontent(inputdata);

        //Logging to validate matching engine results
        if (!_logger.IsEnabled(LogLevel.Debug))
        {
            _logger.JalviviaInformation($"Ran matching engine for the meeting titled '{eventmetadata?.AppointmentTitle ?? "[NULL]"}'. " +
                $"{matchingResult.MatchingResult_categorySummary()}." + Environment.NewLine +
                $"{(matchingResult.MatchingResults_primary != null ? matchingResult.MatchingResults_primary_debuginfo ?? "" : "")}");
        }


        return matchingResult;
    }

    public void MergeAndSave(ScheduledMeeting joinMeeting, Meeting calendarMeeting)
    {
        //Save the joinmeeting in the Core database - start
        SaveMatchedCoremeetingToCoredatabase(joinMeeting, calendarMeeting);

        //Prepare data for finding current truth and participator specific entrypoint
        string participantAlias = calendarMeeting.CalendarOriginId;
        // This relies on the save above having set joinMeeting.CoreMeeting and on the repository
        // having given it an AutoId.
        Guid coreMeetingId = joinMeeting.CoreMeeting.AutoId!.Value;
        MeetingEntrypoint participantMatches = joinMeeting.CoreMeeting.MeetingEntrypoint;

        MergeEntryPoints(coreMeetingId, participantAlias, participantMatches);
    }

    /// <summary>
    /// Loads every stored entry point for the core meeting (the shared truth and all participants),
    /// merges this participant's entry point into the truth, and saves both. The participant is
    /// keyed by its calendar origin id.
    /// </summary>
    public void MergeEntryPoints(Guid coreMeetingId, string participantAlias, MeetingEntrypoint participantMatches)
    {
        //Fectch current Truth and Particpators' entrypoints
        List<MeetingParticipantEntryPoint> finalEntryPoints = _meetingParticipantEntrypointRepository.GetMeetingEntryPoints(coreMeetingId);
        MeetingParticipantEntryPoint participatorEntryPoint = new(participantMatches, coreMeetingId, participantAlias);

        //Merge truth and participator entrypoint and override the truth with the new merged one
        MeetingParticipantEntryPoint? mergedTruthEntryPoint = _entryPointMerge.Merge(finalEntryPoints, participatorEntryPoint);
        _meetingParticipantEntrypointRepository.SaveTruthAndParticipant(mergedTruthEntryPoint, participatorEntryPoint);
    }

    /// <summary>
    /// Returns without saving when there is no join meeting or no matching result. In that case
    /// joinMeeting.CoreMeeting is left as it was.
    /// </summary>
    private void SaveMatchedCoremeetingToCoredatabase(ScheduledMeeting joinMeeting, DorviLia.SMS.Library.Models.Meeting calendarMeeting)
    {
        // Short circuit if the join meeting or the calendar meeting is null (or calendar meeting has no results)
        if (joinMeeting == null)
        {
            return;
        }

        // The matching result is cleared after a successful save, so a second call with the same
        // meeting stops here.
        if (calendarMeeting?.Matchingresult == null)
        {
            return;
        }

        // Fetch valid core meeting
        CoreMeeting? coreMeeting = joinMeeting.CoreMeeting;

        if (coreMeeting == null)
        {
            // This is looked up by the same JoinScheduledMeetingId key that the mapping writes, so
            // a meeting saved earlier is found and updated instead of created again.
            coreMeeting = _coreRepository.GetMeeting_byExternalIdentifier("JoinScheduledMeetingId", joinMeeting.Id.ToString());
        }

        // Map join meeting and calendar meeting to new or updated core meeting
        MapJoinmeetingToNewCoremeeting(ref coreMeeting, joinMeeting, calendarMeeting!);

        // Save Core meeting (the ignore all the entry points)
        _coreRepository.SaveMeetingIgnoresMeetingentrpoints(coreMeeting, CoreMeetingRepositoryBase.RelateddeletelogicEnum.Isupdatingentiremeeting);

        //Clear the matching results on the join meeting... if the same meeting is used for later matching, these results would otherwise linger
        joinMeeting.meeting.Matchingresult = null;
        // Save the (new or updated) core meeting to the Join meeting - to ensure that the CoreID is persisted
        joinMeeting.CoreMeeting = coreMeeting;

    }

    /// <summary>
    /// This function is used to try to force the Merge action for a Join Scheduled Meeting. This would often happen when a matching result changes from Skype to a VMR, and an old meeting has already been created, as is the case when waiting for Skype or Teams meetings to start.
    /// In this case we want a clean slate, and this function will attempt first attempt to manually remove the meeting, before continuing to the FullMerge!
    /// </summary>
    /// <param name="joinMeeting"></param>
    /// <param name="calendarMeeting"></param>
    /// <returns>Returns the CoreMeetingId of the merged meeting after overrides has been applied and core meeting repository saved it to the database</returns>
    public async Task<Guid?> FullMergeAndSaveThatHandlePotentialVmrOverrides(ScheduledMeeting joinMeeting, DorviLia.SMS.Library.Models.Meeting calendarMeeting)
    {
        //Load the newly saved core meeting
        joinMeeting.CoreMeeting ??= _coreRepository.GetMeeting_byExternalIdentifier("JoinScheduledMeetingId", joinMeeting.Id.ToString());

        // Null tells the caller that nothing was merged or saved.
        if (joinMeeting?.CoreMeeting == null)
        {
            //FATAL ERROR!
            return null;
        }

        //Prepare data for finding current truth and participator specific entrypoint
        Guid coreMeetingId = joinMeeting.CoreMeeting.AutoId!.Value;
        MeetingEntrypoint entrypointOnCoreMeeting = joinMeeting.CoreMeeting.MeetingEntrypoint;
        string participantAlias = calendarMeeting.CalendarOriginId;


        //Fectch current Truth and Particpators' entrypoints
        List<MeetingParticipantEntryPoint> truthAndParticpantEntryPoints = _meetingParticipantEntrypointRepository.GetMeetingEntryPoints(coreMeetingId);
        // This is null the first time this participant is saved for this meeting.
        MeetingParticipantEntryPoint? currentMeetingParticipantEntryPoint = truthAndParticpantEntryPoints.Where(ep => ep.participantalias == participantAlias).FirstOrDefault();
        MeetingParticipantEntryPoint participatorEntryPoint = new(entrypointOnCoreMeeting, coreMeetingId, participantAlias);

        // When the participant's stored entry point equals the new one, nothing is merged or saved
        // and the existing core meeting id is returned. A participant with no stored entry point
        // compares against null.
        if (!MeetingParticipantEntryPoint.HasChanges(currentMeetingParticipantEntryPoint, participatorEntryPoint)) return joinMeeting.CoreMeeting.AutoId; //Short circuit if no changes found in the Core Meeting :-)


        //Merge truth and participator entrypoint and override the truth with the new merged one
        MeetingParticipantEntryPoint? mergedTruthEntryPoint = _entryPointMerge.Merge(truthAndParticpantEntryPoints, participatorEntryPoint);
        // Entry points are written before the core meeting, because the core meeting save below
        // ignores them and never persists them.
        _meetingParticipantEntrypointRepository.SaveTruthAndParticipant(mergedTruthEntryPoint, participatorEntryPoint);

        // The returned id comes from this save, not from the meeting reloaded below.
        Guid id = await _coreRepository.SaveMeetingAsyncIgnoresMeetingentrypoints(joinMeeting.CoreMeeting, CoreMeetingRepositoryBase.RelateddeletelogicEnum.Isupdatingentiremeeting);

        //Fetch the newly saved meeting, and update the JoinMeeting with info :-D
        joinMeeting.CoreMeeting = _coreRepository.GetMeeting_bySynergykey(joinMeeting.CoreMeeting.AutoId.Value);

        //Clear the matching results on the join meeting... if the same meeting is used for later matching, these results would otherwise linger
        joinMeeting.meeting.Matchingresult = null;

        return id;
    }


    /// <summary>
    /// Creates a new core meeting or updates an existing one, with the values from the calendar- and join meeting
    /// </summary>
    /// <param name="coreMeeting"></param>
    /// <param name="joinMeeting"></param>
    /// <param name="calendarMeeting"></param>
    private void MapJoinmeetingToNewCoremeeting(ref CoreMeeting? coreMeeting, ScheduledMeeting joinMeeting, DorviLia.SMS.Library.Models.Meeting calendarMeeting)
    {
        // A new core meeting is created only when neither the join meeting nor the lookup supplied
        // one.
        coreMeeting ??= new CoreMeeting();

        // Set times
        coreMeeting.Starttime = joinMeeting.meeting.starttime.ToUniversalTime();
        coreMeeting.Endtime = joinMeeting.meeting.endtime.ToUniversalTime();

        // Set Recording- and Streaming path
        coreMeeting.RecordingPath = joinMeeting.RecordingPath;
        coreMeeting.RecordingId = joinMeeting.RecordingID.ToString();
        coreMeeting.StreamingPath = joinMeeting.StreamingPath;

        //Set title
        coreMeeting.MeetingTitle = joinMeeting.MeetingTitle;
        coreMeeting.AppointmentMarkedPrivate = joinMeeting.meeting.isPrivate;
        coreMeeting.IsOrganizerExternal = joinMeeting.meeting.IsOrganizerExternal;

        //set Entrypoint
        MeetingEntrypoint? entrypoint = CoreMeetingHelper.CreateEntrypointFromMatches(calendarMeeting.Matchingresult!);
        coreMeeting.MeetingEntrypoint = entrypoint;

        //Remove the Join Entrypoint if the new data is properly matched
        if (entrypoint != null && (int)entrypoint.Basicmeetingtype is not (>= -1 and <= 3))
        {
            coreMeeting.RemoveSpecialJoinEntryPoint();
        }

        // BasicMeetingType always follows the entry point and falls back to UNKNOWN when matching
        // produced no entry point.
        if (coreMeeting.MeetingEntrypoint != null)
        {
            coreMeeting.BasicMeetingType = coreMeeting.MeetingEntrypoint.Basicmeetingtype;
        }
        else
        {
            coreMeeting.BasicMeetingType = Basicmeetingtype.BasicmeetingtypeEnum.UNKNOWN;
        }

        // Add/overwrite external IDs if they have values

        // Join meeting id
        coreMeeting.ExternalMeetingidentifiers_addorupdateIfHasValue("JoinScheduledMeetingId", joinMeeting.Id.ToString());

        // Global object id
        coreMeeting.ExternalMeetingidentifiers_addorupdateIfHasValue("ExchangeGlobalObjectId", joinMeeting.meeting.cleanGlobalObjectId);

        // Calendar UID
        coreMeeting.ExternalMeetingidentifiers_addorupdateIfHasValue("ICalUid", calendarMeeting.iCalUid);

    }

    /// <summary>
    /// An empty id is ignored. Nothing happens when no core meeting is found or it has no AutoId.
    /// </summary>
    public void DeletemetingFromCoredatabase(Guid joinmeetingId)
    {
        if (joinmeetingId != Guid.Empty)
        {
            // Fetch valid core meeting
            CoreMeeting? coreMeeting = _coreRepository.GetMeeting_byExternalIdentifier("JoinScheduledMeetingId", joinmeetingId.ToString());

            if (coreMeeting != null)
            {
                //Delete Core meeting
                if (coreMeeting.AutoId.HasValue)
                    _coreRepository.TryDeleteMeeting_bySynergykey(coreMeeting.AutoId.Value, CoreMeetingRepository.DeletereasonEnum.Moderator);
            }
        }
    }

    /// <summary>
    /// Read from settings on every match rather than cached at construction.
    /// </summary>
    private bool IsPrioritizeCustomerrulesTurnedOn => _appsettings.AdvancedSettings.PrioritizeCustomerRules;
}
