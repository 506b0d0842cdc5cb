/*
 * String tags telling whether a sensor value was received or polled.
 */
namespace DorviLia.SMS.Library.Database.Repositories
{
	public static class SensorDataValueKind
	{
		public const string Received = "received";
		public const string Polled = "polled";
	}
}
