/*
 * Sends one email over SMTP with the uploaded file attached, plus the HTML and parsed calendar
 * text as extra attachments when they are non-empty. The sender address, password and server name
 * are read from environment variables on every call.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Net.Mime;
using System.Threading.Tasks;

public class EmailService
{
    public async System.Threading.Tasks.Task SendEmailWithAttachmentAsync(
        string to,
        string subject,
        string htmlBody,
        string parsedIcsContent,
        string debugInfo,
        string uploadedFileName,
        byte[] uploadedFileBytes)
    {

            var sender = Environment.GetEnvironmentVariable("SENDER_EMAIL");
            var password = Environment.GetEnvironmentVariable("EMAIL_PASSWORD");
            var smtpServer = Environment.GetEnvironmentVariable("SMTP_SERVER");

            // Only the sender and password are checked, and missing values stop the call before
            // any client is created.
            if (string.IsNullOrEmpty(sender) || string.IsNullOrEmpty(password))
            {
                throw new InvalidOperationException("Email credentials are not set in environment variables.");
            }

            // The port is fixed at 587, and SSL is enabled for the connection.
            var smtpClient = new SmtpClient(smtpServer, 587)
            {
                Credentials = new NetworkCredential(sender, password),
                EnableSsl = true
            };

            try
            {
                // The debugInfo string becomes the plain-text message body, while htmlBody is not
                // used as the body.
                var mailMessage = new MailMessage(sender, to, subject, debugInfo);

                var uploadedFileStream = new MemoryStream(uploadedFileBytes);
                var uploadedAttachment = new Attachment(uploadedFileStream, uploadedFileName);
                mailMessage.Attachments.Add(uploadedAttachment);

                if (!string.IsNullOrEmpty(htmlBody))
                {
                    byte[] htmlBodyBytes = System.Text.Encoding.UTF8.GetBytes(htmlBody);
                    // The HTML is UTF-8 encoded and sent as a file named htmlBody.html.
                    var htmlAttachment = new Attachment(new MemoryStream(htmlBodyBytes), "htmlBody.html", "text/html");
                    mailMessage.Attachments.Add(htmlAttachment);
                }

                if (!string.IsNullOrEmpty(parsedIcsContent))
                {
                    byte[] icsContentBytes = System.Text.Encoding.UTF8.GetBytes(parsedIcsContent);
                    // The calendar text is likewise UTF-8 encoded and attached as icsContent.txt.
                    var icsAttachment = new Attachment(new MemoryStream(icsContentBytes), "icsContent.txt", "text/txt");
                    mailMessage.Attachments.Add(icsAttachment);
                }

                await smtpClient.SendMailAsync(mailMessage);
            }
            finally
            {
                // The client is disposed whether sending succeeds or throws.
                smtpClient.Dispose();
            }
    }
}
