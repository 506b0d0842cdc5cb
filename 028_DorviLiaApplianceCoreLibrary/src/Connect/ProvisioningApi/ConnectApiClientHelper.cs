/*
 * Turns a failed CONNECT response into a thrown exception; the method never returns normally. It
 * reads the body as an RFC 7807 problem-details JSON object and, when a detail is present, maps
 * the title to the matching .NET exception type so callers can catch specific failures.
 */
using System.ComponentModel.DataAnnotations;
using System.Net;
using Newtonsoft.Json;

namespace DorviLia.Appliance.Core.Library.Connect.ProvisioningApi;

public static class ConnectApiClientHelper
{
    public static void RaiseExceptionWithDetailedInformation(HttpStatusCode statusCode, string responseString)
    {
        // Blank body: the status code is the only information left, so it goes into the message.
        if (string.IsNullOrWhiteSpace(responseString))
        {
            throw new Exception("Empty response from server, status: " + statusCode);
        }

        Dictionary<string, object> errorStructure;
        try
        {
            errorStructure = JsonConvert.DeserializeObject<Dictionary<string, object>>(responseString);
        }
        catch (JsonException)
        {
            // A body that is not a JSON object, such as plain text or an HTML error page, is
            // thrown verbatim as the message.
            throw new Exception(responseString);
        }

        // https://datatracker.ietf.org/doc/html/rfc7807#section-3.1
        // title: A short, human-readable summary of the problem type. It SHOULD NOT change from occurrence to occurrence of the problem, except for purposes of localization (e.g., using proactive content negotiation; see [RFC7231], Section 3.4).
        var title = errorStructure.ContainsKey("title") ? errorStructure["title"]?.ToString() : null;

        // detail: A human-readable explanation specific to this occurrence of the problem.
        var detail = errorStructure.ContainsKey("detail") ? errorStructure["detail"]?.ToString() : null;

        // NON STANDARD RESPONSE KEY
        var parameterName = errorStructure.ContainsKey("parameterName") ? errorStructure["parameterName"]?.ToString() : null;
        // Without a detail the title alone is not used; the whole raw body is thrown at the end
        // instead.
        if (string.IsNullOrWhiteSpace(detail) == false)
        {
            switch (title)
            {
                case "ArgumentNullException":
                    // ArgumentNullException takes the parameter name first and the message second,
                    // the reverse of ArgumentException.
                    throw new ArgumentNullException(parameterName, detail);
                case "ArgumentException":
                    if (!string.IsNullOrEmpty(parameterName))
                    {
                        throw new ArgumentException(detail, parameterName);
                    }

                    throw new ArgumentException(detail);
                case "UnauthorizedAccessException":
                    throw new UnauthorizedAccessException(detail);
                case "ValidationException":
                    throw new ValidationException(detail);
                case "FileNotFoundException":
                    throw new FileNotFoundException(detail);
                case "InvalidOperationException":
                    throw new InvalidOperationException(detail);
                case "NotSupportedException":
                    throw new NotSupportedException(detail);
                default:
                    // Example: title Conflict with detail Slot taken gives Server error
                    // (Conflict): Slot taken.
                    throw new Exception($"Server error ({title}): {detail}");
            }
        }

        throw new Exception(responseString);
    }
}
