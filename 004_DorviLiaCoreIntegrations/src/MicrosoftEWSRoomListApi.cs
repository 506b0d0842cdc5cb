/*
 * Lists Exchange room lists and the rooms inside them through EWS, using domain credentials. The
 * constructor sets up one ExchangeService with pre-authentication and refuses to continue unless
 * the managed NTLM switch is enabled. It attaches the proxy only when the proxy has an address.
 * Each lookup logs the outbound IP for the EWS host once the call returns.
 */
using Microsoft.Exchange.WebServices.Data;
using DorviLia.Core.Library;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace DorviLia.Core.Integrations;

/// <summary>
/// Requires UseManagedNtlm switch to be set to true
/// </summary>
public class MicrosoftEWSRoomListApi : ICalendarRoomListApi
{
    private ExchangeService ExchangeService { get; set; }

    public MicrosoftEWSRoomListApi(string? ewsUser, string? ewsPassword, string? ewsDomain, string? ewsUrl, WebProxy? proxy = null)
    {
        ExchangeService = new ExchangeService(ExchangeVersion.Exchange2010_SP2);
        ExchangeService.Url = new Uri(ewsUrl);
        ExchangeService.Credentials = new WebCredentials(ewsUser, ewsPassword, ewsDomain);
        ExchangeService.PreAuthenticate = true;

        // The switch is read from runtime configuration; an absent switch leaves supportNtlm
        // false, so the constructor throws.
        AppContext.TryGetSwitch("System.Net.Security.UseManagedNtlm", out var supportNtlm);
        if (!supportNtlm)
        {
            throw new Exception("UseManagedNtlm is missing in the project file");
        }

        if (proxy?.Address is not null)
        {
            ExchangeService.WebProxy = proxy;
        }
    }

    public async Task<List<CalendarRoom>> GetRooms()
    {
        var roomLists = await ExchangeService.GetRoomLists();
        await LogOutboundIp.LogAsync(ExchangeService.Url.Host);
        // Room lists come back flagged IsGroup, and their Address is what GetRooms(CalendarRoom)
        // expects.
        return roomLists.Select(x => new CalendarRoom() { Name = x.Name, Address = x.Address, IsGroup = true }).ToList();
    }

    public async Task<List<CalendarRoom>> GetRooms(CalendarRoom roomGroup)
    {
        var rooms = await ExchangeService.GetRooms(new EmailAddress(roomGroup.Address));
        await LogOutboundIp.LogAsync(ExchangeService.Url.Host);
        return rooms.Select(x => new CalendarRoom() { Name = x.Name, Address = x.Address }).ToList();
    }
}
