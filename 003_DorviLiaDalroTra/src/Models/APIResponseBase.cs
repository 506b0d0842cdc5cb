using System.Net;

namespace DorviLia.DalroTra.Models;

/// <summary>
/// Base for the response models below, which add their payload beside StatusCode and ErrorMessage.
/// </summary>
public class APIResponseBase
{
    // Status code according to rfc9110
    public HttpStatusCode StatusCode;

    // Error message if status code is in the 400-599 range
    public string ErrorMessage;
}
