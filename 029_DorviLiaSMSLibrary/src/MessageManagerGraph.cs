/*
 * Sends email through Microsoft Graph as the configured act-on-behalf mailbox. It uses a
 * MicrosoftGraphApiClient that the constructor builds once from the client id, tenant, decrypted
 * secret, calendar proxy, and API and auth URLs. The public synchronous SendMessage blocks on
 * SendMessageAsync, which checks that the mailbox is set, builds the Graph Message and posts it to
 * that user's sendMail endpoint.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Graph.Models;
using Microsoft.Graph.Users.Item.SendMail;
using Microsoft.Identity.Client;
using Microsoft.Kiota.Abstractions.Authentication;
using Microsoft.Kiota.Http.HttpClientLibrary;
using Microsoft.Kiota.Http.HttpClientLibrary.Middleware.Options;
using Microsoft.Kiota.Serialization.Json;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Models.Join;
using DorviLia.Core.Integrations;
using DorviLia.Core.Library.Log.ModernLog;
using System.Net.Mail;

namespace DorviLia.SMS.Library
{
    public class MessageManagerGraph : IMessageManager
    {
        readonly ApplicationSettings _appSettings;
        readonly ILogger<MessageManagerGraph> _logger;

        MicrosoftGraphApiClient Client { get; }

        public MessageManagerGraph(ApplicationSettings appSettings, ILogger<MessageManagerGraph> logger)
        {
            _appSettings = appSettings;
            _logger = logger;

            var proxy = WebProxyFactory.CreateWebProxyForCalendars(appSettings);

            Client = new MicrosoftGraphApiClient(
                _appSettings.GraphClientId,
                _appSettings.GraphTenantId,
                EncryptionHelper.tryDecrypt(_appSettings.GraphClientSecret),
                proxy,
                _appSettings.MicrosoftGraphApiUrl,
                _appSettings.MicrosoftGraphAuthUrl
                );
        }

        public void SendMessage(string subject, string body, List<string> toAddresses, bool isBodyHtml = true, MailPriority priority = MailPriority.Normal)
        {
            // GetAwaiter().GetResult() blocks the calling thread and rethrows the task's own
            // exception rather than an AggregateException.
            SendMessageAsync(subject, body, toAddresses, isBodyHtml, priority).GetAwaiter().GetResult();
        }

        Task SendMessageAsync(string subject, string body, List<string> toAddresses, bool isBodyHtml = true, MailPriority priority = MailPriority.Normal)
        {
            // The method is not async, so this exception is thrown straight from the call instead
            // of through the returned task; SendMessage surfaces it either way.
            if (string.IsNullOrEmpty(_appSettings.GraphActOnBehalfOfEmail)) {
                throw new Exception("Missing Graph Act On Behalf Of Email");
            }

            _logger.JalviviaInformation($"Email with subject '{subject}' sent to {string.Join(", ", toAddresses)}");
            // The body's content type follows isBodyHtml, and each address becomes one Recipient
            // with only an Address set.
            var message = new Message {
                Subject = subject,
                Body = new ItemBody {
                    Content = body,
                    ContentType = isBodyHtml ? BodyType.Html : BodyType.Text
                },
                ToRecipients = toAddresses.Select(x => new Recipient {
                    EmailAddress = new EmailAddress {
                        Address = x
                    }
                }).ToList()
            };
            // The post task is returned without being awaited, so its completion and any error are
            // observed by the caller.
            var rv = Client.Client.Users[_appSettings.GraphActOnBehalfOfEmail].SendMail.PostAsync(new SendMailPostRequestBody {
                Message = message,
            });
            return rv;
        }
    }
}
