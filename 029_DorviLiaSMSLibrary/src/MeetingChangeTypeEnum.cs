using System.ComponentModel;

namespace DorviLia.SMS.Library
{
	/// <summary>
	/// Fixed numbers 0 to 2, and each Description matches its name.
	/// </summary>
	public enum MeetingChangeTypeEnum
	{
		[Description("Add")]
		Add = 0,
		[Description("Update")]
		Update = 1,
		[Description("Delete")]
		Delete = 2,
		// A single instance that 018 does not send dial-in information for.
		[Description("NonRecurrentInstance")]
		MET_NonRecurrentInstance = 3
	}
}
