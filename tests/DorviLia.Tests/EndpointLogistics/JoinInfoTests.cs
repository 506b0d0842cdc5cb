/*
 * Checks that JoinInfo.ParseJoinURL splits a meeting join URL into the chat info and the organizer
 * meeting info, and refuses other URLs with ArgumentException.
 */
using DorviLia.EndpointLogistics.BotManagement;
using Microsoft.Graph.Models;

namespace DorviLia.Tests.EndpointLogistics;

// 017's bot joins a Teams meeting with the chat and organizer that JoinInfo reads from the join URL.
public class JoinInfoTests
{
    [Fact]
    public void A_Teams_join_URL_gives_the_thread_message_organizer_and_tenant()
    {
        string url = "https://teams.microsoft.com/l/meetup-join/19%3ameeting_abc%40thread.v2/0?context=%7b%22Tid%22%3a%22tenant-1%22%2c%22Oid%22%3a%22user-2%22%7d";

        var (chatInfo, meetingInfo) = JoinInfo.ParseJoinURL(url);

        // The thread segment comes back percent-decoded, and the segment after it becomes the
        // message id.
        Assert.Equal("19:meeting_abc@thread.v2", chatInfo.ThreadId);
        Assert.Equal("0", chatInfo.MessageId);
        var organizer = Assert.IsType<OrganizerMeetingInfo>(meetingInfo).Organizer!.User!;
        Assert.Equal("user-2", organizer.Id);
        // The tenant is not a typed property; it is carried in the user's AdditionalData under
        // "tenantId".
        Assert.Equal("tenant-1", organizer.AdditionalData["tenantId"]);
    }

    [Fact]
    public void A_URL_that_is_not_a_Teams_join_link_is_refused()
    {
        Assert.Throws<ArgumentException>(() => JoinInfo.ParseJoinURL("https://example.com/meet/123"));
    }
}
