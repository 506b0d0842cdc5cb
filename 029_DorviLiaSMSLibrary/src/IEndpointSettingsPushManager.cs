/*
 * Pushes settings to an endpoint: TLS verification, phonebook URL and macros, each returning a
 * success flag and taking an optional cancellation token. GetSupportedEndpointTypes lists the
 * endpoint kinds it handles, and MacroChanged takes the macro text currently on the endpoint.
 */
using System.Collections.Generic;
using System.Threading;
using DorviLia.SMS.Library.EndpointMacros;
using DorviLia.SMS.Library.Models;

namespace DorviLia.SMS.Library
{
	public interface IEndpointSettingsPushManager
	{
		List<EndpointType> GetSupportedEndpointTypes();
		bool PushTlsVerify(EndpointHardware endpoint, bool on, CancellationToken cancellationToken = default);
		bool PushPhonebook(EndpointHardware endpoint, string phonebookUrl, CancellationToken cancellationToken = default);
		bool PushMacro(IEndpointMacro endpointMacro, EndpointHardware endpoint, CancellationToken cancellationToken = default);
		bool RemoveMacro(IEndpointMacro endpointMacro, EndpointHardware endpoint, CancellationToken cancellationToken = default);
		bool MacroChanged(IEndpointMacro endpointMacro, string currentMacro, EndpointHardware endpoint);
	}
}
