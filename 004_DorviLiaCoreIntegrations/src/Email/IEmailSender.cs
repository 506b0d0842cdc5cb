/*
 * Contract for sending one email, with a subject and body, from a given address to one recipient.
 */
using System.Threading;
using System.Threading.Tasks;

namespace DorviLia.Core.Integrations.Email;

public interface IEmailSender
{
    public Task SendMail(string toAddress, string subject, string body, string fromAddress, CancellationToken cancellationToken = default);
}
