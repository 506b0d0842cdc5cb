/*
 * Holds the two string constants "received" and "polled" used as sensor value kinds.
 */
using Newtonsoft.Json;
using DorviLia.Appliance.Core.Library.Models;

namespace DorviLia.lorravoadapter.Models;

public static class SensorDataValueKind
{
    public const string Received = "received";
    public const string Polled = "polled";
}
