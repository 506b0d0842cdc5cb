/*
 * Renders a Telerik card with a "Certificate info" header and a body listing certificate details.
 * BuildRenderTree builds the card shell and passes BuildBody as the body's RenderFragment, which
 * reads the current parameters each time the body renders. The cloud type and user principal name
 * lines appear only when they have values. Issuer, subject and the two validity dates are always
 * listed.
 */
using Microsoft.AspNetCore.Components.Rendering;
using DorviLia.Appliance.Core.Library.Connect.Certificates;
using DorviLia.ConfigV2.Helpers;
using DorviLia.Core.Integrations.MicrosoftGraph;

namespace DorviLia.ConfigV2.Components.Utils;

[Authorize(Policy = "ConfigAccess")]
public class CertInfo : ComponentBase
{
    /// <summary>
    /// Required both as a Blazor editor parameter and as a C# required member, because BuildBody
    /// reads its properties without a null check.
    /// </summary>
    [Parameter]
    [EditorRequired]
    public required CertificateInfo Certificate { get; set; }

    /// <summary>
    /// When null, the cloud type line is left out. Otherwise the value is turned into display text
    /// by MicrosoftCloudEnvironmentHelper.
    /// </summary>
    [Parameter]
    public GraphEnvironment? CloudEnvironment { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<TelerikCard>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<CardHeader>(2);
            card.AddAttribute(3, "ChildContent", (RenderFragment)(header => header.AddContent(4, "Certificate info")));
            card.CloseComponent();
            card.AddMarkupContent(5, "\n  ");
            card.OpenComponent<CardBody>(6);
            card.AddAttribute(7, "ChildContent", (RenderFragment)BuildBody);
            card.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void BuildBody(RenderTreeBuilder body)
    {
        body.OpenElement(8, "div");
        // The span wraps the label and its line break, so the whole line disappears when there is
        // no cloud environment.
        if (CloudEnvironment.HasValue)
        {
            body.OpenElement(9, "span");
            body.AddMarkupContent(10, "<strong>Microsoft cloud type</strong>: ");
            body.AddContent(11, MicrosoftCloudEnvironmentHelper.GetCloudEnvironmentLabel(CloudEnvironment.Value));
            body.AddMarkupContent(12, "<br>");
            body.CloseElement();
        }

        // A null or empty principal name omits the line entirely rather than showing an empty
        // label.
        if (!string.IsNullOrEmpty(Certificate.UserPrincipalName))
        {
            body.OpenElement(13, "span");
            body.AddMarkupContent(14, "<strong>User principal name</strong>: ");
            body.AddContent(15, Certificate.UserPrincipalName);
            body.AddMarkupContent(16, "<br>");
            body.CloseElement();
        }

        // Labels are added as raw markup, while certificate values go through AddContent, which
        // renders them as encoded text rather than HTML.
        body.AddMarkupContent(17, "<strong>Issuer</strong>: ");
        body.AddContent(18, Certificate.Issuer);
        body.AddMarkupContent(19, "<br>\n      ");
        body.AddMarkupContent(20, "<strong>Subject</strong>: ");
        body.AddContent(21, Certificate.Subject);
        body.AddMarkupContent(22, " <br>\n      ");
        body.AddMarkupContent(23, "<strong>Valid from</strong>: ");
        body.AddContent(24, Certificate.ValidFrom);
        body.AddMarkupContent(25, " <br>\n      ");
        body.AddMarkupContent(26, "<strong>Valid to</strong>: ");
        body.AddContent(27, Certificate.ValidTo);
        body.AddMarkupContent(28, "<br>");
        body.CloseElement();
    }
}
