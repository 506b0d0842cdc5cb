/*
 * Release stage of a version; Description supplies display text such as Release Candidate.
 */
using System.ComponentModel;

namespace DorviLia.SMS.Library
{
	public enum VersionStageEnum
	{
		[Description("Alpha")]
		Alpha = 0,
		[Description("Beta")]
		Beta = 1,
		[Description("Release Candidate")]
		ReleaseCandidate = 2,
		[Description("Release")]
		Release = 3
	}
}
