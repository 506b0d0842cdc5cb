/*
 * Builds a batch of randomized video system records for testing and saves them into the stored
 * configuration. The click handler checks the requested count, loads the saved config, and either
 * replaces or appends to its video systems. It then saves and deploys the list and writes the
 * returned freshness value back onto the config. Generation is static and draws on Random.Shared,
 * splitting records between a Cisco branch and a Poly branch whose fields differ. A message box
 * reports the outcome, and a busy flag is held while the work runs.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Authorization;
using Telerik.Blazor.Components;
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;
using DorviLia.BlazorComponentLibrary.Components;
using DorviLia.ConfigV2.Helpers;
using DorviLia.ConfigV2.Services;

namespace DorviLia.ConfigV2.Components.DevTools;

/// <summary>Dev tile that generates random test devices in the local database.</summary>
[Authorize(Policy = "ConfigAccess")]
public partial class GenerateDevicesTile : ComponentBase
{
    [Inject] private IConfigV2RepoService ConfigRepo { get; set; } = default!;

    /// <summary>
    /// The click handler only accepts values from 1 to 10000.
    /// </summary>
    private int _generatedDeviceCount = 10;
    private bool _overwriteDevices;
    /// <summary>
    /// This flag is set for the whole click handler and cleared in the finally block, so it resets
    /// even when loading or saving throws.
    /// </summary>
    private bool _isGeneratingDevices;
    private VeldelorMessageBox? _messageBox;

    private async Task OnGenerateDevicesClick()
    {
        // The count is rejected here, before any repository call, so an out-of-range value leaves
        // the database untouched.
        if (_generatedDeviceCount < 1 || _generatedDeviceCount > 10000)
        {
            _messageBox?.ShowError("Device count must be between 1 and 10000.");
            return;
        }

        _isGeneratingDevices = true;
        try
        {
            var config = await ConfigRepo.GetSavedConfig();
            var generatedSystems = GenerateRandomVideoSystems(_generatedDeviceCount);

            // With overwrite on, the stored devices are replaced by the new batch; otherwise the
            // new batch is appended to the existing list.
            if (_overwriteDevices)
                config.VideoSystems = generatedSystems;
            else
                config.VideoSystems.AddRange(generatedSystems);

            // The freshness value returned by SaveAndDeploy is stored back on the config,
            // replacing the one that was passed in.
            config.DataFreshness = await ConfigRepo.SaveAndDeploy(config.VideoSystems, config.DataFreshness, "", "");
            string action = _overwriteDevices ? "overwrote existing devices with" : "added";
            _messageBox?.ShowSuccess($"Generated {_generatedDeviceCount} devices and {action} them in the database.");
        }
        catch (Exception ex)
        {
            // A failure in loading, generating or saving is shown with the exception's message
            // instead of being rethrown.
            _messageBox?.ShowError("Failed to generate devices, " + ex.Message);
        }
        finally
        {
            _isGeneratingDevices = false;
        }
    }

    private static List<VideoSystemVM> GenerateRandomVideoSystems(int count)
    {
        var videoSystems = new List<VideoSystemVM>();
        // The UTC timestamp at second resolution is shared by the whole batch, and the 1-based,
        // four-digit number tells records apart. For example, i = 6 gives number 7, so the
        // identity is "dev-oslo-<batchId>-0007" when the location is Oslo. UniqueId and RoomID are
        // fresh GUIDs for every record regardless.
        string batchId = DateTime.UtcNow.ToString("yyyyMMddHHmmss");

        for (int i = 0; i < count; i++)
        {
            int number = i + 1;
            // Next(0, 2) returns 0 or 1, so about half the records take the Cisco branch. Only
            // that branch gets an IP address, a username, passwords and capability values; the
            // other branch leaves them empty or null.
            bool isCisco = Random.Shared.Next(0, 2) == 0;
            string location = RandomLocation();
            string roomName = $"{location} Test Room {batchId}-{number:D4}";
            string deviceIdentity = $"dev-{location.ToLowerInvariant()}-{batchId}-{number:D4}";
            string roomAddress = deviceIdentity + "@example.test";

            VideoSystemVM videoSystem = new()
            {
                UniqueId = Guid.NewGuid().ToString(),
                RoomID = Guid.NewGuid().ToString(),
                Enabled = true,
                Type = isCisco ? "1" : "2",
                EndpointType = isCisco ? RandomCiscoEndpointType() : EndpointTypes.Poly,
                IPAddress = isCisco ? $"https://10.{Random.Shared.Next(1, 255)}.{Random.Shared.Next(1, 255)}.{Random.Shared.Next(1, 255)}" : string.Empty,
                RoomName = roomName,
                RoomAddress = roomAddress,
                URI = "sip:" + roomAddress,
                Username = isCisco ? "admin" : string.Empty,
                Password = isCisco ? PasswordGenerator.GenerateRandomPassword() : string.Empty,
                MacroMeetingsAPIPassword = isCisco ? PasswordGenerator.GenerateRandomPassword() : string.Empty,
                SoftwareVersion = isCisco ? RandomCiscoSoftwareVersion() : RandomPolySoftwareVersion(),
                SerialNumber = $"DEV-{batchId}-{number:D4}-{Random.Shared.Next(1000, 9999)}",
                DialOption = isCisco ? "1" : "4",
                ConnectivityType = VideoSystemConnectivityType.Internet,
                Connected = false,
                Aliases = new List<string> { "alias-" + deviceIdentity + "@example.test" },
                Capability = new VideoSystemCapabilityViewModel
                {
                    DHCP = isCisco ? RandomBoolOrNull() : null,
                    PeopleCount = isCisco ? RandomBoolOrNull() : null
                },
                VideosystemMacros = new VideosystemMacros
                {
                    InRoomBooking = Random.Shared.Next(0, 2) == 0,
                    AutoDial = Random.Shared.Next(0, 2) == 0,
                    ConnectControl = isCisco && Random.Shared.Next(0, 2) == 0
                },
                ConnectivityPreferences = new List<ConnectivityType> { ConnectivityType.Broadband, ConnectivityType.Internet, ConnectivityType.IPSTAR, ConnectivityType.IPSTAR2 },
                TemplateId = "default",
            };

            // PolyOptions is set only on non-Cisco records.
            if (!isCisco)
            {
                videoSystem.PolyOptions = new PolyOptions
                {
                    HasTouchPanel = Random.Shared.Next(0, 2) == 0,
                    UseSSH = Random.Shared.Next(0, 2) == 0
                };
            }

            videoSystems.Add(videoSystem);
        }

        return videoSystems;
    }

    private static string RandomLocation()
    {
        string[] locations =
        {
            "Oslo", "Bergen", "Trondheim", "Stockholm", "London", "Austin", "Tokyo", "Berlin", "Porsgrunn", "Tverlandet"
        };

        // Next(Length) returns an index from 0 to Length - 1, so every entry can be picked.
        return locations[Random.Shared.Next(locations.Length)];
    }

    private static EndpointTypes RandomCiscoEndpointType()
    {
        EndpointTypes[] endpointTypes = { EndpointTypes.Cisco_Saas, EndpointTypes.Cisco_Desk };
        return endpointTypes[Random.Shared.Next(endpointTypes.Length)];
    }

    private static string RandomCiscoSoftwareVersion()
    {
        string[] versions = { "RoomOS 11.18", "RoomOS 11.17", "CE 9.15", "CE 9.14" };
        return versions[Random.Shared.Next(versions.Length)];
    }

    private static string RandomPolySoftwareVersion()
    {
        string[] versions = { "Poly VideoOS 4.2", "Poly VideoOS 4.1", "Poly UCS 7.3" };
        return versions[Random.Shared.Next(versions.Length)];
    }

    private static bool? RandomBoolOrNull()
    {
        // Next(0, 3) returns 0, 1 or 2 with equal chance, so null, true and false each come up
        // about a third of the time.
        return Random.Shared.Next(0, 3) switch
        {
            0 => null,
            1 => true,
            _ => false
        };
    }
}
