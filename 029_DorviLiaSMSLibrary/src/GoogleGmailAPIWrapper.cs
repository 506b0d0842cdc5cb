using Google.Apis.Gmail.v1;
using Google.Apis.Gmail.v1.Data;
using Google.Apis.Requests;
using Microsoft.Extensions.Logging;
using MimeKit;
using DorviLia.Core.Integrations.GoogleCalendar;
using DorviLia.Core.Library.Log.ModernLog;
using System.Collections.Generic;
using System.IO;
using System.Net.Mail;
using System.Text;
using static Google.Apis.Requests.BatchRequest;
using static Google.Apis.Services.BaseClientService;
using static System.Net.Mime.MediaTypeNames;

namespace DorviLia.SMS.Library
{ 
    /// <summary>
    /// Sends mail through the Gmail API. The credential, application name and HTTP client factory
    /// come from GoogleApiWrapper. The default service is created once and reused. A scoped service
    /// is created per call.
    /// </summary>
    public class GoogleGmailAPIWrapper : GoogleApiWrapper
    {
        /// <summary>
        /// The Gmail API service used for operations (sending mail etc.)
        /// This is the service for the account configured in appsettings.json
        /// It does not have scope to modify system configurations.
        /// </summary>
        private GmailService? CurrentGmailService = null;
        private readonly ILogger? _logger = null;

        public GoogleGmailAPIWrapper(
            ILogger? logger, 
            string appname, 
            string actOnBehalfOfEmail, 
            string serviceaccountkeyjson, 
            System.Net.WebProxy? proxy = null) 
            : 
            base(logger, 
                appname, 
                actOnBehalfOfEmail, 
                serviceaccountkeyjson, 
                null, null, null,
                proxy: proxy)
        {
            _logger = logger;
                }

        public override string GetAPIVersion()
        {
            return "Google Gmail API v1";
        }

        /// <summary>
        /// This function gets a Gmail Service, based on the scope requested in the parameter.
        /// If it is empty, it defaults to the email address specified in the appsettings.json.
        /// </summary>
        /// <param name="scope"></param>
        /// <returns></returns>
        private GmailService GetGmailService(string scope = "")
        {
            // Only the exact empty string reuses the cached service. A null scope takes the else
            // branch. Any non-empty scope builds a new, uncached GmailService on every call.
            if (scope == "")
            {
                if (CurrentGmailService == null)
                {
                    // Initialize the Gmail service
                    this.CurrentGmailService = new GmailService(new Google.Apis.Services.BaseClientService.Initializer()
                    {
                        HttpClientInitializer = base.GetCredential(),
                        ApplicationName = ApplicationName,
                        HttpClientFactory = ClientFactory,
                    });

                    return CurrentGmailService;
                }
                else
                    return CurrentGmailService;
            }
            else
                return new GmailService(new Google.Apis.Services.BaseClientService.Initializer()
                {
                    HttpClientInitializer = GetCredential(scope),
                    ApplicationName = ApplicationName,
                    HttpClientFactory = ClientFactory,
                });
        }

        public Google.Apis.Gmail.v1.Data.Message CreateMessage(string subject, string body, List<string> toAddresses, string from_email, bool isBodyHtml = true, MailPriority priority = MailPriority.Normal)
        {
            //Creation of a Message that to the rest of the world looks like a (custom) SMTP mail being sent to somebody.
            MailMessage mail = new MailMessage();
            // MailAddress and To.Add throw FormatException on a malformed address. This method has
            // no try block, so the exception reaches the caller. The sender address is also the
            // only reply-to address.
            mail.From = new MailAddress(from_email);
            mail.ReplyToList.Add(from_email);
            mail.Subject = subject;
            mail.Body = body;
            mail.IsBodyHtml = isBodyHtml;
            mail.Priority = priority;

            // An empty list adds no To header, and the message is still built.
            foreach (string add in toAddresses)
            {
                mail.To.Add(add);
            }

            // MimeKit converts the System.Net.Mail message, including the priority headers, into a
            // MIME message that can be written out whole.
            var mimeMessage = MimeMessage.CreateFromMailMessage(mail);

            
            using (var memoryStream = new MemoryStream())
            using (var reader = new StreamReader(memoryStream))
            {
                mimeMessage.WriteTo(memoryStream);

                // Rewind after writing, or ReadToEnd starts at the end of the stream and returns
                // an empty string.
                memoryStream.Position = 0;
                string stringViaReader = reader.ReadToEnd();

                // Raw carries the complete message, headers and body, as one encoded string.
                return new Google.Apis.Gmail.v1.Data.Message
                {
                    Raw = Base64UrlEncode(stringViaReader)
                };
            }
        }

        string Base64UrlEncode(string input)
        {
            var encoded = System.Convert.ToBase64String(Encoding.UTF8.GetBytes(input));
            // Gmail's Raw field takes base64url text: '+' becomes '-', '/' becomes '_' and '='
            // padding is dropped. For example, the single byte "a" gives "YQ==", sent as "YQ". The
            // bytes 0xFB 0xFF give "+/8=", sent as "-_8".
            return encoded.Replace('+', '-').Replace('/', '_').Replace("=", "");
        }

        /// <summary>
        /// This function send a constructed EmailMessage to the recipients. 
        /// </summary>
        /// <param name="message"></param>
        public bool SendMail(Google.Apis.Gmail.v1.Data.Message message)
        {
            try
            {
                // The user id "me" names the account the credential authenticates as, so the mail
                // is sent from that mailbox.
                var request = GetGmailService().Users.Messages.Send(message, "me");
                // Execute blocks until the API answers and throws on an error response. The
                // response is not inspected, so true means only that no exception occurred.
                var response = request.Execute();
                return true;
            }
            catch (System.Exception ex)
            {
                // Every failure is logged and reduced to false, so callers cannot tell a bad
                // address from an API rejection.
                _logger.JalviviaError(ex, $"Error when running SendMail: {ex}");
                return false;
            }
        }

        /// <summary>
        /// This function send a constructed EmailMessage to the recipients, using the configured Gmail scope.
        /// This is to send tests.
        /// </summary>
        /// <param name="message"></param>
        public bool SendTestMail(Google.Apis.Gmail.v1.Data.Message message)
        {
            try
            {
                // Any exception here is caught below and turned into false. This includes one from
                // the scope lookup, from creating the credential or from the send itself.
                var request = GetGmailService(SkyConstants.KeyValueScopes["Gmail"]).Users.Messages.Send(message, "me");
                var response = request.Execute();
                return true;
            }
            catch (System.Exception ex)
            {
                _logger.JalviviaError(ex, $"Error when running SendMail: {ex}");
                return false;
            }
        }
    }
}
