/// <summary>
/// String tags marking a sensor value as received or polled.
/// </summary>
public static class SensorDataValueKind
{
    public const string Received = "received";
    public const string Polled = "polled";
}
