/*
 * Holds a configuration step's name, status flags and a count. Count is a public field rather than
 * a property.
 */
namespace DorviLia.Config.Library.Models.V2;

public class ConfigurationStep
{
	public string Name { get; set; }
	public bool IsTested { get; set; }
	public bool IsComplete { get; set; }
	public bool ShouldShowNumber { get; set; }
	public int Count;
}
