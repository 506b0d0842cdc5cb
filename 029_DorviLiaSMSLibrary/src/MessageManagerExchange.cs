/*
 * Sends email through Exchange Web Services using one ExchangeService that the constructor builds
 * from ApplicationSettings: service-account credentials, the EWS URL and, when it has an address,
 * the calendar proxy. Construction fails unless the managed NTLM runtime switch is enabled, and
 * SendMessage blocks until the send finishes.
 */
using Microsoft.Exchange.WebServices.Data;
using Microsoft.Extensions.Logging;
using System.Net;
using System.Net.Mail;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Models;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.SMS.Library
{
    public class MessageManagerExchange : IMessageManager
    {
        readonly ILogger<MessageManagerExchange> _logger;

        private ExchangeService service;

        public MessageManagerExchange(ILogger<MessageManagerExchange> logger, ApplicationSettings appSettings)
        {
            _logger = logger;
            Initialize(appSettings);
        }

        private void Initialize(ApplicationSettings appSettings)
        {
            var proxy = WebProxyFactory.CreateWebProxyForCalendars(appSettings);

            service = new ExchangeService(ExchangeVersion.Exchange2013);

            service.Credentials = new WebCredentials(
                appSettings.EWSServiceAccountUsername,
                EncryptionHelper.tryDecrypt(appSettings.EWSServiceAccountPassword),
                appSettings.EWSDomain
            );
            // A proxy with no address is not assigned, so the service keeps its default proxy
            // behavior.
            if (proxy?.Address is not null) {
                service.WebProxy = proxy;
            }

            service.Url = new Uri(appSettings.EWSURL);

            // TryGetSwitch leaves isManagedNtlm false when the switch is absent, so a missing
            // switch throws here just as one set to false does.
            AppContext.TryGetSwitch("System.Net.Security.UseManagedNtlm", out var isManagedNtlm);
            if (isManagedNtlm == false)
            {
                throw new Exception("UseManagedNtlm is missing in the project file");
            }

        }

        public void SendMessage(string subject, string body, List<string> toAddresses, bool isBodyHtml = true, MailPriority priority = MailPriority.Normal)
        {
            EmailMessage mailMessage = new EmailMessage(service);

            foreach (var toAddress in toAddresses) {
                // An address that Add rejects is skipped silently, and the mail still goes to the
                // remaining recipients.
                try {
                    mailMessage.ToRecipients.Add(toAddress);
                } catch (Exception) { }
            }

            mailMessage.Subject = subject;
            mailMessage.Body = body;
            _logger.JalviviaInformation($"Email with subject '{subject}' sent to {string.Join(", ", toAddresses)}");
            // Wait() blocks the caller and rethrows a failed send wrapped in an
            // AggregateException.
            mailMessage.SendAndSaveCopy().Wait();
        }

    }
}
