/*
 * Sends email through a Gmail API wrapper that acts on behalf of the configured Google address.
 * The wrapper exists only when a service-account file is configured. Without one, SendMessage logs
 * a warning and returns, so no mail is sent and no error reaches the caller.
 */
using System.Collections.Generic;
using System.Linq;
using Google.Apis.Gmail.v1;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Models;
using System.Net.Mail;
using System.Net.WebSockets;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.SMS.Library
{
    public class MessageManagerGoogle : IMessageManager
    {
        readonly ILogger<MessageManagerGoogle> _logger;
        readonly ApplicationSettings _appSettings;

        private readonly GoogleGmailAPIWrapper? _googleApi;

        public MessageManagerGoogle(ILogger<MessageManagerGoogle> logger, ApplicationSettings appSettings)
        {
            _logger = logger;
            _appSettings = appSettings;

            var proxy = WebProxyFactory.CreateWebProxyForCalendars(appSettings);

            // The file content goes through EncryptionHelper.tryDecrypt before use, and the
            // null-forgiving operator takes the act-on-behalf address as set.
            if (!string.IsNullOrEmpty(appSettings.GoogleServiceAccountFileContent))
            {
                _googleApi = new GoogleGmailAPIWrapper(
                    _logger,
                    "Synergy JOIN",
                    appSettings.GoogleServiceActOnBehalfOfEmail!,
                    EncryptionHelper.tryDecrypt(appSettings.GoogleServiceAccountFileContent),
                    proxy
                );
            }
        }

        public void SendMessage(string subject, string body, List<string> toAddresses, bool isBodyHtml = true, MailPriority priority = MailPriority.Normal)
        {
            if (_googleApi == null)
            {
                _logger.JalviviaWarning("Trying to send email with google user login flow, this is not currently supported");
                return;
            }
            _logger.JalviviaInformation($"Email with subject '{subject}' sent to {string.Join(", ", toAddresses)}");
            // The same act-on-behalf address is passed to CreateMessage as the sender, and the
            // HTML flag and priority are forwarded unchanged.
            _googleApi.SendMail(_googleApi.CreateMessage(subject, body, toAddresses, _appSettings.GoogleServiceActOnBehalfOfEmail!, isBodyHtml, priority));
        }
    }
}
