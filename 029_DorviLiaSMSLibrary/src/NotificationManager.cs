/*
 * Emails the configured admin address about appliance events through the injected IMessageManager.
 * notifyAdmin checks the settings flag for the notification type and returns early if that flag is
 * off. It then returns if no admin address is set, and otherwise hands off to sendNotification.
 * sendNotification takes the subject from the type's enum description, builds an HTML body with
 * the server name, splits the address list and sends. It catches every exception, logs it and
 * returns its message as text.
 */
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library;
using DorviLia.Appliance.Core.Library.Models;
using DorviLia.Appliance.Core.Library.Models.Join;
using DorviLia.Core.Library.Log.ModernLog;
using System;
using System.Net;

namespace DorviLia.SMS.Library
{
    public class NotificationManager
    {
        readonly ILogger<NotificationManager> _logger;

        readonly IMessageManager _messageManager;

        readonly ApplicationSettings _appSettings;

        public NotificationManager(ILogger<NotificationManager> logger, IMessageManager messageManager, ApplicationSettings appSettings)
        {
            _logger = logger;
            _messageManager = messageManager;
            _appSettings = appSettings;

        }

        public void notifyAdmin(NotificationTypes notificationTypes, string message = "")
        {
            _logger.JalviviaDebug($"NotifyAdmin ({notificationTypes}): {message}");

            // Three types share NotifyEndpointConnectionError (ApplianceDown, BaseMachineDown,
            // BaseMachineError) and two share NotifyLicenseWarnings (SynergyExpired,
            // SynergyInvalid); NTPDown uses NotifyTimeDateProblems and ApplianceErrorRestarting
            // uses NotifySoftwareUpgrade. Any other type is never filtered and goes straight to
            // the address check.
            switch (notificationTypes)
            {
                case (NotificationTypes.ApplianceDown):
                    if (false == _appSettings.NotifyEndpointConnectionError)
                    {
                        var notify1Str = $"Ignoring notifyAdmin because SMS is configured not to send {Utility.GetEnumDescription(notificationTypes)} emails";
                        _logger.JalviviaDebug(notify1Str);
                        return;
                    }
                    break;

                case (NotificationTypes.NTPDown):
                    if (false == _appSettings.NotifyTimeDateProblems)
                    {
                        var notify2Str = $"Ignoring notifyAdmin because SMS is configured not to send {Utility.GetEnumDescription(notificationTypes)} emails";
                        _logger.JalviviaDebug(notify2Str);
                        return;
                    }
                    break;

                case (NotificationTypes.SynergyExpired):
                    if (false == _appSettings.NotifyLicenseWarnings)
                    {
                        var notify3Str = $"Ignoring notifyAdmin because SMS is configured not to send {Utility.GetEnumDescription(notificationTypes)} emails";
                        _logger.JalviviaDebug(notify3Str);
                        return;
                    }
                    break;

                case (NotificationTypes.ApplianceErrorRestarting):
                    if (false == _appSettings.NotifySoftwareUpgrade)
                    {
                        var notify4Str = $"Ignoring notifyAdmin because SMS is configured not to send {Utility.GetEnumDescription(notificationTypes)} emails";
                        _logger.JalviviaDebug(notify4Str);
                        return;
                    }
                    break;
                case NotificationTypes.BaseMachineDown:
                    if (false == _appSettings.NotifyEndpointConnectionError)
                    {
                        var notify5Str = $"Ignoring notifyAdmin because SMS is configured not to send {Utility.GetEnumDescription(notificationTypes)} emails";
                        _logger.JalviviaDebug(notify5Str);
                        return;
                    }
                    break;
                case NotificationTypes.BaseMachineError:
                    if (false == _appSettings.NotifyEndpointConnectionError)
                    {
                        var notify6Str = $"Ignoring notifyAdmin because SMS is configured not to send {Utility.GetEnumDescription(notificationTypes)} emails";
                        _logger.JalviviaDebug(notify6Str);
                        return;
                    }
                    break;
                case (NotificationTypes.SynergyInvalid):
                    if (false == _appSettings.NotifyLicenseWarnings)
                    {
                        var notify7Str = $"Ignoring notifyAdmin because SMS is configured not to send {Utility.GetEnumDescription(notificationTypes)} emails";
                        _logger.JalviviaDebug(notify7Str);
                        return;
                    }
                    break;

                default:
                    break;
            }

            // This check runs after the type filter, so a disabled type logs its own reason even
            // when no admin address exists.
            if (string.IsNullOrEmpty(_appSettings.AdminContactemail))
            {
                _logger.JalviviaDebug($"Ignoring notifyAdmin because admin contact email is not set");
                return;
            }

            var proxy = new WebProxy();
            if (_appSettings.ProxyServerConnectExchange)
            {
                proxy = new WebProxy(new Uri($"{_appSettings.ProxyServerAddress}:{_appSettings.ProxyServerPort}"));
                if (!string.IsNullOrWhiteSpace(_appSettings.ProxyServerUsername))
                {
                    proxy.Credentials = new NetworkCredential(_appSettings.ProxyServerUsername, EncryptionHelper.tryDecrypt(_appSettings.ProxyServerPassword));
                }
            }

            // The null-forgiving operator relies on the IsNullOrEmpty check above; the returned
            // status string is discarded, so a failed send shows only in the log.
            sendNotification(notificationTypes, _appSettings.AdminContactemail!, proxy, message);
        }

        /// <summary>
        /// Builds an HTML body ending in "&lt;br&gt;&lt;br&gt;Server Name: " plus the machine name,
        /// or "unknown" if reading the name throws. A non-blank message such as "Disk full" on host
        /// SMS01 gives "Disk full&lt;br&gt;&lt;br&gt;Server Name: SMS01". A blank message is
        /// preceded by the type's description and " - " instead.
        /// </summary>
        string GetBody(NotificationTypes notificationTypes, string message)
        {
            var messageBody = "";

            var subject = Utility.GetEnumDescription(notificationTypes);

            var serverName = "unknown";
            try
            {
                serverName = System.Environment.MachineName;
            }
            catch (Exception)
            {
            }

            if (string.IsNullOrWhiteSpace(message))
            {
                messageBody = $"{Utility.GetEnumDescription(notificationTypes)} - {message}<br><br>Server Name: {serverName}";
            }
            else
            {
                messageBody = $"{message}<br><br>Server Name: {serverName}";
            }

            return messageBody;
        }

        /// <summary>
        /// Sends the notification.
        /// </summary>
        /// <param name="notificationTypes">The notification types.</param>
        /// <param name="emailAddress">The email address.</param>
        /// <param name="proxy">The proxy.</param>
        /// <returns></returns>
        string sendNotification(NotificationTypes notificationTypes, string emailAddress, WebProxy proxy, string message = "")
        {
            try
            {
                var body = GetBody(notificationTypes, message);

                var subject = Utility.GetEnumDescription(notificationTypes);

                List<string> toAddresses = new List<string>();

                foreach (string address in emailAddress.Replace(",", ";").Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    toAddresses.Add(address.Trim());
                }

                // SendMessage is called with its defaults, so it requests an HTML body at normal
                // priority.
                _messageManager.SendMessage(subject, body, toAddresses);

                _logger.JalviviaInformation($"Email sent to {emailAddress}");
                return "Email sent";
            }
            catch (Exception ex)
            {
                // Every failure, including an exception from any provider's SendMessage, is logged
                // and turned into the return value instead of reaching notifyAdmin's caller.
                _logger.JalviviaError(ex, "NotificationManager.notifyAdmin");
                return ex.Message;
            }
        }
    }
}
