/*
 * Options type for a token authentication scheme, adding nothing to AuthenticationSchemeOptions.
 */
using Microsoft.AspNetCore.Authentication;

namespace DorviLia.ConfigTool.Code
{
    public class TokenAuthenticationOptions : AuthenticationSchemeOptions { }
}
