/*
 * Sends an already built Graph sendMail request body as a given mailbox. It posts the body to that
 * user's SendMail endpoint through the client held by MicrosoftGraphApiClient.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Graph.Users.Item.SendMail;

namespace DorviLia.Core.Integrations.Email;

public class GraphMailClientWrapper : IGraphMailClientWrapper

{
    private MicrosoftGraphApiClient _graphApiClient;

    public GraphMailClientWrapper( MicrosoftGraphApiClient graphApiClient )
    {
        _graphApiClient = graphApiClient;
    }

    public async Task SendMailPostAsync( string fromAddress, SendMailPostRequestBody sendRequest, CancellationToken cancellationToken = default )
    {
        // fromAddress becomes the Users[...] path segment, so the mail is sent as that mailbox.
        // Exceptions from the call reach the caller unchanged.
        await _graphApiClient.Client.Users[ fromAddress ].SendMail.PostAsync( sendRequest, cancellationToken: cancellationToken );
    }
}
