/*
 * Runs ansible-playbook from /usr/local/bin on Linux against the inventory /ansible/hosts.yaml.
 * Constructing the object alone builds the argument list and starts the run through the base
 * class.
 */
using System;
using System.Collections.Generic;
using DorviLia.Core.Library.ExternalProcess;
using DorviLia.Core.Library;
using Microsoft.Extensions.Logging;
using System.Linq;

namespace DorviLia.Appliance.Core.Library;

public class AnsibleRunner : AbstractExecExternalProcess, IDisposable
{
    public AnsibleRunner(ILogger<AnsibleRunner> logger, string playbookPath, params string[] extraArgs) : base(
        logger,
        DorviLiaOsTypes.Linux,
        new List<string>(),
        ".",
        false
    )
    {
        var ansiblePlaybookPath = "/usr/local/bin";
        var ansibleProgramname  = "ansible-playbook";
        base.AddOsProgramPath(DorviLiaOsTypes.Linux, ansiblePlaybookPath, ansibleProgramname);
        var arguments = new List<string>
        {
            "-i",
            "/ansible/hosts.yaml"
        };

        // Add extra variables to the -e parameter if provided
        if (extraArgs.Any())
        {
            // All extra arguments are joined into one -e entry, so ("a=1", "b=2") becomes -e
            // followed by "a=1 b=2".
            arguments.Add("-e");
            arguments.Add(string.Join(" ", extraArgs));
        }

        // The playbook path goes last, after the inventory and any -e entry. The arguments and
        // UseShell are set before RunAsyncronized so that the run uses them.
        arguments.Add(playbookPath);
        base.SetArguments(arguments);
        UseShell = false;
        base.RunAsyncronized();
    }

    
    public override void PostRun()
    {


    }

    public override void PreRun()
    {

    }


}
