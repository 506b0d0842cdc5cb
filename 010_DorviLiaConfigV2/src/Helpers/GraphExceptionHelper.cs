/*
 * Turns any exception from calls to Microsoft Graph, HTTP, JSON parsing or sign-in into one short,
 * user-facing message. A single switch expression checks the exception's type first, and its
 * message text only after that. A type it does not know and a message with none of the listed
 * codes both end in a generic message that carries the original text.
 */
using System.Net.Http;
using System.Text.Json;
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Kiota.Abstractions;

namespace DorviLia.ConfigV2.Helpers
{
    public static class GraphExceptionHelper
    {
        /// <summary>
        /// Cases are tried from top to bottom. A ServiceException is matched by its status code
        /// before anything else. For example, a 502 matches no listed code, so the result is "Graph
        /// API error: " plus the inner exception's message, or "An unknown error occurred." when
        /// there is none.
        /// </summary>
        public static string GetFriendlyErrorMessage(Exception ex)
        {
            // The substring checks for sign-in error codes are reached only by exceptions that fit
            // none of the type patterns above them. The match is case-sensitive, and the code must
            // be followed by a colon.
            return ex switch
            {
                ServiceException graphEx => graphEx.ResponseStatusCode switch
                {
                    401 => "You are not authorized. Please sign in again.",
                    403 => "Access denied. You do not have permission to do this.",
                    404 => "The requested item could not be found.",
                    429 => "Too many requests. Please wait a moment and try again.",
                    400 => "Bad request. Please check your input and try again.",
                    500 => "The server encountered an error. Please try again later.",
                    503 => "The service is temporarily unavailable. Try again later.",
                    _ => $"Graph API error: {graphEx.InnerException?.Message ?? "An unknown error occurred."}"
                },
                HttpRequestException => "Network error. Please check your internet connection.",
                TaskCanceledException => "The request timed out. Please try again.",
                JsonException => "There was a problem interpreting the server response.",
                UnauthorizedAccessException => "You do not have the required permissions to perform this action.",
                { Message: not null } when ex.Message.Contains("AADSTS900023:") => "Tenant ID is not correct. Please provide a correct Tenant ID",
                { Message: not null } when ex.Message.Contains("AADSTS90002:") => "Tenant ID is not found. Please provide a correct Tenant ID",
                { Message: not null } when ex.Message.Contains("AADSTS700016:") => "Application with given ID was not found in the directory. Please provide correct Client ID",
                { Message: not null } when ex.Message.Contains("AADSTS7000215:") => "Invalid client secret is preventing authentication. Please provide a correct Client Secret",
                _ => $"An unexpected error occurred: {ex.Message}"
            };
        }
    }
}
