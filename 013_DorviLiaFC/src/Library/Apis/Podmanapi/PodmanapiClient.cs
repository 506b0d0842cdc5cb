/*
 * Manages gateway containers on a local Podman or Docker engine in two ways. Listing, starting,
 * stopping, killing, removing, pruning and plain creating go through a Docker.DotNet client.
 * Creating the gateway container, copying files into it and starting it run podman-remote through
 * /bin/bash instead. Both ways reach the same engine address, which GetClientUrl picks.
 * RunGatewayContainer drives the shell steps in order (create, copy each file, start) and stops at
 * the first step that returns an empty ID.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using DorviLia.Core.Library.Log.ModernLog;

using System.Diagnostics;
using Docker.DotNet;
using Docker.DotNet.Models;

namespace DorviLia.FC.Library.Apis.Podmanapi;

public class PodmanapiClient : IPodmanapiClient, IDisposable
{
	private readonly ILogger<PodmanapiClient> _logger;
	/// <summary>
	/// Created once in the constructor from the address GetClientUrl picks and released in Dispose;
	/// every Docker.DotNet call in the class goes through it.
	/// </summary>
	private DockerClient _client;
	/// <summary>
	/// Fallback engine address, used when the platform is not Windows and no per-user socket
	/// exists, or when probing throws.
	/// </summary>
	private const string _defaultUrlUnix = "unix:/var/run/podman/podman.sock";
	/// <summary>
	/// Static, so the registry and version rewrite made by the constructor applies to every
	/// instance; this is the image passed to podman create.
	/// </summary>
	private static string _imageNameMediaContainer = "dorvilia_bubbagateway";

    public PodmanapiClient(ILogger<PodmanapiClient> logger)
    {
        _logger = logger;
        // _logger must be assigned first because CreateClient calls GetClientUrl, which logs a
        // warning when probing fails.
        _client = CreateClient();

        var registry = Environment.GetEnvironmentVariable("REGISTRY");
        var containerVersion = Environment.GetEnvironmentVariable("GATEWAY_VERSION");
        // The image name changes only when both variables are set. For example, REGISTRY=reg and
        // GATEWAY_VERSION=1.2 give "reg/dorvilia_bubbagateway:1.2". If both are missing, only the
        // REGISTRY message is logged.
        if (string.IsNullOrEmpty(registry) || string.IsNullOrEmpty(containerVersion))
        {
            if (string.IsNullOrEmpty(registry))
            {
                _logger.JalviviaDebug("REGISTRY was not set as an environment variable, will default to localhost");
            }
            else
            {
                _logger.JalviviaDebug("GATEWAY_VERSION was not set as an environment variable, will default to latest");
            }
            return;
        }
        _logger.JalviviaDebug($"Found registry with address '{registry}' and gateway version '{containerVersion}' in the environment variables");
        _imageNameMediaContainer = $"{registry}/{_imageNameMediaContainer}:{containerVersion}";
    }

	/// <summary>
	/// Any exception is logged as a warning and not rethrown, so the task completes normally even
	/// when removal fails.
	/// </summary>
	public async Task RemoveContainer(string containerId, bool force = false, System.Threading.CancellationToken cancellationToken = default)
	{
		try
		{
            var removeparams = new ContainerRemoveParameters(){
				Force = force
			};
            await _client.Containers.RemoveContainerAsync(containerId, removeparams, cancellationToken);
		}
		catch (Exception ex)
		{
			_logger.JalviviaWarning(ex, $"Failed with '{ex.Message}' when trying to remove the container '{containerId}'.");
		}
	}

	/// <summary>
	/// Unlike most engine calls here, exceptions are not caught and reach the caller.
	/// </summary>
	public async Task PodmanImagePrune()
	{
		await _client.Images.PruneImagesAsync();
	}

	/// <summary>
	/// Throws ArgumentException for the first string that holds any listed shell metacharacter,
	/// naming the first such character. A null string would throw on Contains, which is why the
	/// create step maps a null CpuSet to an empty string. Double quotes and spaces are not in the
	/// list, so the quoted URL and the space-separated volume options pass.
	/// </summary>
	private void EnsureVariablesSafeFromCommandInjection(params string[] strings)
	{
        var badChars = new[]
        {
            '`', '$', '(', ')', '{', '}', '[', ']', ';', '<', '>', '|', '&', '\\', '\n', '\r', '\t', '\0'
        };
		foreach (var s in strings)
		{
            // Must not contain bad chars
            if (badChars.Any(s.Contains))
            {
                var badChar = s.First(x => badChars.Contains(x));
                throw new ArgumentException($"Bad characters found in string. First bad character found {badChar}). Full string: {s}");
            }
        }
	}

	private CreateContainerResponse CreateGatewayContainer(GatewayRunArgs gatewayRunArgs)
	{
		var url = "\"" + GetClientUrl() + "\"";
		var volumes = "";
		// Each mapping becomes its own option, e.g. ["/a:/b", "/c:/d"] gives " -v /a:/b -v /c:/d".
		foreach (var mapping in gatewayRunArgs.VolumesToMount)
		{
			volumes += " -v " + mapping;
		}
		// Every interpolated value except the float Cpus is checked here, before the command
		// string is built.
		EnsureVariablesSafeFromCommandInjection(url, volumes, gatewayRunArgs.InstanceName, gatewayRunArgs.EnvironmentVariableFile, _imageNameMediaContainer, gatewayRunArgs.CpuSet ?? "");

		// The container is only created here, not started; --rm makes podman delete it once it
		// stops, and RunGatewayContainer starts it after copying files in.
		string bashCommand =
			$"-c \"podman-remote --url={url} create --rm --log-opt max-size=3221225472 {volumes} --systemd=always " +
			$"--tty --name {gatewayRunArgs.InstanceName} --env-file {gatewayRunArgs.EnvironmentVariableFile} --cpus={gatewayRunArgs.Cpus} --cpuset-cpus={gatewayRunArgs.CpuSet} " +
			$"--security-opt label=disable --network host {_imageNameMediaContainer}\"";
		_logger.JalviviaDebug("Running podman command: " + bashCommand);
		using var process = Process.Start(new ProcessStartInfo
		{
			FileName = "/bin/bash",
			Arguments = bashCommand,
			RedirectStandardOutput = true
		});

		// Process.Start returns null when no process was started; the empty ID makes
		// RunGatewayContainer stop here.
		if (process == null)
		{
            _logger.JalviviaError("Failed to create podman container");
            return new CreateContainerResponse { ID = "", Warnings = ["Was not able to create container"] };
		}
		process.WaitForExit();
		if (process.ExitCode == 0)
		{
			// podman create prints the new container's ID on stdout, and Trim drops the trailing
			// newline.
			string containerId = process.StandardOutput.ReadToEnd().Trim();
			_logger.JalviviaInformation("Container id: " + containerId);
			return new CreateContainerResponse { ID = containerId, Warnings = [] }; 
		}
		else
		{
            return new CreateContainerResponse { ID = "", Warnings = ["Did not exit code zero when running podman process"] };
		}
	}

	/// <summary>
	/// Runs podman-remote start for the given value and echoes it back as ID on a zero exit; an
	/// empty ID again marks failure.
	/// </summary>
	private CreateContainerResponse StartGatewayContainer(string containerId)
	{
		var url = "\"" + GetClientUrl() + "\"";
		EnsureVariablesSafeFromCommandInjection(url, containerId, _imageNameMediaContainer);

		string bashCommand = $"-c \"podman-remote --url={url} start {containerId}\"";
		_logger.JalviviaDebug("Running podman command: " + bashCommand);
		ProcessStartInfo psi = new()
		{
			FileName = "/bin/bash",
			Arguments = bashCommand,
			RedirectStandardOutput = true
		};
		using var process = Process.Start(psi);
		if (process == null)
		{
            _logger.JalviviaError("Failed to start podman container");
            return new CreateContainerResponse { ID = "", Warnings = ["Was not able to start container"] };
		}
		process.WaitForExit();
		if (process.ExitCode == 0)
		{
			return new CreateContainerResponse { ID = containerId, Warnings = [] };
		}
		else
		{
            return new CreateContainerResponse { ID = "", Warnings = ["Did not exit code zero when running podman process"] };
		}
	}

	/// <summary>
	/// Copies a host file to the given path inside the container with podman-remote cp, and returns
	/// the container ID on success so the caller can chain the next copy.
	/// </summary>
	private CreateContainerResponse CreateFileInGatewayContainer(string containerId, string filenameInContainer, string filenameOnHost)
	{
		var url = "\"" + GetClientUrl() + "\"";
		EnsureVariablesSafeFromCommandInjection(url, containerId, filenameInContainer);

        string bashCommand = $"-c \"podman-remote --url={url} cp {filenameOnHost} {containerId}:{filenameInContainer}\"";
		_logger.JalviviaDebug("Running podman command: " + bashCommand);
		ProcessStartInfo psi = new()
		{
			FileName = "/bin/bash",
			Arguments = bashCommand,
			RedirectStandardOutput = true
		};
		using var process = Process.Start(psi);
		if (process == null)
		{
            _logger.JalviviaError("Failed to cp in podman container");
			return new CreateContainerResponse { ID = "", Warnings = ["Was not able copy file to container"] };
		}
		process.WaitForExit();
		if (process.ExitCode == 0)
		{
			return new CreateContainerResponse { ID = containerId, Warnings = [] };
		}
		else
		{
            return new CreateContainerResponse { ID = "", Warnings = [$"Did not exit code zero when copying file {filenameInContainer} to podman container {containerId}"] };
        }
	}

	/// <summary>
	/// Returns the response of the first step that fails, or that of the start step when all
	/// succeed.
	/// </summary>
	public CreateContainerResponse RunGatewayContainer(GatewayRunArgs gatewayRunArgs)
	{
		CreateContainerResponse r = CreateGatewayContainer(gatewayRunArgs);
		if (String.IsNullOrEmpty(r.ID))
		{
			return r;
		}

		if (gatewayRunArgs.FilesToCreate != null && gatewayRunArgs.FilesToCreate.Count > 0)
		{

			foreach (var fn in gatewayRunArgs.FilesToCreate)
			{
				// Each value's bytes go to a fresh temp file for the copy; the finally block
				// deletes it even when the copy throws or returns an empty ID.
				var fileOnHost = Path.GetTempFileName();
				File.WriteAllBytes(fileOnHost, fn.Value);
				try
				{
					r = CreateFileInGatewayContainer(r.ID, fn.Key, fileOnHost);
					if (String.IsNullOrEmpty(r.ID))
					{
						return r;
					}
				}
				finally
				{
					File.Delete(fileOnHost);
				}
			}
		}

		// Starts by InstanceName, the --name given at create time, rather than by the ID held in
		// r.
		r = StartGatewayContainer(gatewayRunArgs.InstanceName);

		return r;
	}

	private DockerClient CreateClient()
	{ 
		return new Docker.DotNet.DockerClientConfiguration(new Uri(GetClientUrl())).CreateClient();
	}

	/// <summary>
	/// Supplies the effective user ID for locating a per-user Podman socket; if libc cannot be
	/// loaded, the call throws and GetClientUrl uses the default.
	/// </summary>
	[DllImport("libc")]
	private static extern uint geteuid();

	/// <summary>
	/// Picks the Docker named pipe on Windows. Otherwise it uses the per-user socket when it exists
	/// (e.g. euid 1000 gives unix:/run/user/1000/podman/podman.sock), and else the system-wide
	/// default. Any exception while probing also yields the default, with a warning.
	/// </summary>
	private string GetClientUrl()
	{
		try
		{
			if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
			{
				return "npipe://./pipe/docker_engine";
			}
            var socketpath = $"/run/user/{geteuid()}/podman/podman.sock";
            if (System.IO.File.Exists(socketpath))
            {
                return "unix:" + socketpath;
            }
			return _defaultUrlUnix;
		}
		catch (Exception ex)
		{
			_logger.JalviviaWarning(ex, $"Failed with '{ex.Message}' when trying to determine URL to the Podman/Docker API. Will use the default which is '{_defaultUrlUnix}'.");
			return _defaultUrlUnix;
		}
	}

	/// <summary>
	/// Get a list of running containers from the local deployment. Not filtered on indentity of container.
	/// </summary>
	/// <param name="maxToFetch">Maximum numer to fetch from system. Default is 25</param>
	/// <returns>List of PodmanapiContainerInfo</returns>
	public async Task<List<PodmanapiContainerInfo>> GetAllRunningContainers(int maxToFetch = 25)
	{
		return await GetAllContainersInternal(maxToFetch, false);
	}

	/// <summary>
	/// Get a list of all containers from the local deployment. Not filtered on indentity of container.
	/// </summary>
	/// <param name="maxToFetch">Maximum numer to fetch from system. Default is 25</param>
	/// <returns>List of PodmanapiContainerInfo</returns>
	public async Task<List<PodmanapiContainerInfo>> GetAllContainers(int maxToFetch = 25)
	{
        return await GetAllContainersInternal(maxToFetch, true);
	}

	/// <summary>
	/// all=false lists only running containers, Limit caps how many the engine returns, and a null
	/// list is turned into an empty one.
	/// </summary>
	private async Task<List<PodmanapiContainerInfo>> GetAllContainersInternal(int maxToFetch = 25, bool all = false)
	{
		var list = await _client.Containers.ListContainersAsync(new ContainersListParameters()
		{
			All = all,
			Limit = maxToFetch,
		});

		if (list == null)
		{
			return [];
		}

		return list.Select(c => new PodmanapiContainerInfo(c)).ToList();
	}

	/// <summary>
	/// Get a list of running media containers from the local deployment.
	/// </summary>
	/// <param name="maxToFetch">Maximum numer to fetch from system. Default is 25</param>
	/// <returns>List of PodmanapiContainerInfo</returns>
	public async Task<List<PodmanapiContainerInfo>> GetRunningMediaContainers(int maxToFetch = 25)
	{
		var list = await GetAllRunningContainers(maxToFetch);
		// The filter runs after the capped fetch, so fewer than maxToFetch gateway containers can
		// come back even when more exist.
		return list.Where(c => c.IsGatewayContainer && c.IsRunning).ToList();
	}

	public async Task<bool> StartContainer(string containerId)
	{
		// Returns the engine's boolean result; exceptions are not caught here.
		return await _client.Containers.StartContainerAsync(containerId, new ContainerStartParameters());
	}

	/// <summary>
	/// Searches up to 25 containers, running or stopped, for the first one with at least one name
	/// whose image equals imageName. If none matches, it creates one from the image and starts it,
	/// returning false only when creation yields null.
	/// </summary>
	public async Task<bool> StartExistingContainerByImageName(string imageName)
	{
		var allCcontainers = await GetAllContainers();
		var containerId = allCcontainers
			.Where(c => c != null && c.Containerresponse.Names.Count > 0 && c.Containerresponse.Image == imageName)
			.Select(c => c.Containerresponse.ID)
			.FirstOrDefault();

		if (containerId == null)
		{
			// try creating it
			var createdResponse = await CreateContainer(imageName);
			if (createdResponse == null)
			{
                _logger.JalviviaInformation("Was unable to start image '" + imageName + "', it does not exist locally.");
				return false;
			}
			containerId = createdResponse?.ID;
		}
		return await StartContainer(containerId);
	}

	/// <summary>
	/// Returns null instead of throwing when the image is missing or creation fails;
	/// StartExistingContainerByImageName reads that as unavailable.
	/// </summary>
	private async Task<CreateContainerResponse> CreateContainer(string imageName)
	{
		try
		{
			var createContainerParameters = new CreateContainerParameters()
			{
				Image = imageName
			};
			return await _client.Containers.CreateContainerAsync(createContainerParameters);
		}
		catch (DockerImageNotFoundException ex)
		{
			_logger.JalviviaWarning($"****** Failed to create container from image '{imageName}' since the image does not exist. ERROR MESSAGE: '{ex.Message}'.");
			return null;
		}
		catch (Exception ex)
		{
			_logger.JalviviaWarning(ex, $"Failed with '{ex.Message}' when trying to create a container from image '{imageName}'.");
			return null;
		}
	}

	/// <summary>
	/// Returns false and logs a warning when the engine call throws.
	/// </summary>
	public async Task<bool> StopContainer(string containerId, TimeSpan? waitBeforeKilling = null, System.Threading.CancellationToken cancellationtoken = default)
	{
		try
		{
			// Defaults to 15 seconds; the cast drops fractions, so 2.7 seconds becomes 2.
			var waitbeforekillingtimespan = waitBeforeKilling ?? TimeSpan.FromSeconds(15);
			var stopparams = new ContainerStopParameters()
			{
				WaitBeforeKillSeconds = (uint?)waitbeforekillingtimespan.TotalSeconds
			};
			return await _client.Containers.StopContainerAsync(containerId, stopparams, cancellationtoken);
		}
		catch (Exception ex)
		{
			_logger.JalviviaWarning(ex, $"Failed with '{ex.Message}' when trying to stop the container '{containerId}'.");
			return false;
		}
	}

	/// <summary>
	/// Sends SIGKILL without a grace period; failures are logged and swallowed, as in
	/// RemoveContainer.
	/// </summary>
	public async Task KillContainer(string containerId, System.Threading.CancellationToken cancellationToken = default)
	{
		try
		{
			var killparams = new Docker.DotNet.Models.ContainerKillParameters()
			{
				Signal = "SIGKILL"
			};
			await _client.Containers.KillContainerAsync(containerId, killparams, cancellationToken);
		}
		catch (Exception ex)
		{
			_logger.JalviviaWarning(ex, $"Failed with '{ex.Message}' when trying to kill the container '{containerId}'.");
		}
	}

    /// <summary>
    /// Releases the Docker.DotNet client; the shell-based methods hold no lasting resources.
    /// </summary>
    public void Dispose()
    {
        _client?.Dispose();
    }
}
