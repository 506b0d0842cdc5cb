/*
 * Runs a suite container upgrade as a series of host-side steps and mirrors their progress into a
 * static status page. StartUpgradeAsync prepares the page and reports its URL to the caller. It
 * then runs a playbook with the installer URL, runs a host script with optional proxy settings,
 * starts the part-two job, and runs the restart playbook. Each step's runner is polled once a
 * second and its output is written as progress lines. On failure, the part-two job is marked
 * failed if it was started, the error and a FAILED marker go to the page if the page exists, and
 * the exception is rethrown.
 */
using System.Net;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.ApplianceSetup;
using DorviLia.Appliance.Core.Library.JobSystem;
using DorviLia.Appliance.Core.Library.StaticHtmlForUpgrades;
using DorviLia.Config.Library.Models;
using DorviLia.Core.Library;
using DorviLia.Core.Library.ExternalProcess;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.DalroTra.Models;

namespace DorviLia.Config.Library.Services;

public class UpgradeSuiteContainerService : IUpgradeSuiteContainerService
{
    private static readonly string _createTriggerUpgradeScriptPlaybook = Path.Combine("/", "ansible", "playbooks", "create_trigger_upgrade_suite_container_script.yaml");
    private static readonly string _restartPlaybook = Path.Combine("/", "ansible", "playbooks", "restart_suite_container.yaml");
    private readonly DorviLia.Appliance.Core.Library.JobSystem.IJobManager _jobManager;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<UpgradeSuiteContainerService> _logger;

    public UpgradeSuiteContainerService(DorviLia.Appliance.Core.Library.JobSystem.IJobManager jobManager, ILoggerFactory loggerFactory)
    {
        _jobManager = jobManager;
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<UpgradeSuiteContainerService>();
    }

    public async Task StartUpgradeAsync(VersionInfo versionInfo, WebProxy proxy, CancellationToken cancellationToken,
        Action<string> onStatusPageReady = null)
    {
        // -1 means the part-two job has not been started; the catch uses it to decide whether that
        // job must be completed in error.
        long partTwoJobId = -1;
        // Guards the failure write-up: progress and finish files are written only after
        // PreparePathAndFiles has returned.
        var statusPagePrepared = false;
        try
        {
            // Part 1: prerequisites + install upgrade script
            cancellationToken.ThrowIfCancellationRequested();

            // Null when versionInfo is null; the playbook argument then becomes suite_upgrade_url=
            // with nothing after it.
            var downloadUrl = versionInfo?.InstallerPath;

            // Set up our static upgrade page+status logs and now we are ready to pull the trigger
            StaticHtmlHelper.PreparePathAndFiles();
            statusPagePrepared = true;
            
            // Notify caller so it can write updatemanager_response.html with the static page URL
            onStatusPageReady?.Invoke(StaticHtmlHelper.UrlPathStatichtmlfile);

            // Order matters: the host script at /tmp/trigger_upgrade.sh is run only after the
            // playbook named for creating it exits with 0.
            await this.CreateTriggerUpgradeScript(downloadUrl, cancellationToken);
            await this.TriggerUpgradeOnHost(proxy, cancellationToken);

            // Started before the restart so it exists while the container version changes; its id
            // lets the catch fail it if a later step throws.
            partTwoJobId = _jobManager.StartJob(JobTypeNames.GetJobType(JobType.UpgradeSuiteContainerPartTwo),
                new ContainerUpgradePartTwoPayload { VersionInfo = versionInfo });

            // Part 2: watch for container version change
            await this.TriggerContainerRestart(cancellationToken);
        }
        catch (Exception ex)
        {
            if (partTwoJobId > -1) _jobManager.CompleteInError(partTwoJobId, "Part one failed");
                

            var message = "Error while processing upgradesuitecontainer request: " + ex.Message;
            _logger.JalviviaWarning(message);

            if (statusPagePrepared)
            {
                StaticHtmlHelper.WriteProgressMsg(message);
                StaticHtmlHelper.WriteFinishedFile(StaticHtmlHelper.UpgradeFinishedStatusEnum.FAILED);
            }

            // Rethrows the original exception, keeping its stack, after the failure has been
            // recorded.
            throw;
        }
    }

    private async Task CreateTriggerUpgradeScript(string downloadUrl, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Run Ansible Playbook
        using var runner = new AnsibleRunner(_loggerFactory.CreateLogger<AnsibleRunner>(),
            _createTriggerUpgradeScriptPlaybook,
            ["suite_upgrade_url=" + downloadUrl]
        );
        await WriteProgressUntilDone(runner, cancellationToken);

        // A non-zero exit aborts the upgrade through the catch in StartUpgradeAsync.
        if (runner.GetExitCode() != 0) throw new InvalidOperationException($"Ansible exited with code {runner.GetExitCode()}");
    }

    private async Task TriggerUpgradeOnHost(WebProxy proxy, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var environmentVariables = new Dictionary<string, string>();

        if (proxy != null)
        {
            // The script sees the proxy only through environment variables; credentials are passed
            // as user:password, and only when they are a NetworkCredential.
            environmentVariables.Add("PROXY_ADDRESS", proxy.Address.OriginalString);
            if (proxy.Credentials is NetworkCredential networkCredential)
                environmentVariables.Add("PROXY_CREDENTIALS",
                    networkCredential.UserName + ":" + networkCredential.Password);
        }

        using var runner = new BashRunScript(_loggerFactory.CreateLogger<BashRunScript>(),
            DorviLiaOsTypes.SynergyLinux, ["/tmp/trigger_upgrade.sh"], false, false, environmentVariables);
        await WriteProgressUntilDone(runner, cancellationToken);

        if (runner.GetExitCode() != 0)
            throw new InvalidOperationException($"Upgrade script exited with code {runner.GetExitCode()}");
    }

    private async Task TriggerContainerRestart(CancellationToken cancellationToken)
    {
        // Unlike the earlier steps, cancellation here ends quietly instead of throwing, so it does
        // not reach the catch that would fail the part-two job.
        if (cancellationToken.IsCancellationRequested) return;

        // Run Ansible Playbook
        var runner = new AnsibleRunner(_loggerFactory.CreateLogger<AnsibleRunner>(),
            _restartPlaybook, []
        );

        while (!runner.IsDone)
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Stops polling and returns normally rather than propagating the cancellation.
                break;
            }

            var line = runner.GetAnyOutput();
            if (!string.IsNullOrEmpty(line)) StaticHtmlHelper.WriteProgressMsg(line);
        }
    }

    private static async Task WriteProgressUntilDone(AbstractExecExternalProcess runner,
        CancellationToken cancellationToken)
    {
        while (!runner.IsDone)
        {
            // Delay throws once the token is cancelled, which ends the wait and propagates to the
            // calling step.
            await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);

            var line = runner.GetAnyOutput();
            // Polls with no output write nothing, so the page only gains lines that carry text.
            if (!string.IsNullOrEmpty(line)) StaticHtmlHelper.WriteProgressMsg(line);
        }
    }
}
