namespace DorviLia.SMS.Library
{
	/// <summary>
	/// There is no zero member, so default(MCUType) names neither system.
	/// </summary>
	public enum MCUType
	{
		Pexip = 1,
		CMS = 2,

		// Other names 018 uses. Acano and CiscoCMS are the Cisco Meeting Server; CMB and
		// MaestroVirtualCMA are MCU kinds that no connection type in the configuration produces.
		Acano = CMS,
		CiscoCMS = CMS,
		CMB = 3,
		MaestroVirtualCMA = 4
	}
}
