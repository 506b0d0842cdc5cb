/*
 * Purposes of a resource account; values start at 1, so zero is unnamed.
 */
namespace DorviLia.SMS.Library
{
	public enum ResourceAccountType
	{
		Recording = 1,
		OneTimeVMR = 2,
		IVR = 3
	}
}
