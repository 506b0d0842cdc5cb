using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;


namespace DorviLia.Appliance.Core.Library.Models.Core.Matching;

/// <summary>
/// Input for one matching run. Only DoNotAddDuplicateResults is fixed at construction; everything
/// else can be set afterwards.
/// </summary>
public class Matchinginput
{
	public Matchinginput(CalendarOriginEnum calendarorigin, bool doNotAddDuplicateResults = true)
	{
		Calendarorigin = calendarorigin;
		DoNotAddDuplicateResults = doNotAddDuplicateResults;
	}
	public bool PrioritizeCustomerRules { get; set; } = false;
	public bool DoNotAddDuplicateResults { get; }			// Defaults to true.
	public CalendarOriginEnum Calendarorigin { get; set; }
	public string? AppointmentId { get; set; }
	public string? AppointmentTitle { get; set; }
	public Basicmeetingtype.BasicmeetingtypePrematched? Prematched { get; set; }
	public Dictionary<string, string>? Headers { get; set; }				// Matching-context, values from Dorvilia context-header (from email, calendaritem or as POST to api). Or both...
	public string? AppointmentBody { get; set; }

	public List<IVmrPoolInterface>? OnetimeVmrPools { get; set; } = null;			    // don't check for this.
	public List<PreProvisionedVmrPool>? PreprovisionedVmrPools { get; set; } = null;	// aka the "fixed ranges"!

	public class PreProvisionedVmrPool
	{
		public List<IPreprovisionedvmrInfoInterface> VMRs { get; set; } = new List<IPreprovisionedvmrInfoInterface>();

		/// <summary>
		/// The given list is stored as it is, not copied, so later changes to it show in the pool.
		/// </summary>
		public PreProvisionedVmrPool(List<IPreprovisionedvmrInfoInterface> vmrs)
		{
			VMRs = vmrs;
		}
		/// <summary>
		/// Compares text, not numbers. The id is turned into plain decimal text, so a stored
		/// NumericUri with leading zeros or separators, such as "0042" for 42, never matches.
		/// </summary>
		public bool PoolContainsNumericId(long numericUri) => VMRs.Any(x => x.NumericUri == numericUri.ToString());
		/// <summary>
		/// Case-insensitive ordinal match on the whole URI, with no trimming or partial match.
		/// </summary>
		public bool PoolContainsUri(string uri) => VMRs.Any(x => x.Uri.Equals(uri, StringComparison.OrdinalIgnoreCase));
	}
	public class PreprovisionedvmrInfoClass : IPreprovisionedvmrInfoInterface
	{
		public PreprovisionedvmrInfoClass(string uri, string numericUri)
		{
			Uri = uri;
			NumericUri = numericUri;
		}
		public string Uri { get; set; }					// Possibility for string not numeric alone. We add either...
		public string NumericUri { get; set; }			// ...this (better comparable, to not have format1 and format2 issues here).
	}

	public interface IPreprovisionedvmrInfoInterface
	{
		public string Uri { get; set; }					// Possibility for string not numeric alone. We add either...
		public string NumericUri { get; set; }          // ...this (better comparable, to not have format1 and format2 issues here).
	}

	public interface IVmrPoolInterface
	{
		public string? Domain { get; set; }
		public string? Prefix { get; set; }
		public long RangeStart { get; set; }
		public long RangeEnd { get; set; }

		public bool PoolContainsNumericId(long numericUri);
		public bool PoolContainsUri(string uri);
	}
}
