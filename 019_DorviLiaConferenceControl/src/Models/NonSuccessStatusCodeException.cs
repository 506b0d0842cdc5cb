/*
 * Exception for a failed HTTP request that keeps the status code; NotFound with "Not Found" gives
 * the message "Http request failed with status code 404 (Not Found)."
 */
using System.Net;
using System.Net.Http;

namespace DorviLia.ConferenceControl.Models
{
    public class NonSuccessStatusCodeException : HttpRequestException
    {
        public NonSuccessStatusCodeException(HttpStatusCode statusCode, string reasonPhrase)
            : base($"Http request failed with status code {(int)statusCode} ({reasonPhrase}).") =>
            StatusCode = statusCode;

        public HttpStatusCode StatusCode { get; }
    }
}
