/*
 * Declares an empty class whose constructor does nothing and holds no state.
 */
namespace DorviLia.SMS.Library;

public class GatsbyLicenseChecker
{
    public GatsbyLicenseChecker()
	{

	}
}
