/*
 * Answers V1 calling SIP whitelist get, save and delete messages by delegating to the whitelist
 * repository and wrapping each result in a V1 response with status OK. Repository rows are turned
 * into CallingSipWhitelistitem objects through that type's row constructor. A null message throws
 * ArgumentNullException, and nothing else is checked, so tenant ids, items and ids reach the
 * repository as given.
 */
using System.Net;
using DorviLia.FC.Database.TenantConfiguration;
using DorviLia.FC.Library.ConnectConfiguration.Messages.CallingSipWhitelist;
using DorviLia.FC.Library.ConnectConfiguration.Repositories;

namespace DorviLia.FC.Library.ConnectConfiguration.Handlers;

public class CallingSipWhitelistApiHandlerV1 : ICallingSipWhitelistApiHandlerV1
{
	private readonly ICallingSipWhitelistRepository _repository;

	public CallingSipWhitelistApiHandlerV1(ICallingSipWhitelistRepository repository)
	{
		_repository = repository;
	}

	public async Task<CallingSipWhitelistGetResponseV1> CallingSipWhitelistGetV1(CallingSipWhitelistGetRequestV1 message)
	{
		if (message == null)
		{
			throw new ArgumentNullException();
		}
		// The explicitly typed range variable casts each element the repository returns to
		// CallingSipWhitelistRow before it is wrapped.
		List<CallingSipWhitelistitem> whitelistItems = (from CallingSipWhitelistRow r in await _repository.GetCallingSipWhitelistForSingleTenant(message?.TenantId)
			select new CallingSipWhitelistitem(r)).ToList();
		return new CallingSipWhitelistGetResponseV1
		{
			WhitelistedSips = whitelistItems,
			StatusCode = HttpStatusCode.OK
		};
	}

	public async Task<CallingSipWhitelistSaveResponseV1> CallingSipWhitelistSaveV1(CallingSipWhitelistSaveRequestV1 message)
	{
		if (message == null)
		{
			throw new ArgumentNullException();
		}
		// The response item is built from the row the repository returns, not from the request, so
		// it shows the stored state.
		CallingSipWhitelistRow row = await _repository.SaveCallingSipWhitelistItem(message?.ItemToSave);
		return new CallingSipWhitelistSaveResponseV1
		{
			ItemAfterSave = new CallingSipWhitelistitem(row),
			StatusCode = HttpStatusCode.OK
		};
	}

	public async Task<CallingSipWhitelistDeleteResponseV1> CallingSipWhitelistDeleteV1(CallingSipWhitelistDeleteRequestV1 message)
	{
		if (message == null)
		{
			throw new ArgumentNullException();
		}
		// The message is known to be non-null at this point, so -1 is passed as the item id only
		// when the message's Id has no value.
		await _repository.DeleteCallingSipWhitelistItem(message?.TenantId, message?.Id ?? (-1));
		return new CallingSipWhitelistDeleteResponseV1
		{
			StatusCode = HttpStatusCode.OK
		};
	}
}
