/*
 * Sends a message to a list of addresses, with an HTML body and normal priority by default.
 */
using System.Collections.Generic;
using System.Net.Mail;

namespace DorviLia.SMS.Library
{
	public interface IMessageManager
	{
		void SendMessage(string subject, string body, List<string> toAddresses, bool isBodyHtml = true, MailPriority priority = MailPriority.Normal);
	}
}
