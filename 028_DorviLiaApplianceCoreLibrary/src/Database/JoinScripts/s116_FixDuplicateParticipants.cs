/*
 * Loads meeting JSON from synergyjoin.legacydbstructure and removes participants that repeat an
 * EmailAddress and invitees that repeat an Address, comparing without regard to case. Changed
 * meetings are written back with a new SHA-384 hash and with arrays of participant emails and
 * uniqueIds. The class implements IDbScript directly and runs once. An exception while loading or
 * looping is logged and swallowed, so the upgrade continues and the count of meetings fixed so far
 * is returned.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Dapper;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DorviLia.Core.Library.Log;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.Appliance.Core.Library.Database.JoinScripts;

public class s116_FixDuplicateParticipants : IDbScript
{
    public int Id => 116;
    public string Name => "s116_FixDuplicateParticipants";
    public string Hash => "";
    public string HashOld => "";
    public bool IsRepeatable => false;
    public DatabasetypeEnum Databasetype => DatabasetypeEnum.MainApplicationDB;

    private readonly ILogger<s116_FixDuplicateParticipants> _logger;
    /// <summary>
    /// One SHA384 instance is created per script object and reused for every meeting it hashes.
    /// </summary>
    private readonly SHA384 sha384 = SHA384.Create();
    private string getAllMeetingsScript = @"
        SELECT content
        FROM synergyjoin.legacydbstructure
        WHERE location = ''";

    /// <summary>
    /// The row is found by fullpath, and the content text is cast to jsonb on the server.
    /// </summary>
    private string updateMeetingScript = @"
        UPDATE synergyjoin.legacydbstructure
        SET
          content = @content::jsonb,
          modified = @modified,
          hash = @hash,
          participantemails = @participantemails,
          participantuniqueids = @participantuniqueids
        WHERE fullpath = @fullpath";

    public s116_FixDuplicateParticipants(ILogger<s116_FixDuplicateParticipants> logger)
    {
        this._logger = logger;
    }

    /// <summary>
    /// The count rises for every changed meeting, even when UpdateMeetingInDatabase skipped the
    /// write or caught its own failure.
    /// </summary>
    public int? Run(IDbConnection db)
    {
        var numberOfFixedMeetings = 0;
        try
        {
            var meetings = GetAllScheduledMeetings(db);
            if (meetings != null && meetings.Count > 0)
            {
                foreach (var meetingData in meetings)
                {
                    if (meetingData == null)
                    {
                        continue; // skip null meetings
                    }

                    var fixedMeeting = RemoveDuplicateParticipants(meetingData);
                    if (fixedMeeting != null)
                    {
                        UpdateMeetingInDatabase(db, fixedMeeting);
                        numberOfFixedMeetings++;
                    }
                }
            }
            else
            {
                _logger.JalviviaInformation("No meetings to fix in script");
            }
        }
        catch (Exception ex)
        {
            // An exception stops the remaining meetings but is not rethrown.
            _logger.JalviviaError(ex,"script s116_FixDuplicateParticipants failed. But will continue upgrade");
        }

        return numberOfFixedMeetings;
    }

    private List<JObject> GetAllScheduledMeetings(IDbConnection db)
    {
        // A null connection gives null, which Run reports as no meetings to fix.
        var meetings = db?.Query<string>(getAllMeetingsScript);
        if (meetings == null)
            return null;

        return meetings.Select(x => (JObject)JsonConvert.DeserializeObject(x)).ToList();
    }

    /// <summary>
    /// Removes duplicated participants (by EmailAddress) and duplicated invitees (by Address).
    /// Returns the meeting if it was modified, otherwise null.
    /// </summary>
    public JObject RemoveDuplicateParticipants(JObject meeting)
    {
        var participants = meeting["participants"]?.ToObject<List<JObject>>();
        var invitees = meeting["invitees"]?.ToObject<List<JObject>>();

        var participantEmails = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var inviteeAddresses = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var cleanedParticipants = new JArray();
        var cleanedInvitees = new JArray();

        bool participantsChanged = false;
        bool inviteesChanged = false;

        // ----- Clean participants -----
        if (participants != null && participants.Count > 0)
        {
            foreach (var participant in participants)
            {
                if (participant == null)
                    continue;

                // A participant without EmailAddress counts as "", so a second participant without
                // an email is dropped as a duplicate of the first.
                var email = participant?.Value<string>("EmailAddress") ?? "";
                if (participantEmails.Contains(email))
                {
                    participantsChanged = true;
                    _logger.JalviviaInformation(
                        $"Found duplicate participant {email} in meeting {meeting.Value<string>("MeetingTitle")}");
                    continue; // skip duplicate
                }
                participantEmails.Add(email);
                if (participant != null)
                {
                    cleanedParticipants.Add(participant);
                }
            }
        }

        // ----- Clean invitees -----
        if (invitees != null)
        {
            foreach (var invitee in invitees)
            {
                // Invitees without an Address are never treated as duplicates, and all of them are
                // kept.
                var address = invitee.Value<string>("Address");
                if (address != null && inviteeAddresses.Contains(address))
                {
                    inviteesChanged = true;
                    _logger.JalviviaInformation(
                        $"Found duplicate invitee {address} in meeting {meeting.Value<string>("MeetingTitle")}");
                    continue; // skip duplicate
                }
                if (address != null)
                {
                    inviteeAddresses.Add(address);
                }
                cleanedInvitees.Add(invitee);
            }
        }

        // Both arrays are replaced when either list changed. A meeting that had no "invitees" key
        // now gets an empty array, and null participant entries are dropped only here.
        if (participantsChanged || inviteesChanged)
        {
            meeting["participants"] = cleanedParticipants;
            meeting["invitees"] = cleanedInvitees;
            return meeting;
        }

        // Null tells Run that nothing changed, so no write happens.
        return null;
    }

    private void UpdateMeetingInDatabase(IDbConnection db, JObject meeting)
    {
        var serializedMeeting = JsonConvert.SerializeObject(meeting);
        if (!string.IsNullOrWhiteSpace(serializedMeeting))
        {
            // The hash is 48 bytes written as 96 uppercase hex characters; Replace removes the
            // dashes that BitConverter puts between bytes.
            var hash = BitConverter.ToString(sha384.ComputeHash(Encoding.UTF8.GetBytes(serializedMeeting)))
                .Replace("-", "");
            // A missing Filename gives the path "databases/", which matches only a row stored
            // under exactly that path.
            var fileLocation = "databases/" + meeting?.Value<string>("Filename");

            var participants = meeting?["participants"];
            // A meeting with no participants is not written, even if its invitees changed.
            if (participants != null && participants.Any())
            {
                try
                {
                    var participantEmails = participants.Select(p => p.Value<string>("EmailAddress")).ToList();
                    // Both lists follow participant order, and a missing key gives a null element.
                    var uniqueIds = participants.Select(p => p.Value<string>("uniqueId"))?.ToList();

                    db.Execute(updateMeetingScript, new
                    {
                        fullpath = fileLocation,
                        content = serializedMeeting,
                        modified = DateTime.UtcNow,
                        hash = hash,
                        participantemails = participantEmails,
                        participantuniqueids = uniqueIds
                    });
                }
                catch (Exception ex)
                {
                    // The failing meeting's JSON is attached to the exception before logging. The
                    // exception is not rethrown, so Run goes on to the next meeting.
                    ex.AddData_withUniqueKey("content", serializedMeeting);
                    _logger.JalviviaError(ex, "Failed on UpdateMeetingInDatabase");
                }
            }
        }
    }
}
