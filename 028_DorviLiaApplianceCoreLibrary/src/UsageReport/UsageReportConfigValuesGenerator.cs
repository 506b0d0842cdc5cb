using System;
using System.Collections.Generic;
using System.Linq;
using DorviLia.Appliance.Core.Library.Config;
using DorviLia.Appliance.Core.Library.Config.Models;
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;
using SotDebookingPolicyViewModel = DorviLia.Config.Library.Models.ViewModels.SotDebookingPolicyViewModel;

namespace DorviLia.Appliance.Core.Library.UsageReport;
public class UsageReportConfigValuesGenerator
{
    private IConfigReader _configReader;
    public UsageReportConfigValuesGenerator(IConfigReader configReader) 
    {
        _configReader = configReader;
    }
    public List<UsageTracker.UsageTrackerValue> Generate() 
    {
        var result = new List<UsageTracker.UsageTrackerValue>();
        var config = _configReader.GetConfigDirect();
        var connections = (config.GetSingleConfiguration<List<Connection>>(ConfigIds.Connections)?.Where(x => x.Enabled).ToList())
        ?? new List<Connection>();

        result.AddRange(GetCalendarValues(config, connections));
        result.AddRange(GetVmrPoolValues(config));
        result.AddRange(GetVideoSystemValues(config));
        result.AddRange(GetIntegrationValues(connections));
        result.AddRange(GetUnbookPolicyValues(config));
        result.AddRange(GetNotificationValues(config));
        result.AddRange(GetAdvancedValues(config));
        result.Add(new UsageTracker.UsageTrackerBoolean("config.phonebook", config.GetSingleConfiguration<bool>(ConfigIds.General_Settings_Enable_Phonebook)));

        return result;
    }

    private IEnumerable<UsageTracker.UsageTrackerValue> GetAdvancedValues(ChangedConfigurationSet config)
    {
        var advancedKeyValues = (config.GetSingleConfiguration<List<AdvancedconfigItem>>(ConfigIds.General_Settings_Key_value_pairs) ?? new List<AdvancedconfigItem>());
        var roomKeys = advancedKeyValues.Where(x => x.Id.Contains('@'));

        foreach (var groupedItems in roomKeys.GroupBy(x => x.Id.ToLower().Split('.').Last()))
        {
            yield return new UsageTracker.UsageTrackerInteger($"config.advancedkey.room.{groupedItems.Key}.count", groupedItems.Count());
        }

        //Print non secret keys
        foreach (var regularItem in advancedKeyValues.Except(roomKeys))
        {
            if(!regularItem.Id.ToLower().Contains("secret"))
            {
                yield return new UsageTracker.UsageTrackerString($"config.advancedkey.{regularItem.Id.ToLower()}", regularItem.Name);
            }
        }
    }

    private IEnumerable<UsageTracker.UsageTrackerValue> GetNotificationValues(ChangedConfigurationSet config)
    {
        yield return new UsageTracker.UsageTrackerBoolean("config.notification.rejectedforwardedmeetings", config.GetSingleConfiguration<bool>(ConfigIds.Join_ForwardedMeetingNotifications));
        yield return new UsageTracker.UsageTrackerBoolean("config.notification.acceptedforwardedmeetings", config.GetSingleConfiguration<bool>(ConfigIds.Join_AcceptedForwardedMeetingNotifications));
        yield return new UsageTracker.UsageTrackerBoolean("config.notification.incompatiblemeetings", config.GetSingleConfiguration<bool>(ConfigIds.Join_IncompatibleMeetingroomNotifications));
    }

    private IEnumerable<UsageTracker.UsageTrackerValue> GetUnbookPolicyValues(ChangedConfigurationSet config)
    {
        var policies = config.GetSingleConfiguration<List<SotDebookingPolicyViewModel>>(ConfigIds.JoinPolicies)?.Where(x => x.enabled) ?? Array.Empty<SotDebookingPolicyViewModel>();
        yield return new UsageTracker.UsageTrackerBoolean("config.unbookingpolicy.enabled", policies.Any());
        if(policies.Any())
        {
            yield return new UsageTracker.UsageTrackerBoolean("config.unbookingpolicy.warning", policies.Any(x => x.sendUnbookWarningToOrganizer));
            yield return new UsageTracker.UsageTrackerBoolean("config.unbookingpolicy.unbook", policies.Any(x => x.debookUnusedRooms));
        }
    }

    private IEnumerable<UsageTracker.UsageTrackerValue> GetCalendarValues(ChangedConfigurationSet config, IEnumerable<Connection> connections)
    {
        var rooms = config.GetSingleConfiguration<List<RoomsViewModel>>(ConfigIds.Rooms)?.Where(x => x.Enabled) ?? Array.Empty<RoomsViewModel>();
        var type = connections.FirstOrDefault(x => x.ApiIntegration.Contains(APIIntegration.CALENDAR))?.ConnectionType;

        string valueString = type switch
        {
            ConnectionType.GRAPH or ConnectionType.GRAPH_APPLICATION or ConnectionType.GRAPH_USER_ACCOUNT => "config.calendars.graph.count",
            ConnectionType.GOOGLE or ConnectionType.GOOGLE_USER_ACCOUNT => "config.calendars.google.count",
            ConnectionType.EWS => "config.calendars.ews.count",
            _ => ""
        };
        if (!string.IsNullOrEmpty(valueString)) { yield return new UsageTracker.UsageTrackerInteger(valueString, rooms.Count()); }
    }

    private IEnumerable<UsageTracker.UsageTrackerValue> GetVmrPoolValues(ChangedConfigurationSet config)
    {
        var vmrPools = (config.GetSingleConfiguration<List<VmrPoolViewModel>>(ConfigIds.VmrPools)) ?? new List<VmrPoolViewModel>();
        if(vmrPools.Any())
        {
            yield return new UsageTracker.UsageTrackerInteger("config.vmrpools.onetime.count", vmrPools.Count(x => x.Type == VmrPoolType.ONE_TIME_VMR));
            yield return new UsageTracker.UsageTrackerInteger("config.vmrpools.preprovisioned.count", vmrPools.Count(x => x.Type == VmrPoolType.PRE_PROVISIONED_VMR));
        }
    }
    private IEnumerable<UsageTracker.UsageTrackerValue> GetVideoSystemValues(ChangedConfigurationSet config)
    {
        var systems = config.GetSingleConfiguration<List<VideoSystemViewModel>>(ConfigIds.VideoSystems)?.Where(x => x.Enabled) ?? Array.Empty<VideoSystemViewModel>();
        return new UsageTracker.UsageTrackerValue[]
        {
            new UsageTracker.UsageTrackerInteger("config.videosystems.count", systems.Count()),
            new UsageTracker.UsageTrackerInteger("config.videosystems.cisco.count", systems.Count(x => x.EndpointType is EndpointTypes.CISCO_ROOMKITMINI or EndpointTypes.CEESMALL or EndpointTypes.C_Series_CE)),
            new UsageTracker.UsageTrackerInteger("config.videosystems.poly.count", systems.Count(x => x.EndpointType == EndpointTypes.PLCM)),
            new UsageTracker.UsageTrackerInteger("config.videosystems.webex.count", systems.Count(x => x.EndpointType == EndpointTypes.RoomOs)),
            new UsageTracker.UsageTrackerInteger("config.videosystems.sensors.count", systems.Count(x => x.PeopleCountTracking)),
            new UsageTracker.UsageTrackerInteger("config.videosystems.macros.autodial.count", systems.Count(x => x.VideosystemMacros?.AutoDial??false)),
            new UsageTracker.UsageTrackerInteger("config.videosystems.macros.inroombooking.count", systems.Count(x => x.VideosystemMacros?.InRoomBooking??false)),
        };
    }
    private IEnumerable<UsageTracker.UsageTrackerValue> GetIntegrationValues(IEnumerable<Connection> connections)
    {
        return new UsageTracker.UsageTrackerValue[]
        {
            new UsageTracker.UsageTrackerBoolean("config.integration.webex", connections.Any(x => x.ApiIntegration.Contains(APIIntegration.WEBEX))),
            new UsageTracker.UsageTrackerBoolean("config.integration.mcu", connections.Any(x => x.ApiIntegration.Contains(APIIntegration.VMR_PROVISIONING)))
        };
    }
}
