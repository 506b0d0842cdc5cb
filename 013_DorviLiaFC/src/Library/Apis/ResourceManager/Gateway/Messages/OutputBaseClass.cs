/*
 * Holds the header shared by gateway response messages; the constructor sets both version fields,
 * and subclasses fill in the status code, name and description.
 */
namespace DorviLia.FC.Library.Apis.ResourceManager.Gateway.Messages;

public class OutputBaseClass
{
	public OutputHeaderClass Header { get; set; }

	public class OutputHeaderClass
	{
		public string RequestedVersion { get; set; }
		public string VersionNumber { get; set; }
		public int StatusCode { get; set; }
		public string StatusName { get; set; }
		public string? StatusDescription { get; set; }
	}

	public OutputBaseClass(string versionnumber, string? requestedVersion = null)
	{
		Header = new OutputHeaderClass
		{
			VersionNumber = versionnumber,
			RequestedVersion = requestedVersion
		};
	}
}
