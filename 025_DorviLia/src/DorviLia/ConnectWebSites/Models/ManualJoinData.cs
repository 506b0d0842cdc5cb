/*
 * Holds a meeting id, a password and a meeting type for a manual join; the alias points at the
 * core library's Basicmeetingtype namespace.
 */
using Basicmeetingtype = DorviLia.Appliance.Core.Library.Models.Core.Basicmeetingtype;

namespace DorviLia.ConnectWebSites.Models;

public class ManualJoinData
{
    public ManualJoinData(string id, string pass, Basicmeetingtype.BasicmeetingtypeEnum meetingType)
    {
        Id = id;
        Password = pass;
        MeetingType = meetingType;
    }

    public string Id { get; set; }

    public string Password { get; set; } 

    public Basicmeetingtype.BasicmeetingtypeEnum MeetingType { get; set; }
}
