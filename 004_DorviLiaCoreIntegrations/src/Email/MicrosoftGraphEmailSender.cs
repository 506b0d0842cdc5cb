/*
 * Turns plain email fields into a Microsoft Graph message and hands it to IGraphMailClientWrapper,
 * which posts it as the sender's mailbox. The body is always marked as HTML, and the message has
 * exactly one To recipient. Any failure from the send is rethrown as a generic Exception whose
 * text includes the inner message, with the original kept as InnerException.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Graph.Models;
using Microsoft.Graph.Users.Item.SendMail;
using System.Threading;

namespace DorviLia.Core.Integrations.Email;

public class MicrosoftGraphEmailSender : IEmailSender
{
    private IGraphMailClientWrapper _client;

    public MicrosoftGraphEmailSender( IGraphMailClientWrapper client )
    {
        _client = client;
    }

    public async Task SendMail( string toAddress, string subject, string body, string fromAddress, CancellationToken cancellationToken = default )
    {
        // The content type is fixed to HTML, so a plain-text body passed in is rendered as HTML.
        var message = new Message
        {
            Subject = subject,
            Body = new ItemBody
            {
                ContentType = BodyType.Html,
                Content = body,
            },
            ToRecipients = new List<Recipient>( 1 )
            {
                new()
                {
                    EmailAddress = new EmailAddress
                    {
                        Address = toAddress                        
                    }
                }
            },
        };

        var sendRequest = new SendMailPostRequestBody
        {
            Message = message
        };

        try
        {
            await _client.SendMailPostAsync( fromAddress, sendRequest, cancellationToken );
        }
        catch ( System.Exception ex )
        {
            // Wrapping replaces the specific exception type, including OperationCanceledException
            // on cancellation, so callers that need the cause must inspect InnerException.
            throw new System.Exception( "Failed with '" + ex.Message + "' when trying to send email via Microsoft Graph.", ex );
        }
    }
}
