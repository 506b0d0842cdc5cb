/*
 * Copies the applied options of a BulkEditModel onto video systems in place; options with Apply
 * false leave the device untouched. Username and password change only for devices that pass
 * CanEditCredentials. Applying a manufacturer also resets the endpoint type to that manufacturer's
 * default. The enumerable overload applies the same model to each device in turn.
 */
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;

namespace DorviLia.ConfigV2.Components.VideoSystems.BulkEdit
{
    public static class BulkVideoSystemUpdater
    {
        /// <summary>
        /// Returns true only when Type equals "1", the device is not a Webex device and its
        /// endpoint type is not CavisionMTRoom.
        /// </summary>
        public static bool CanEditCredentials(VideoSystemVM videoSystem)
        {
            return videoSystem.Type == "1" 
                && !videoSystem.IsWebexDevice
                && videoSystem.EndpointType != EndpointTypes.CavisionMTRoom; // Username and password is not show for MT rooms;
        }

        public static void Apply(VideoSystemVM videoSystem, BulkEditModel bulkEditModel)
        {
            // This check runs before any manufacturer change below, so it uses the device's
            // current Type and EndpointType, not the new ones.
            if (CanEditCredentials(videoSystem))
            {
                if (bulkEditModel.Username.Apply)
                    videoSystem.Username = bulkEditModel.Username.Value;

                if (bulkEditModel.Password.Apply)
                    videoSystem.Password = bulkEditModel.Password.Value;
            }

            if (bulkEditModel.Enabled.Apply)
                videoSystem.Enabled = bulkEditModel.Enabled.Value;

            if (bulkEditModel.Manufacturer.Apply)
            {
                videoSystem.Type = bulkEditModel.Manufacturer.Value;
                // Overwrites any endpoint type chosen earlier for this device with the default for
                // the new manufacturer.
                videoSystem.EndpointType = VideoSystemManufacturerMapper.GetDefaultEndpointType(bulkEditModel.Manufacturer.Value);
            }

            // The macros object is created even when no macro option is applied, so the macro
            // assignments below need no null check. A device with null macros therefore gains an
            // empty object after any call.
            videoSystem.VideosystemMacros ??= new();
            if (bulkEditModel.ScreenSetup.Apply)
                videoSystem.DualScreenSetting = bulkEditModel.ScreenSetup.Value;

            if (bulkEditModel.ConnectivityPreferences.Apply)
                videoSystem.ConnectivityPreferences = bulkEditModel.ConnectivityPreferences.Value.ToList();


            if (bulkEditModel.JoinByIdMacro.Apply)
                videoSystem.VideosystemMacros.JoinById = bulkEditModel.JoinByIdMacro.Value;

            if (bulkEditModel.ConnectControlMacro.Apply)
                videoSystem.VideosystemMacros.ConnectControl = bulkEditModel.ConnectControlMacro.Value;

            if (bulkEditModel.GoMacro.Apply)
                videoSystem.VideosystemMacros.GoMacro = bulkEditModel.GoMacro.Value;

            if (bulkEditModel.LobbyAutoAdmit.Apply)
                videoSystem.LobbyEnabled = bulkEditModel.LobbyAutoAdmit.Value;

            if (bulkEditModel.JoinByIdPwdTeams.Apply)
                videoSystem.VideosystemMacros.JoinByIdPwdTeams = bulkEditModel.JoinByIdPwdTeams.Value;

            if(bulkEditModel.JoinByIdPwdGoogle.Apply)
                videoSystem.VideosystemMacros.JoinByIdPwdGoogle = bulkEditModel.JoinByIdPwdGoogle.Value;

            if (bulkEditModel.JoinByIdPwdZoom.Apply)
                videoSystem.VideosystemMacros.JoinByIdPwdZoom = bulkEditModel.JoinByIdPwdZoom.Value;


        }

        /// <summary>
        /// A lazy sequence is enumerated once; each device is changed in place in sequence order.
        /// </summary>
        public static void Apply(IEnumerable<VideoSystemVM> videoSystems, BulkEditModel bulkEditModel)
        {
            foreach (var videoSystem in videoSystems)
                Apply(videoSystem, bulkEditModel);
        }
    }

}
