/*
 * Collects the candidate results of one matching run for a given Matchinginput and picks the
 * winner. Items are sorted by ascending Priority, and the first item becomes the primary result;
 * SelectedBasicMeetingType reads and writes that item's meeting type. Duplicates can be removed by
 * comparing the endpoint fields of each item. A multi-line debug report of the input and every
 * item is built on first read and cached. Each MatchingresultItem copies a Rule, shifts
 * customer-rule priority by 1000 and cuts over-long meeting URLs or URIs to 1000 characters,
 * logging a warning when it does.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;

using Microsoft.Extensions.Logging;


using DorviLia.Core.Library.Log.ModernLog;

using static DorviLia.Appliance.Core.Library.Models.Core.Matching.MatchingresultItem;

namespace DorviLia.Appliance.Core.Library.Models.Core.Matching;

public class MatchingResult
{
	/// <summary>
	/// The list starts empty, so MatchingResults_primary is null and SelectedBasicMeetingType reads
	/// NOT_SET until items are added.
	/// </summary>
	public MatchingResult(Matchinginput input)
	{
		Input = input;
		Matchingresults = [];
	}

	public Matchinginput Input { get; set; }
	/// <summary>
	///		The list of matching-results with ALL eligeable ones.
	///		*** Use `SortMatchingresults()` to sort this list, it is critical for further execution to SELECT THE RIGHT PRIMARY RULE..! ***
	/// </summary>
	public List<MatchingresultItem> Matchingresults { get; private set; }
	/// <summary>
	/// Groups items whose seven endpoint fields are all equal (null equals null in the anonymous
	/// key) and keeps the item with the lowest Priority from each group. Ties keep the earliest
	/// item, because OrderBy is stable. Groups come out in order of their first appearance, so a
	/// list sorted beforehand stays sorted. Example: [5:A, 10:B, 20:A] becomes [5:A, 10:B].
	/// </summary>
	public void Matchingresults_removeDuplicatesBy_urlUriVideoconferenceid()
	{
		// A null or empty list is left as it is.
		if (Matchingresults?.Count > 0)
		{
			// We now have Sort-results...., so this is o.k. :-)
			this.Matchingresults = Matchingresults.GroupBy(m => new {
				m.MeetingUrl, 
				m.MeetingId, 
				m.MeetingPassword, 
				m.VideoconferenceUri, 
				m.VideoConferenceId, 
				m.VideoConferencePassword, 
				m.DorviliatokenUri
			}).Select(g => g.OrderBy(o => o.Priority).First()).ToList();
		}
	}

	/// <summary>
	/// Writes go straight into the primary item in the list; with no items the setter does nothing
	/// and the getter returns NOT_SET.
	/// </summary>
	public Basicmeetingtype.BasicmeetingtypeEnum SelectedBasicMeetingType
	{
		set
		{
			if (MatchingResults_primary != null)
				MatchingResults_primary.Basicmeetingtype = value;
		}
		get
		{
			return MatchingResults_primary?.Basicmeetingtype ?? Basicmeetingtype.BasicmeetingtypeEnum.NOT_SET;
		}
	}
	/// <summary>
	///		Returns the primary rule when viewing the MatchingResult (i.e. the rule deemed to be the matching one that we base our decision on).
	///		This is the first item of the list, so the list should be sorted with `SortMatchingresults()` beforehand.
	/// </summary>
	public MatchingresultItem? MatchingResults_primary
	{
		get
		{
			// Null when the list is empty; picks the first item whatever order the list is in.
			return Matchingresults?.FirstOrDefault();
		}
	}
	/// <summary>
	/// Produces text such as "Meetingtype:X (id:'…', name:'…', pri:5).", using the rule type
	/// instead of the name when the name is blank; null when there is no primary item.
	/// </summary>
	public string? MatchingResults_primary_debuginfo
	{
		get
		{
			var primary = MatchingResults_primary;
			if (primary != null)
			{
				var meettingtype = $"Meetingtype:{primary.Basicmeetingtype.ToString().ToUpper()} (id:'{primary.UniqueId}'";
				if (!string.IsNullOrWhiteSpace(primary.Name))
					return $"{meettingtype}, name:'{primary.Name}', pri:{primary.Priority}).";
				else
					return $"{meettingtype}, type:'{primary.Matchingruletype.ToString()}', pri:{primary.Priority}).";
			}
			return null;
		}
	}
	/// <summary>
	/// Lower Priority values come first and so win the primary slot; equal priorities keep their
	/// insertion order because OrderBy is stable.
	/// </summary>
	public void SortMatchingresults()
	{
		if (this.Matchingresults == null)
			this.Matchingresults = [];
		else
		{ 
			this.Matchingresults = this.Matchingresults.OrderBy(r => r.Priority).ToList(); 
		}
	}
	/// <summary>
	/// Cache for the report; once set, later changes to Input or Matchingresults are not reflected
	/// in it.
	/// </summary>
	private string? _MatchingResultsAsDebugtest = null;
	public string MatchingResultsAsDebugtest
	{
		get
		{
			// The two early messages are returned without caching, so the report is still built on
			// a later read once both are present.
			if (_MatchingResultsAsDebugtest == null)
			{
				if (Input == null)
					return "Input was NULL";
				else if (Matchingresults == null)
					return "Matchingresults was null, has matching not been run?";
				else
				{
					string res = "RESULTS FROM MATCHING ENGINE" + Environment.NewLine;
					res += "----------------------------------------" + Environment.NewLine;
					res += "   INPUT:" + Environment.NewLine;
					res += "      Calendarorigin:  " + this.Input.Calendarorigin.ToString() + Environment.NewLine;
					res += "      Meetingid:       " + (this.Input.AppointmentId ?? "null") + Environment.NewLine;
					res += "      Title:           " + (this.Input.AppointmentTitle ?? "null") + Environment.NewLine;
					res += "      Body-length:     " + (this.Input.AppointmentBody ?? "").Length.ToString() + Environment.NewLine;
					res += "      PriCustRules:    " + this.Input.PrioritizeCustomerRules.ToString() + "" + Environment.NewLine;
					// Header and pool counts are printed only when the collections are non-empty.
					if (Input.Headers?.Count() > 0)
					{
						res += "      Headers:         " + (Input.Headers?.Count().ToString() ?? "none") + Environment.NewLine;
					}
					if (Input.OnetimeVmrPools?.Count() > 0)
					{
						res += "      OnetimeVmrPools: " + (Input.OnetimeVmrPools?.Count().ToString() ?? "none") + Environment.NewLine;
					}
					if (Input.PreprovisionedVmrPools?.Count() > 0)
					{ 
						res += "      PreprovVmrPools: " + (Input.PreprovisionedVmrPools?.Count().ToString() ?? "none") + Environment.NewLine;
					}
					if (this.Input.Prematched != null)
					{
						var pr = this.Input.Prematched;
						string v1 = (!string.IsNullOrWhiteSpace(pr.Video_URL_finished)) ? "yes" : "no";
						string v2 = (!string.IsNullOrWhiteSpace(pr.Video_URI_finished)) ? "yes" : "no";
						string v3 = (!string.IsNullOrWhiteSpace(pr.Video_Id_finished)) ? "yes" : "no";
						string v4 = (!string.IsNullOrWhiteSpace(pr.Video_Password_finished)) ? "yes" : "no";
						res += $"      Pre-match:       VideoURL:{v1}, VideoURI:{v2}, VideoId:{v3}, VideoPassword:{v4}" + Environment.NewLine;
					}

					res += "   ----------------------------------------" + Environment.NewLine;
					res += "   RESULTS: " + MatchingResult_categorySummary() + Environment.NewLine;
					if (MatchingResults_primary != null)
						res += "            " + MatchingResults_primary_debuginfo + Environment.NewLine;

					// The -1 fallback cannot occur here because this branch already knows the list
					// is non-null.
					int usedIntenret = Matchingresults?.Count(m => m.UsageOfInternetInMatching?.UsedIt == true) ?? -1;
					int foundIntenret = Matchingresults?.Count(m => m.UsageOfInternetInMatching?.FoundDataWithIt == true) ?? -1;
					if (usedIntenret > 0)
					{
						if (foundIntenret > 0)
							res += "            Used lookup/internet and FOUND more data." + Environment.NewLine;
						else
							res += "            Used lookup/internet, but did NOT find more data." + Environment.NewLine;
					}

					// Non-null is guaranteed by the earlier branch, hence the null-forgiving
					// operator.
					foreach (var r in Matchingresults!)
					{
						// Internal rules are listed with id, name and description; other rules are
						// listed by their rule type only.
						if (r.isInternalMatchingRule)
						{
							res += "   ----------------------------------------" + Environment.NewLine;
							res += "       Id                        " + r.UniqueId.ToString() + Environment.NewLine;
							res += "       Name                      " + (r.Name ?? "[name-is-missing]") + ((r.WasPrematched) ? " (was PREMATCHED)" : "") + Environment.NewLine;
							res += "       Description               " + r.Description + Environment.NewLine;
							res += "       Category:                 " + r.Ruletypecategory.ToString() + Environment.NewLine;
							res += "       Priority:                 " + r.Priority.ToString() + Environment.NewLine;
							res += "       Meetingtype:              " + r.Basicmeetingtype.ToString() + Environment.NewLine;
							res += "       Matchingcontext:          " + r.MatchingContext + Environment.NewLine;
						}
						else
						{
							res += "   ----------------------------------------" + Environment.NewLine;
							res += "       Rule:                     " + r.Matchingruletype.ToString() + ((r.WasPrematched) ? " (was PREMATCHED)" : "" ) + Environment.NewLine;
							res += "       Category:                 " + r.Ruletypecategory.ToString() + Environment.NewLine;
							res += "       Priority:                 " + r.Priority.ToString() + Environment.NewLine;
							res += "       Meetingtype:              " + r.Basicmeetingtype.ToString() + Environment.NewLine;
							res += "       Matchingcontext:          " + r.MatchingContext + Environment.NewLine;
						}
						// Only endpoint fields that are non-null get a line.
						if (r.MeetingUrl != null)
							res += "       MeetingUrl:               " + r.MeetingUrl + Environment.NewLine;
						if (r.OrginalOveriddenMeetingUrlFromHeader != null)
							res += "       (meeting-url-pre-matched) " + r.OrginalOveriddenMeetingUrlFromHeader + Environment.NewLine;
						if (r.MeetingId != null)
							res += "       MeetingId:                " + r.MeetingId + Environment.NewLine;
						if (r.OrginalOveriddenMeetingIdFromHeader != null)
							res += "       (meeting-id-pre-matched)  " + r.OrginalOveriddenMeetingIdFromHeader + Environment.NewLine;
						if (r.MeetingPassword != null)
							res += "       MeetingPassword:          " + r.MeetingPassword + Environment.NewLine;
						if (r.OrginalOveriddenMeetingPasswordFromHeader != null)
							res += "       (meeting-pw-pre-matched)  " + r.OrginalOveriddenMeetingPasswordFromHeader + Environment.NewLine;
						if (r.VideoconferenceUri != null)
							res += "       VideoConferenceUri:       " + r.VideoconferenceUri + Environment.NewLine;
						if (r.VideoConferenceId != null)
							res += "       VideoConferenceId:        " + r.VideoConferenceId + Environment.NewLine;
						if (r.VideoConferencePassword != null)
							res += "       VideoConferencePassword:  " + r.VideoConferencePassword + Environment.NewLine;
						if (r.DorviliatokenUri != null)
							res += "       DorviliaHybridUri:      " + r.DorviliatokenUri + Environment.NewLine;
					}

					// Caching here means a report built with zero items stays empty of items even
					// if items are added later.
					_MatchingResultsAsDebugtest = res;
				}
			}
			return _MatchingResultsAsDebugtest ?? "";
		}
	}

	/// <summary>
	/// Counts items per rule category for the report header; example output: "Match categories;
	/// VmrRules:2, InternalSynergyRules:0, CustomerRules:1".
	/// </summary>
	public string MatchingResult_categorySummary()
	{
		// With a null list the comparison is false, so the method falls through and reports every
		// count as 0 rather than "Zero matches".
		if (Matchingresults?.Count < 1)
			return "Zero matches was found.";

		int vmr_c = Matchingresults?.Count(m => m.Ruletypecategory == MatchingrulecategoryEnum.VmrRules) ?? 0;
		int related_c = Matchingresults?.Count(m => m.Ruletypecategory == MatchingrulecategoryEnum.InternalSynergyRules) ?? 0;
		int customer_c = Matchingresults?.Count(m => m.Ruletypecategory == MatchingrulecategoryEnum.CustomerRules) ?? 0;

		string s = $"Match categories; {MatchingrulecategoryEnum.VmrRules}:{vmr_c}, {MatchingrulecategoryEnum.InternalSynergyRules}:{related_c}, {MatchingrulecategoryEnum.CustomerRules}:{customer_c}";
		return s;
	}

	public string Matchinginput_debuginfoUrlsAndUris()
	{
		// Extracts URLs and URIs from the appointment body; a null Input passes a null body
		// through.
		string urlsanduris = Complexrules.RuledevelopmentHelper.Rulecreationhelpers_getUrlsAndUrisFromString(this.Input?.AppointmentBody);
		if (!string.IsNullOrWhiteSpace(urlsanduris))
			return "-----------------------" + Environment.NewLine + "ALL URLS & URIS FOUND IN THE BODY" + Environment.NewLine + "--------------------" + Environment.NewLine + urlsanduris;
		else
			return "";
	}

	/// <summary>
	/// The URL section (empty when nothing was found) comes first, then a separator and the cached
	/// report.
	/// </summary>
	public string Matching_completedebugginginfo()
	{

		string res;
		res = Matchinginput_debuginfoUrlsAndUris();
		res += "----------------------------------------" + Environment.NewLine + 
			MatchingResultsAsDebugtest;

		return res;
	}

}

[System.Diagnostics.DebuggerDisplay("{Priority} - {Matchingruletype} - {Basicmeetingtype} - {MeetingUrl} - {VideoconferenceUri}")]
public class MatchingresultItem : Rule
{
	private readonly ILogger<MatchingresultItem> _logger;
	/// <summary>
	/// base(rule) copies the rule, so Priority and Ruletypecategory are already set here.
	/// MeetingUrl and VideoconferenceUri are assigned through their truncating setters, which need
	/// _logger. Those setters run before the customer offset below, so any truncation marker shows
	/// the unadjusted priority.
	/// </summary>
	public MatchingresultItem(bool customerrulesArePrioritized, Rule rule, ILogger<MatchingresultItem> logger, string content, string? videoconferenceUri, string? videoConferenceId, string? videoConferencePassword, string? meetingUrl, string? meetingId, string? meetingPassword, string matchingContext = "", bool wasPrematched = false, string? innercontent = null) :
		base(rule)
	{
		_logger = logger;
		ContentUsedWhenMatching = content;
		UsageOfInternetInMatching = new ResourceUseClass();
		VideoconferenceUri = videoconferenceUri;
		VideoConferenceId = videoConferenceId;
		VideoConferencePassword = videoConferencePassword;
		MeetingUrl = meetingUrl;
		MeetingId = meetingId;
		MeetingPassword = meetingPassword;
		MatchingContext = matchingContext;
		WasPrematched = wasPrematched;
		InnercontentUsedWhenMatching = innercontent;

		// Overridde priority if we should prio customer rules...
		if (Ruletypecategory == MatchingrulecategoryEnum.CustomerRules)
		{
			if (customerrulesArePrioritized)
			{
				if (this.Priority < 1000)
					this.Priority += 1000;
			}
			else
			{
				if (this.Priority >= 1000)
					this.Priority -= 1000;
			}
		}
	}

	/// <summary>
	/// Upper bound, in characters, on a stored meeting URL or video conference URI, including the
	/// marker.
	/// </summary>
	private const int _maxUrlUriLength = 1000;

	private string? _meetingUrl { get; set; }
	public string? MeetingUrl
	{
		get
		{
			return _meetingUrl;
		}
		set
		{
			// A null value skips this branch because the comparison with null is false. Example: a
			// 1500-character URL with priority 5 gets the 28-character marker
			// "[RuleTooLongMatch_rulepri_5]", so its first 972 characters are kept, totalling
			// 1000. The full original value is written to the warning log.
			if (value?.Length > _maxUrlUriLength)
			{
				var cuckoo = $"Entrypoint had too long URL with length {value.Length}.{Environment.NewLine}Will cut it to {_maxUrlUriLength}.{Environment.NewLine}The rule that had this issue: {this.Logdetails}{Environment.NewLine}The actual URL before cutting it:{Environment.NewLine}{value}";
				_logger.JalviviaWarning(cuckoo, null, "MeetingUrl");
				string customcutinfo = $"[RuleTooLongMatch_rulepri_{this.Priority}]";
				_meetingUrl = value.Substring(0, (_maxUrlUriLength - customcutinfo.Length)) + customcutinfo;
			}
			else
				_meetingUrl = value;
		}
	}
	/// <summary>
	/// These three pre-match originals are only shown in the debug report; they are not part of the
	/// duplicate key.
	/// </summary>
	public string? OrginalOveriddenMeetingUrlFromHeader = null;			// Only set for informational things. If set, we know it here!
	public string? MeetingId { get; set; }
	public string? OrginalOveriddenMeetingIdFromHeader = null;          // Only set for informational things. If set, we know it here!
	public string? MeetingPassword { get; set; }
	public string? OrginalOveriddenMeetingPasswordFromHeader = null;         // Only set for informational things. If set, we know it here!


	/// <summary>
	/// Same truncation as MeetingUrl, with the same 1000-character limit and priority marker.
	/// </summary>
	private string? _videoconferenceUri { get; set; }
	public string? VideoconferenceUri
	{
		get
		{ 
			return _videoconferenceUri;
		}
		set
		{
			if (value?.Length > _maxUrlUriLength)
			{
				var cuckoo = $"Entrypoint had too long URI with length {value.Length}.{Environment.NewLine}Will cut to {_maxUrlUriLength}.{Environment.NewLine}The rule that had this issue: {this.Logdetails}{Environment.NewLine}The actual URI before cutting it:{Environment.NewLine}{value}";
				_logger.JalviviaWarning(cuckoo, null, "VideoconferenceUri");
				string customcutinfo = $"[RuleTooLongMatch_rulepri_{this.Priority}]";
				_videoconferenceUri = value.Substring(0, (_maxUrlUriLength - customcutinfo.Length)) + customcutinfo;
			}
			else
				_videoconferenceUri = value;
		}
	}

	public string? VideoConferenceId { get; set; }
	public string? VideoConferencePassword { get; set; }
	/// <summary>
	/// One of the seven fields in the duplicate-removal key.
	/// </summary>
	public string? DorviliatokenUri { get; set; }						// Internal route - MUST have priority to this over any other.
	public string? ContentUsedWhenMatching { get; private set; }		// For debug-info if input is huge...
	public string? InnercontentUsedWhenMatching { get; private set; }   // For debug-info from where it came from...
	public string MatchingContext { get; set; }



	public bool WasPrematched { get; private set; } = false;			// Set if this was prematched with the value given back as argument in from the api-call.
	
	/// <summary>
	/// Starts as a new instance with both flags false; the report counts items where each flag is
	/// true.
	/// </summary>
	public ResourceUseClass UsageOfInternetInMatching { get; set; }
	/// <summary>
	/// Starts as an empty dictionary, but the setter accepts null.
	/// </summary>
	public Dictionary<string, string>? AdditionalData { get; set; } = new Dictionary<string, string>();

	public class ResourceUseClass
	{
		public bool UsedIt { get; set; }
		public bool FoundDataWithIt { get; set; }
	}

	public string? ContentSub { get; set; } = null;
	/// <summary>
	/// Used only in the truncation warnings. It lists the non-null regular expressions joined by "
	/// || ", showing "[NULL]" for an expression whose text is null, or "NONE" when there are none.
	/// </summary>
	private string Logdetails
	{
		get
		{
			if (this.Regularexpressions?.Count > 0)
			{ 
				var exp = this.Regularexpressions.Where(e => e != null).Select(e => e.Expression ?? "[NULL]").ToList();
				return $"Pri:{this.Priority}, Type:{this.Matchingruletype}, MatchRegExps: \"{string.Join(" || ", exp)}\", RegexReplace: \"{this.RegexReplacevalue}\"";
			}
			else
				return $"Pri:{this.Priority}, Type:{this.Matchingruletype}, RegexMatch: NONE, RegexReplace: {this.RegexReplacevalue}";
		}
	}
}
