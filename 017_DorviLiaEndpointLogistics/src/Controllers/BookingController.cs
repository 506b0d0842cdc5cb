/*
 * Serves a JSON booking API that endpoints call by serial number to book an ad hoc meeting, search
 * cached participants and add attendees. Each action first checks the configured video systems,
 * then counts the call in the usage tracker, then hands the work to the booking client or the
 * participant cache. Failures are logged and returned as an empty BookingInfo, an empty list or
 * false instead of an error response.
 */
using Microsoft.AspNetCore.Mvc;
using DorviLia.EndpointLogistics.Models;
using DorviLia.EndpointLogistics.EndpointBookingMacro;
using DorviLia.Core.Library.Log.ModernLog;
using Microsoft.Extensions.Logging;
using Microsoft.Graph.Models;
using DorviLia.Appliance.Core.Library.UsageReport;

namespace DorviLia.EndpointLogistics.Controllers;

[ApiController]
[Route("api/EndpointInterface")]
[Produces("application/json")]
public class BookingController : ControllerBase
{
    private EndpointBookingClient _bookingClient;
    private readonly ILogger<BookingController> _logger;
    private ParticipantCache _participantCache;

    private ConfigModel _config;
    private readonly UsageTracker _usageTracker;

    public BookingController(ILogger<BookingController> logger, EndpointBookingClient bookingClient, ParticipantCache cache, 
        ConfigModel config, UsageTracker usageTracker)
    {
        _logger = logger;
        _config = config;
        _usageTracker = usageTracker;
        _participantCache = cache;
        _bookingClient = bookingClient;
    }

    [HttpGet("BookMeeting/{serialNumber}")]
    public async Task<BookingInfo> BookMeeting(string serialNumber, int bookingDuration)
    {
        // Checked before anything else, so a missing act-on-behalf-of address returns an empty
        // BookingInfo without counting usage.
        if (string.IsNullOrEmpty(_config.MacroActOnBehalfOfEmail))
        {
            _logger.JalviviaError("The act on behalf of email for the booking macro is missing");
            return new BookingInfo();
        }
        
        if (!IsKnownEndpoint(serialNumber))
        {
            return new BookingInfo();
        }
        
        // Counted only after both checks pass, so rejected requests leave the counter untouched.
        _usageTracker.UpdateCounterAndTimestamp("endpointlogistics.booking.bookmeeting");
        
        _logger.JalviviaInformation($"Trying to book meeting from endpoint with serial number {serialNumber} for {bookingDuration} minutes");
        try
        {
            // bookingDuration is bound from the query string. A missing value binds as 0 and is
            // passed on unchanged.
            var bookingInfo = await _bookingClient.BookMeeting(serialNumber, bookingDuration);
            _logger.JalviviaInformation($"Details of booking from endpoint with serial number {serialNumber} | Booking successful: {bookingInfo.BookingSuccessful}, Booking start: {bookingInfo.StartTime}, Booking end: {bookingInfo.EndTime}");
            return bookingInfo;
        }
        catch (Exception e)
        {
            _logger.JalviviaError(e, "An error occured while trying to book meeting from endpoint with serial number " + serialNumber);
        }

        // Reached only when the booking client throws.
        return new BookingInfo();
    }

    [HttpGet("GetUsers/{serialNumber}")]
    public List<ParticipantModel> GetUsers(string serialNumber, string searchString)
    {
        // Unlike IsKnownEndpoint, this match is case-sensitive and ignores the Enabled flag, so a
        // disabled system can still search users.
        if (_config.VideoSystems.FirstOrDefault(videosystem => videosystem.SerialNumber == serialNumber) is null)
        {
            return new List<ParticipantModel>();
        }
        _usageTracker.UpdateCounterAndTimestamp("endpointlogistics.booking.getusers");
        
        if (!string.IsNullOrEmpty(searchString))
        {
            _logger.JalviviaInformation("Searching for users from endpoint with serial number " + serialNumber + " with search string " + searchString);
        }
        else
        {
            _logger.JalviviaInformation("Searching for users from endpoint with serial number " + serialNumber + ". Search string is empty");    
        }

        try
        {
            var users = _participantCache.SearchForParticipants(searchString);
            // Results are capped at 25. A search with 40 hits returns the first 25, and one with
            // 10 hits returns all 10.
            if (users.Count < 25)
            {
                return users;
            }
            return users.GetRange(0, 25);
        }
        catch (Exception e)
        {
            _logger.JalviviaError(e, "Could not get users");
            return new List<ParticipantModel>();
        }
    }

    [HttpPost("AddParticipants/{serialNumber}")]
    public async Task<bool> AddParticipants(string serialNumber, [FromBody] List<ParticipantModel> participants)
    {
        if (string.IsNullOrEmpty(_config.MacroActOnBehalfOfEmail))
        {
            _logger.JalviviaError("The act on behalf of email for the booking macro is missing");
            return false;
        }
        
        if (!IsKnownEndpoint(serialNumber))
        {
            return false;
        }
        
        _usageTracker.UpdateCounterAndTimestamp("endpointlogistics.booking.addparticipants");
        
        _logger.JalviviaInformation("Adding participants to meeting from endpoint with serial number " + serialNumber);
        List<EmailAddress> emails = new List<EmailAddress>();
        try
        {
            // Name joins first and last name with no separator, so Ann and Lee become AnnLee. A
            // null participant list throws here, is caught, and ends as false.
            emails = participants.Select(participant => new EmailAddress()
            {
                Address = participant.Email, Name = participant.FirstName + participant.LastName
            }).ToList();
            // The client's result is returned as is. Only an exception maps to false.
            var added = await _bookingClient.AddParticipants(serialNumber, emails);
            return added;
        }
        catch (Exception e)
        {
            _logger.JalviviaError(e, "An error occured while adding participants to meeting from endpoint with serial number " + serialNumber);
            return false;
        }
    }
        
    /// <summary>
    /// Diagnostic endpoint that writes to the console and returns an empty response.
    /// </summary>
    [HttpGet("test")]
    public void test()
    {
        Console.WriteLine("test");
    }

    /// <summary>
    /// True only when the serial number is non-empty and matches an enabled configured system,
    /// ignoring case, so ab12 matches AB12.
    /// </summary>
    private bool IsKnownEndpoint(string serialNumber)
    {
        return !string.IsNullOrEmpty(serialNumber) && _config.VideoSystems.Any(videosystem =>
            videosystem.Enabled && string.Equals(videosystem.SerialNumber, serialNumber, StringComparison.OrdinalIgnoreCase));
    }
}
