/*
 * Options type for CustomAuthHandler's scheme; it adds nothing to AuthenticationSchemeOptions.
 */
using DorviLia.ConferenceControl.Models.Config;
using Microsoft.AspNetCore.Authentication;

namespace DorviLia.ConferenceControl.Authentication;
public class CustomSchemeOptions : AuthenticationSchemeOptions
{
}
