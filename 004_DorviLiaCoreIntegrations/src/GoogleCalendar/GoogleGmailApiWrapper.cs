/*
 * Sends mail through the Gmail API, using the base wrapper for authentication. CreateMessage
 * builds a System.Net.Mail message, converts it to MIME with MimeKit, and stores the serialized
 * MIME text, base64url-encoded, in a Gmail Message's Raw field. SendMail or SendTestMail then send
 * that message as the authenticated user, blocking until the request finishes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Google.Apis.Gmail.v1;
using Google.Apis.Gmail.v1.Data;
using Google.Apis.Http;
using MimeKit;
using System.Net.Mail;
using System.Net;
using Microsoft.Extensions.Logging;

namespace DorviLia.Core.Integrations.GoogleCalendar;

public class GoogleGmailApiWrapper : GoogleApiWrapper
{

    public GoogleGmailApiWrapper(ILogger logger, string actOnBehalfOf, string serviceAccountKeyFileJson, string clientId, string clientSecret, string userAccountRefreshToken, WebProxy proxy = null)
        : base(logger, "Synergy JOIN", actOnBehalfOf, serviceAccountKeyFileJson, clientId, clientSecret, userAccountRefreshToken, proxy)
    {
    }

    private GmailService GetGmailService(string scope = null)
    {
        return new GmailService(GetInitializer(scope));
    }

    /// <summary>
    /// fromEmail is both the sender and the only Reply-To address. A malformed address throws while
    /// the message is being built.
    /// </summary>
    public Message CreateMessage(string subject, string body, List<string> toAddresses, string fromEmail, bool isBodyHtml = true, MailPriority priority = MailPriority.Normal)
    {
        MailMessage message = new MailMessage();
        message.From = new MailAddress(fromEmail);
        message.ReplyToList.Add(fromEmail);
        message.Subject = subject;
        message.Body = body;
        message.IsBodyHtml = isBodyHtml;
        message.Priority = priority;
        
        foreach (var address in toAddresses)
        {
            // MailAddressCollection.Add parses its string, so one entry may hold several
            // comma-separated addresses.
            message.To.Add(address);
        }
        
        // MimeKit.MimeMessage contains the MIME headers and content that can be sent via SMTP, or saved to a Maildir folder, etc
        MimeMessage mimeMessage = MimeMessage.CreateFromMailMessage(message);

        using var stream = new MemoryStream();
        using StreamReader reader = new StreamReader(stream);
        mimeMessage.WriteTo(stream);
        // Rewinds the stream so the reader starts at the beginning of the MIME text just written.
        stream.Position = 0;
        return new Message { Raw = Base64UrlEncode(reader.ReadToEnd()) };
    }

    /// <summary>
    /// Gmail's Raw field takes base64url, so '+' and '/' become '-' and '_' and the '=' padding is
    /// dropped; for example, "+/8=" becomes "-_8".
    /// </summary>
    private string Base64UrlEncode(string input)
    {
        return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(input))
            .Replace('+', '-')
            .Replace('/', '_')
            .Replace("=", "");
    }
    public void SendMail(Message message)
    {
        // "me" means the authenticated account: the impersonated actOnBehalfOf user or the owner
        // of the refresh token. In service-account mode the default scopes are requested.
        var request = GetGmailService().Users.Messages.Send(message, "me");
        request.Execute();
    }

    public void SendTestMail(Message message)
    {
        // Asks only for the Gmail send scope, so a service account needs just that scope
        // delegated. User credentials ignore the argument.
        var request = GetGmailService(GmailService.Scope.GmailSend).Users.Messages.Send(message, "me");
        request.Execute();
    }

    
}
