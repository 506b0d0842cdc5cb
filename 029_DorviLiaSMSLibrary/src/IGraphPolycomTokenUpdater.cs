/*
 * Asynchronous counterpart of the calendar API's Polycom token body update.
 */
using System.Threading.Tasks;

namespace DorviLia.SMS.Library
{
	public interface IGraphPolycomTokenUpdater
	{
		Task CheckAndUpdateBodyWithPolycomToken(string alias, string uniqueId, string uri);
	}
}
