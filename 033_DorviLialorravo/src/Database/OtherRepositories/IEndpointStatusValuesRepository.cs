/*
 * Lists connected and disconnected endpoints as strings, and marks a video system online
 * asynchronously.
 */
using System.Threading.Tasks;

namespace DorviLia.lorravo.Database.OtherRepositories;

public interface IEndpointStatusValuesRepository
{
    List<string> GetConnectedEndpoints();
    List<string> GetDisconnectedEndpoints();
    Task SetEndpointOnline(string videoSystemid);
}
