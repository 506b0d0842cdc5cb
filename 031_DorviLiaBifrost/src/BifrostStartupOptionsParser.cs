/*
 * Builds the startup options from the command-line arguments and a marker file in the temp folder.
 * A reset is requested by either "--reset" or "-reset", matched case-insensitively, or by the file
 * "resetbifrost" existing. When the file is found it is deleted, so a file-triggered re-sync
 * applies only to the start that consumed it.
 */
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.Bifrost;

public static class BifrostStartupOptionsParser
{
    public static BifrostStartupOptions Parse(
        string[] args,
        string? tempPath = null)
    {
        var resetOnStart = args.Any(arg =>
            string.Equals(arg, "--reset", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(arg, "-reset", StringComparison.OrdinalIgnoreCase));

        if (resetOnStart)
        {
            DeferredLogger.JalviviaInformation<BifrostStartupOptions>(
               "Reset trigger set, Bifrost will now re-sync.");
        }

        // Callers may pass another folder; otherwise the system temp path is used, and the
        // resulting path is returned even when no file was there.
        tempPath ??= Path.GetTempPath();

        var resetFilePath = Path.Combine(
            tempPath,
            "resetbifrost");

        if (File.Exists(resetFilePath))
        {
            DeferredLogger.JalviviaInformation<BifrostStartupOptions>(
                "Found reset file, Bifrost will now re-sync. (File removed)");

            resetOnStart = true;

            File.Delete(resetFilePath);
        }

        return new BifrostStartupOptions
        {
            ResetOnStart = resetOnStart,
            ResetFilePath = resetFilePath
        };
    }
}
