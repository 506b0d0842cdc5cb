namespace DorviLia.ConnectWebSites.Helpers;

/// <summary>
/// Static values for available actions via query parameter "value".
/// </summary>
public static class ActionValues
{
    /// <summary>
    /// Toggle value.
    /// </summary>
    public static string Toggle = "toggle";

    /// <summary>
    /// Next value.
    /// </summary>
    public static string Next = "next";

    /// <summary>
    /// Previous value.
    /// </summary>
    public static string Previous = "previous";

    /// <summary>
    /// False value.
    /// </summary>
    public static string False = "false";

    /// <summary>
    /// True value.
    /// </summary>
    public static string True = "true";
}
