/*
 * Hands out an IWebexIntegrationManager through a Create call that takes no arguments.
 */
using DorviLia.Config.Library.Utils;

namespace DorviLia.ConfigV2.Helpers.WebexConnectionProvider;

public interface IWebexConnectionFactory
{
    IWebexIntegrationManager Create();
}
