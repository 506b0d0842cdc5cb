/*
 * Converts command-line arguments into ProgramOptions by pairing each argument that starts with
 * "-" with the argument after it. It then reads --version, --label, --container and --mode from
 * those pairs.
 */
namespace DorviLia.ContainerUpgrader;

public enum ProgramModes
{
    ContainerStatusWriter,
    ContainerStatusWorker
}

public class ProgramOptions
{
    public string?     Version  { get; set; }
    public string?     Container{ get; set; }
    public string?     Label    { get; set; }
    public ProgramModes ProgramMode {get;set;}

}

public class ProgramOptionsParser
{
    public static ProgramOptions ParseProgramOptions(string[] args)
    {
        var options = new Dictionary<string, string>();

        // Stopping at Length - 1 skips a trailing flag that has no value. A value starting with
        // "-" also becomes a key: "--mode --label x" gives --mode→"--label" and --label→"x". A
        // repeated flag makes Dictionary.Add throw.
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (args[i].StartsWith("-"))
            {
                options.Add(args[i], args[i + 1]);
            }
        }

        var programOptions = new ProgramOptions();

        if (options.TryGetValue("--version", out string? version))
        {
            programOptions.Version = version;
        }

        if (options.TryGetValue("--label", out var label))
        {
            programOptions.Label = label;
        }

        if (options.TryGetValue("--container", out var container))
        {
            programOptions.Container = container;
        }

        // Matching is case-sensitive; any value other than the two exact strings throws.
        if (options.TryGetValue("--mode", out var mode))
        {
            if (mode == "container_status_writer")
            {
                programOptions.ProgramMode = ProgramModes.ContainerStatusWriter;
            }

            else if (mode == "container_status_worker")
            {
                programOptions.ProgramMode = ProgramModes.ContainerStatusWorker;
            } 

            else
            {
                throw new Exception("Invalid program mode given: " + options["--mode"]);
            }
        }

        return programOptions;

    }
}
