/*
 * Posts a Graph sendMail request as a named mailbox. MicrosoftGraphEmailSender depends on this
 * interface instead of on the Graph client.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Graph.Users.Item.SendMail;

namespace DorviLia.Core.Integrations.Email;

public interface IGraphMailClientWrapper
{
    public Task SendMailPostAsync(string fromAddress, SendMailPostRequestBody sendRequest, CancellationToken cancellationToken = default);
}
