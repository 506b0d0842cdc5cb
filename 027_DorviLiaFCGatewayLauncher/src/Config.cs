/*
 * Launcher settings: the BubbaSIP host and port, the broker image path, and the PAC file's folder
 * and full path.
 */
using DorviLia.Appliance.Core.Library;

namespace DorviLia.FC.GatewayLauncher;

public class Config
{
	public const string PAC_FILE_NAME = "proxy.pac";
	public string BubbaSIPhost { get; set; }
	public string BubbaSIPport { get; set; }
	public string BubbaBrokerPath { get; set; }

	/// <summary>
	/// Recomputed on every read, so it follows any later change to PacFilePath.
	/// </summary>
	public string PacFileFullpath => Path.Combine(PacFilePath, PAC_FILE_NAME);
	public string PacFilePath { get; set; } = FilepathsHelper.Get_configfolder_DORVILIA();

}
