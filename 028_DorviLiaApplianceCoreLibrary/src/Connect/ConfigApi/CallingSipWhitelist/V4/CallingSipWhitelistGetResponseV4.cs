/*
 * Response carrying a tenant's whitelisted SIP pattern items as a list.
 */
using System.Collections.Generic;

namespace DorviLia.Appliance.Core.Library.Connect.ConfigApi.CallingSipWhitelist.V4;

public class CallingSipWhitelistGetResponseV4
{
    public List<CallingSipWhitelistItemV4> WhitelistedSips { get; set; }
}
