/*
 * Serves V4 calling SIP whitelist get, save and delete requests by mapping between the V4 API item
 * type and the repository's item and row types. Get copies Id, TenantId and CallingSipPattern from
 * each of the tenant's rows into V4 items. Save copies the V4 item into a CallingSipWhitelistitem,
 * stores it and maps the returned row back. Unlike the V1 handler, these responses set no status
 * code, and delete returns no response object.
 */
using DorviLia.Appliance.Core.Library.Connect.ConfigApi.CallingSipWhitelist.V4;
using DorviLia.FC.Database.TenantConfiguration;
using DorviLia.FC.Library.ConnectConfiguration.Repositories;

namespace DorviLia.FC.Library.ConnectConfiguration.Handlers;

public class CallingSipWhitelistApiHandlerV4 : ICallingSipWhitelistApiHandlerV4
{
	private readonly ICallingSipWhitelistRepository _repository;

	public CallingSipWhitelistApiHandlerV4(ICallingSipWhitelistRepository repository)
	{
		_repository = repository;
	}

	public async Task<CallingSipWhitelistGetResponseV4> CallingSipWhitelistGet(CallingSipWhitelistGetRequestV4 message)
	{
		if (message == null)
		{
			throw new ArgumentNullException("message");
		}
		List<CallingSipWhitelistItemV4> items = (from r in await _repository.GetCallingSipWhitelistForSingleTenant(message?.TenantId)
			select new CallingSipWhitelistItemV4
			{
				Id = r.Id,
				TenantId = r.TenantId,
				CallingSipPattern = r.CallingSipPattern
			}).ToList();
		return new CallingSipWhitelistGetResponseV4
		{
			WhitelistedSips = items
		};
	}

	public async Task<CallingSipWhitelistSaveResponseV4> CallingSipWhitelistSave(CallingSipWhitelistSaveRequestV4 message)
	{
		if (message == null)
		{
			throw new ArgumentNullException("message");
		}
		// Checked separately so that a missing item fails with a named argument before anything
		// reaches the repository.
		if (message.ItemToSave == null)
		{
			throw new ArgumentNullException("message.ItemToSave");
		}
		// The fields are copied one by one because the repository accepts CallingSipWhitelistitem,
		// not the V4 API type.
		CallingSipWhitelistitem itemToSave = new CallingSipWhitelistitem
		{
			Id = message?.ItemToSave?.Id,
			TenantId = message?.ItemToSave?.TenantId,
			CallingSipPattern = message?.ItemToSave?.CallingSipPattern
		};
		CallingSipWhitelistRow row = await _repository.SaveCallingSipWhitelistItem(itemToSave);
		// The reply is built from the stored row rather than from the request, so it carries
		// whatever the repository returned.
		return new CallingSipWhitelistSaveResponseV4
		{
			ItemAfterSave = new CallingSipWhitelistItemV4
			{
				Id = row.Id,
				TenantId = row.TenantId,
				CallingSipPattern = row.CallingSipPattern
			}
		};
	}

	public async Task CallingSipWhitelistDelete(CallingSipWhitelistDeleteRequestV4 message)
	{
		if (message == null)
		{
			throw new ArgumentNullException("message");
		}
		// When the request's Id has no value, -1 is sent to the repository as the item id.
		await _repository.DeleteCallingSipWhitelistItem(message?.TenantId, message?.Id ?? (-1));
	}
}
