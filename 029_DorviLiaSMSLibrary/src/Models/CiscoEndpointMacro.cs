/*
 * Serializable pair of an optional macro name and its content text.
 */
using System;

namespace DorviLia.SMS.Library.Models;

[Serializable]
public class CiscoEndpointMacro
{
    public string? Name { get; set; }

    public string? Content { get; set; }
}
