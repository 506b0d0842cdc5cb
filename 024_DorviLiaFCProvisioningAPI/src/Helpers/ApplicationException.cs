/*
 * Defines an exception whose message can be a composite format string, filled from the arguments
 * using the current culture.
 */
using System.Globalization;

namespace DorviLia.FC.ProvisioningAPI.Helpers;

public class ApplicationException : Exception
{
    public ApplicationException()
    {
    }

    public ApplicationException(string message) : base(message)
    {
    }

    public ApplicationException(string message, params object[] args) 
        : base(String.Format(CultureInfo.CurrentCulture, message, args))
    {
    }
}
