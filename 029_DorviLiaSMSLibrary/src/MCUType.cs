namespace DorviLia.SMS.Library
{
	/// <summary>
	/// There is no zero member, so default(MCUType) names neither system.
	/// </summary>
	public enum MCUType
	{
		Pexip = 1,
		CMS = 2
	}
}
