namespace DorviLia.SMS.Library
{
	/// <summary>
	/// There is no zero member, so default(CalendarAPIType) names none. The numbers jump from 3 to
	/// 20.
	/// </summary>
	public enum CalendarAPIType
	{
		EXCHANGE_EWS = 1,
		GOOGLE_SERVICE_ACCOUNT = 2,
		MICROSOFT_GRAPH = 3,
		US_GOV_L4_GRAPH = 20,
		US_GOV_L5_DOD_GRAPH = 21,
		GOOGLE_USER_ACCOUNT = 22,

		// The names 018 selects the calendar back end by.
		EWS = EXCHANGE_EWS,
		Exchange = EXCHANGE_EWS,
		Google = GOOGLE_SERVICE_ACCOUNT,
		Graph = MICROSOFT_GRAPH,
		MicrosoftGraph = MICROSOFT_GRAPH,

		// Other names 018 uses, for calendar back ends that no connection type in the
		// configuration produces: mock and stress back ends, Office 365 Graph variants and LDAP.
		GraphMock = 101,
		GraphStress = 102,
		GoogleMock = 103,
		O365GraphPerUserApi = 104,
		O365GraphAppOnlyApi = 105,
		LDAP = 106,
		LDAPEntryUUID = 107
	}
}
