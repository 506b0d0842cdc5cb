/*
 * Plain data classes describing a deployment: its software and image versions, licensed and active
 * room counts, license options, the video systems found and the enabled integrations. Video
 * systems and integrations are each their own small class and are held in lists.
 */
using System.Collections.Generic;

namespace DorviLia.Appliance.Core.Library.Models.StatisticalData;
public class DeploymentMetrics
{
  public string SoftwareVersion { get; set; }
  public string ImageBaseVersion { get; set; }
  public string ImageDeploymentType { get; set; }
  public int NumberOfRoomsInLicense { get; set; }
  public int ActiveRooms { get; set; }
  public int VmrAddress { get; set; }
  public int IvrDomain { get; set; }
  public string LicenseOptions { get; set; }
  public List<VideoSystemMetrics> VideoSystems { get; set; }
  public List<ConnectionInfoMinimal> EnabledIntegrations { get; set; }
}

public class VideoSystemMetrics
{
  public string SoftwareType { get; set; }
  public string SoftwareVersion { get; set; }
  public string Manufacturer { get; set; }
}

public class ConnectionInfoMinimal
{
  public string ConnectionType { get; set; }
  public List<string> ApiIntegrations { get; set; }
}
