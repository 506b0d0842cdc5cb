/*
 * Exception type for the launcher whose params overload formats its message with the current
 * culture, so "Port {0}" with 80 gives "Port 80".
 */
using System.Globalization;
namespace DorviLia.FC.GatewayLauncher.Helpers;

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
