/*
 * Immutable startup flags: whether to re-sync on start, and which reset-file path was checked.
 */
namespace DorviLia.Bifrost;

public sealed class BifrostStartupOptions
{
    public bool ResetOnStart { get; init; }

    public string ResetFilePath { get; init; } = string.Empty;
}
