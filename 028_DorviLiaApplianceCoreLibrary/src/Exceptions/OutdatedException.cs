/*
 * Declares an exception type that adds nothing to Exception.
 */
namespace DorviLia.Appliance.Core.Library.Exceptions;

public class OutdatedException : Exception
{
}
