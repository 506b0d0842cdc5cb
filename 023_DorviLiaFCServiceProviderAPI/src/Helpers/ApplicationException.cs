/*
 * The API's own exception type. The params overload formats the message with the current culture
 * before passing it to Exception.
 */
using System.Globalization;

namespace DorviLia.FC.ServiceProviderAPI.Helpers
{
    public class ApplicationException : Exception
    {
        public ApplicationException() { }
        public ApplicationException(string message) : base(message) { }
        /// <summary>
        /// The message is a format string, so literal braces in it must be doubled.
        /// </summary>
        public ApplicationException(string message, params object[] args)
           : base(String.Format(CultureInfo.CurrentCulture, message, args))
        {
        }
    }
}
