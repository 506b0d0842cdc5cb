/*
 * Wraps a URI in a token capsule and tests a body for a URI.
 */
namespace DorviLia.SMS.Library
{
	public interface IHybridCalendarIntegration
	{
		string AddTokenCapsule(string uri);
		bool DoesBodyContainUri(string body, string uri);
	}
}
