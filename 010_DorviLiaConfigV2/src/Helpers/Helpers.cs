using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Config.Models;
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using DorviLia.Appliance.Core.Library.Validation;
using DorviLia.Config.Library.Models.Connections;
using DorviLia.Config.Library.Models.V2;
using DorviLia.Core.Integrations;
using System.ComponentModel.DataAnnotations;

namespace DorviLia.ConfigV2.Helpers
{
    public static class VmrPoolHelper
    {
        /// <summary>
        /// Returns a display label for a pool type.
        /// </summary>
        /// <param name="type">Type of pool</param>
        /// <returns>String containing display label</returns>
        public static string GetTypeLabel(VmrPoolType type)
        {
            // Any value other than the two listed types yields an empty label.
            switch (type)
            {
                case VmrPoolType.OneTime:
                    return "One Time VMR";
                case VmrPoolType.PreProvisioned:
                    return "Pre Provisioned VMRs";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Prepares the pool collection for saving by assigning sequential display order,
        /// removing irrelevant sub-config per type, and ensuring only one default pool exists.
        /// </summary>
        /// <param name="pools">The pool collection to prepare.</param>
        public static List<VmrPoolViewModel> PrepareForSave(List<VmrPoolViewModel> pools)
        {
            // Edits go to the list DeepClone returns, and that list is what the caller gets back.
            List<VmrPoolViewModel> orderedPools = pools.DeepClone();
            for (int i = 0; i < orderedPools.Count; i++)
            {
                // Priority follows list position and starts at 1, so a grid of three pools gets 1,
                // 2 and 3.
                orderedPools[i].Priority = i + 1;

                // Only the sub-config that matches the pool type is kept; every type other than
                // OneTime counts as pre-provisioned.
                if (orderedPools[i].Type == VmrPoolType.OneTime)
                    orderedPools[i].PreProvisionedVmrs = null;
                else
                    orderedPools[i].OneTimeVmr = null;
            }

            // An empty list has no default to pick, and orderedPools[0] would throw.
            if (orderedPools.Count > 0)
            {
                // The first pool flagged Default wins; if none is flagged, the top pool becomes
                // the default, and every other pool is then unflagged by Id.
                VmrPoolViewModel defaultPool = orderedPools.FirstOrDefault(p => p.Default) ?? orderedPools[0];
                foreach (VmrPoolViewModel pool in orderedPools)
                    pool.Default = pool.Id == defaultPool.Id;
            }

            return orderedPools;
        }

        /// <summary>
        /// Validates a single pool before saving.
        /// </summary>
        /// <param name="pool">Pool to validate</param>
        /// <param name="mcus">Collection of MCU configurations</param>
        public static void ValidatePool(VmrPoolViewModel pool, IEnumerable<MCU> mcus)
        {
            // Annotation checks run first, so those errors are reported before the MCU checks.
            AnnotatedClassValidator.ValidateObject(pool);

            MCU? verificationMcu = mcus.FirstOrDefault(m => m.Id == pool.MCUid);

            // A pool whose MCUid matches no supplied MCU is rejected.
            if (verificationMcu == null)
            {
                throw new ValidationException("Select an MCU configured for VMR Provisioning.");
            }
            if (verificationMcu.ConnectionType == ConnectionType.Pexip)
            {
                // The location check applies only when the Pexip MCU lists locations; a null or
                // empty list lets any location through.
                if (verificationMcu.locations?.Count > 0 && !verificationMcu.locations.Contains(pool.DefaultDialOutLocation))
                {
                    throw new ValidationException("Select a default dial out location for the Pexip MCU.");
                }
            }
        }

        /// <summary>
        /// Clears pool references from rooms whose pool was deleted.
        /// </summary>
        /// <param name="rooms">Rooms with saved pool selections</param>
        /// <param name="pools">Pools currently in the grid</param>
        public static void ClearDeletedPoolReferences(List<RoomsViewModel> rooms, List<VmrPoolViewModel> pools)
        {
            HashSet<string> poolIds = pools.Select(p => p.Id).ToHashSet();
            // Rooms with no pool selected are left alone; only rooms pointing at an Id missing
            // from the grid are reset.
            foreach (RoomsViewModel room in rooms.Where(r => !string.IsNullOrEmpty(r.VmrPoolId) && !poolIds.Contains(r.VmrPoolId)))
                room.VmrPoolId = string.Empty;
        }
    }

    public class WebexResyncHelper
    {
        // The Webex device ID is used instead of the name to identify devices
        public static void Resync(List<VideoSystemVM> savedVideoSystems, List<VideoSystemVM> webexDevices)
        {
            // First say they are ALL good
            {
                // Every entry starts as Good so that only the checks below can mark it changed,
                // added or removed.
                foreach (var item in savedVideoSystems)
                {
                    item.VideoSystemStatus = VideoSystemStatus.Good;
                    item.VideoSystemStatusDescription = string.Empty;
                }
            }

            foreach (VideoSystemVM webexDevice in webexDevices)
            {
                // Matching is by WebexDeviceId; if saved entries share an Id, only the first is
                // compared and updated.
                VideoSystemVM? matchingDevice = savedVideoSystems.FirstOrDefault(x => x.WebexDeviceId == webexDevice.WebexDeviceId);
                if (matchingDevice != null)
                {
                    // A difference in any one of these four fields copies all four from Webex and
                    // flags the entry as changed.
                    if ((matchingDevice.WebexDeviceName != webexDevice.WebexDeviceName)
                        || (matchingDevice.IPAddress != webexDevice.IPAddress)
                        || (matchingDevice.WebexWorkspaceId != webexDevice.WebexWorkspaceId)
                        || (matchingDevice.URI != webexDevice.URI))
                    {
                        matchingDevice.VideoSystemStatus = VideoSystemStatus.SuccessButWasChanged;
                        matchingDevice.VideoSystemStatusDescription = StatusDescriptions.Changed;
                        matchingDevice.URI = webexDevice.URI;
                        matchingDevice.WebexDeviceName = webexDevice.WebexDeviceName;
                        matchingDevice.IPAddress = webexDevice.IPAddress;
                        matchingDevice.WebexWorkspaceId = webexDevice.WebexWorkspaceId;
                    }
                }
                else
                {
                    // The Webex device object itself is appended, so it is shared between both
                    // lists after this call.
                    webexDevice.VideoSystemStatus = VideoSystemStatus.SuccessJustAdd;
                    webexDevice.VideoSystemStatusDescription = StatusDescriptions.NewlyAdded;
                    webexDevice.SetDefaultValues();
                    savedVideoSystems.Add(webexDevice);
                }
            }

            // This pass includes the devices just appended, which are never flagged removed
            // because they come from webexDevices.
            foreach (VideoSystemVM videoSystem in savedVideoSystems)
            {
                // A saved entry whose Id is absent from the Webex list is kept but flagged
                // removed, replacing any earlier status.
                var removedDevice = !webexDevices.Any(x => x.WebexDeviceId == videoSystem.WebexDeviceId);

                if (removedDevice)
                {
                    videoSystem.VideoSystemStatus = VideoSystemStatus.DeviceIsNoLongerInWebex;
                    videoSystem.VideoSystemStatusDescription = StatusDescriptions.Removed;
                }
            }
        }
    }

    public class StatusDescriptions
    {
        public const string Removed = "The device was removed in Webex, and will not work.";
        public const string Changed = "The device was changed in Webex, and has been updated with the changes.";
        public const string NewlyAdded = "The device was aded in Webex, and was newly added to the grid";
    }


    /// <summary>
    /// Mock implementation of IEWSConnectionTestHelper for testing purposes.
    /// </summary>
    public class EWSConnectionTestHelperMock : IEWSConnectionTestHelper
    {
        private readonly bool _shouldReturnSuccess;

        /// <summary>
        /// With the default of true, every test reports success with empty error messages.
        /// </summary>
        public EWSConnectionTestHelperMock(bool shouldReturnSuccess = true)
        {
            _shouldReturnSuccess = shouldReturnSuccess;
        }

        public Task<ConnectionTestResult> TestEwsCredentials(EwsConnection ewsConnection)
        {
            // The result is already complete, so callers awaiting it never wait or see an
            // exception.
            return Task.FromResult(new ConnectionTestResult
            {
                ConnectionSuccess = _shouldReturnSuccess,
                ErrorMessage = _shouldReturnSuccess ? string.Empty : "Mock EWS connection failed",
                SimpleErrorMessage = _shouldReturnSuccess ? string.Empty : "Mock EWS connection failed"
            });
        }
    }
}
