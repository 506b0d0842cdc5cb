/*
 * HTTP header names for the API key, calling host ID and API version, plus a private key-related
 * constant.
 */
using Microsoft.AspNetCore.Http;
using DorviLia.Core.Library.Log;

namespace DorviLia.FC.GatewayLauncher;
public static class HttpContextHelper
{
	public static string HEADER_APPLICATIONKEY = "api-key";
	private const string HEADER_APPLICATIONKEY_ExpectedValue = "<API_KEY>";

	public static string HEADER_CALLINGHOSTID = "calling-host-id";

	public static string HEADER_VERSION = "x-api-version";
}
