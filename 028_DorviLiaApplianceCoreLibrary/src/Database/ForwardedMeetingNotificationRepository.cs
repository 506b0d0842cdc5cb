/*
 * Finds pairs of forwarded meeting and forwarding address that still need a notification. It saves
 * one notification row per meeting and recipient in telvaro.forwardedmeetingnotification. A saved
 * row removes that pair from later query results, whether its success flag is true or false.
 */
using Dapper;
using DorviLia.Appliance.Core.Library.Models;

namespace DorviLia.Appliance.Core.Library.Database
{
    public class ForwardedMeetingNotificationRepository
    {
        private readonly IDbConnectionFactory dbConnectionFactory;

        public ForwardedMeetingNotificationRepository(IDbConnectionFactory dbConnectionFactory)
        {
            this.dbConnectionFactory = dbConnectionFactory;
        }
        public List<MeetingIdEmailAddress> GetForwardedMeetingsDueForNotification(List<string> responses)
        {
            using var conn = dbConnectionFactory.GetDbConnection();
            // CROSS JOIN unnest gives one row per address in forwardedbyaddresses. The LEFT JOIN
            // with IS NULL keeps only pairs that have no notification row yet, limited to
            // forwarded meetings with a listed response that have not ended.
            var query = @"
                SELECT fm.*, fwdaddress as emailaddress FROM telvaro.forwardedmeeting fm
                CROSS JOIN unnest(fm.forwardedbyaddresses) fwdaddress
                LEFT JOIN telvaro.forwardedmeetingnotification fmn
                ON fm.id = fmn.forwardedmeetingid AND fmn.recipient = fwdaddress
                WHERE fm.wasforwarded = TRUE
                AND fm.response = ANY (@responses)
                AND fm.endtime > now()
                AND fmn.id IS NULL";
            // splitOn maps the columns before emailaddress to ForwardedMeeting, and that column to
            // the recipient string.
            return conn.Query<ForwardedMeeting, string, MeetingIdEmailAddress>(query, param: new { responses }, splitOn: "emailaddress", 
            map: (fm, em) =>  new MeetingIdEmailAddress { ForwardedMeeting = fm, ForwardedByAddress = em }).ToList();

        }

        public void SaveForwardedMeetingNotification(ForwardedMeetingNotification fmn)
        {
            using var conn = dbConnectionFactory.GetDbConnection();
            var q = @"
                    INSERT INTO telvaro.forwardedmeetingnotification (forwardedmeetingid, notificationtype, recipient, success, modified)
                    VALUES (@forwardedmeetingid, @notificationtype, @recipient, @success, now())";
            // The object's properties bind to the parameters by name; modified is taken from the
            // server clock.
            conn.Execute(q, fmn);
            
        }
    }
}
