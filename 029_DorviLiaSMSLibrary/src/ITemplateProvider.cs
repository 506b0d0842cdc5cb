/*
 * Returns template text for a name, such as an HTML file name.
 */
namespace DorviLia.SMS.Library
{
	public interface ITemplateProvider
	{
		string GetTemplate(string templateName);
	}
}
