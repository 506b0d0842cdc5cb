/*
 * Result of a REST call: success flag, body, status code, headers and error text, defaulting to an
 * empty body and InternalServerError.
 */
using System.Collections.Generic;
using System.Net;

namespace DorviLia.Core.Library.REST;

public class RestResponse
{
    private bool _isSuccess;

    /// <summary>
    /// Reads the same flag as IsSuccess; its setter discards the value.
    /// </summary>
    [Obsolete("seriously??? .. its a type.. why wasnt this fixed once spotted!!!")]
    public bool IsSucess
    {
        get { return _isSuccess; }
        private set { }
    }

    public bool IsSuccess
    {
        get { return _isSuccess; }
        set { _isSuccess = value; }
    } 
     

    public string Body = string.Empty;
    public HttpStatusCode ResponseCode = HttpStatusCode.InternalServerError;
    public Dictionary<string, string> Headers = new Dictionary<string, string>();
    public string ErrorMessage = string.Empty;
}
