/*
 * Holds the email template that this preview component shows; only users who meet the ConfigAccess
 * policy can reach it.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using DorviLia.Config.Library.Models.V2;

namespace DorviLia.ConfigV2.Components.EmailTemplates
{
  [Authorize(Policy = "ConfigAccess")]
  public partial class EmailTemplatePreview : ComponentBase
  {
    [Parameter, EditorRequired]
    public EmailTemplate Template { get; set; } = new EmailTemplate();
  }
}
