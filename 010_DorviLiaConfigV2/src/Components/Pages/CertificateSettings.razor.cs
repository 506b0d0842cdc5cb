/*
 * Provides a settings page for pasting a PEM certificate, private key and optional pass phrase,
 * verifying them against a backend service, and saving and deploying the result. On load the saved
 * config supplies a working copy and a baseline copy of the certificate model. Edits change only
 * the working copy, and any edit clears the stored verification result. Verify attaches the
 * backend's result to the working copy; Save sends it with the config's freshness token and makes
 * the saved state the new baseline. Button states come from comparing the working copy with the
 * baseline and from the busy flags.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using DorviLia.Appliance.Core.Library.Config.Models;
using DorviLia.Appliance.Core.Library.ExtensionMethods;
using DorviLia.Appliance.Core.Library.Exceptions;
using DorviLia.Appliance.Core.Library.Models.JobSystem;
using DorviLia.ConfigV2.Components.Utils;
using DorviLia.Config.Library.Models.V2;
using DorviLia.Core.Library;
using DorviLia.Core.Library.Log.ModernLog;
using DorviLia.BlazorComponentLibrary.Components;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using Telerik.SvgIcons;

namespace DorviLia.ConfigV2.Components.Pages
{
  /// <summary>
  /// Access needs the named authorization policy. The page renders nothing editable unless the
  /// feature visibility service reports that on-prem features should be shown.
  /// </summary>
  [Authorize(Policy = "ConfigAccess")]
  [Route("certificatesettings")]
  [Layout(typeof(Layout.MainLayout))]
  public class CertificateSettings : ComponentBase
  {
    [CascadingParameter]
    Telerik.Blazor.DialogFactory Dialogs { get; set; }

    [Inject]
    private ISuiteCloudHelper SuiteCloudHelper { get; set; }

    [Inject]
    private DorviLia.ConfigV2.Services.ConfigV2FeatureVisibilityService FeatureVisibilityService { get; set; }
    [Inject] 
    private ILogger<CertificateSettings> Logger { get; set; }
    [Inject]
    private DorviLia.ConfigV2.Services.ICertificateBackendService CertificateBackendService { get; set; }
    [Inject]
    private DorviLia.ConfigV2.Services.IConfigV2RepoService ConfigRepo { get; set; }

    private bool _showOnPremFeatures;
    /// <summary>
    /// Stays null until the first render captures the message box reference, so every call on it
    /// uses the null-conditional operator.
    /// </summary>
    private VeldelorMessageBox _messageBox;
    /// <summary>
    /// The whole saved config holds the freshness token that Save sends and then replaces after a
    /// successful deploy.
    /// </summary>
    private FullConfig _config;
    /// <summary>
    /// The working copy that the form fields edit. When its certResult is non-null, the page treats
    /// the certificate as verified.
    /// </summary>
    private NginxCertificateViewModel _editingCertificate;
    /// <summary>
    /// The baseline that holds the last loaded or saved state. HasUnsavedChanges compares against
    /// it, and Cancel restores from it.
    /// </summary>
    private NginxCertificateViewModel _originalCertificate = new();
    private bool _loading;
    private bool _saving;
    private bool _verifying;

    /// <summary>
    /// The UI is written by hand with RenderTreeBuilder calls. The sequence numbers are fixed
    /// literals that Blazor's diff uses to match frames between renders, so each call site must
    /// keep its own number.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
      // The message box is rendered before the loading and visibility checks, so its reference is
      // captured even when the page shows nothing else.
      builder.OpenComponent<VeldelorMessageBox>(0);
      builder.AddComponentReferenceCapture(1, value => _messageBox = (VeldelorMessageBox)value);
      builder.CloseComponent();

      if (_loading)
      {
        builder.OpenComponent<LoadingBox>(2);
        builder.CloseComponent();
        return;
      }

      // The page shows only the message box when loading failed and left the working copy null, or
      // when on-prem features are hidden.
      if (_editingCertificate == null || !_showOnPremFeatures)
        return;

      builder.OpenComponent<Collapsible>(3);
      builder.AddComponentParameter(4, "Title", "Certificate Settings");
      // The Collapsible receives the form as a RenderFragment, so RenderContent runs whenever the
      // Collapsible renders its content.
      builder.AddComponentParameter(5, "Content", (RenderFragment)RenderContent);
      builder.CloseComponent();
    }

    private void RenderContent(RenderTreeBuilder builder)
    {
      builder.OpenElement(6, "div");
      builder.AddAttribute(7, "class", "k-d-flex k-flex-col k-gap-4");

      builder.OpenComponent<TelerikForm>(8);
      builder.AddComponentParameter(9, "Size", "lg");
      builder.AddComponentParameter(10, "Model", _editingCertificate);
      builder.AddComponentParameter(11, "Width", "100%");
      builder.AddComponentParameter(12, "OnUpdate",
        EventCallback.Factory.Create<FormUpdateEventArgs>(this, OnAnyFieldChanged));
      // The DataAnnotationsValidator validates the working copy's attributes inside the Telerik
      // form.
      builder.AddComponentParameter(13, "FormValidation", (RenderFragment)(validation =>
      {
        validation.OpenComponent<DataAnnotationsValidator>(14);
        validation.CloseComponent();
      }));
      builder.AddComponentParameter(15, "FormItems", (RenderFragment)RenderFormItems);
      builder.AddComponentParameter(88, "FormButtons", (RenderFragment)RenderFormButtons);
      builder.CloseComponent();

      builder.CloseElement();
    }

    /// <summary>
    /// Builds the certificate group, then the pass phrase group only while the certificate is
    /// unverified, so the pass phrase is hidden once verification succeeds.
    /// </summary>
    private void RenderFormItems(RenderTreeBuilder builder)
    {
      builder.OpenComponent<FormGroup>(16);
      builder.AddComponentParameter(17, "LabelText", "Certificate");
      builder.AddComponentParameter(18, "Columns", 2);
      builder.AddComponentParameter(19, "ColumnSpacing", "4");
      builder.AddComponentParameter(20, "ChildContent", (RenderFragment)RenderCertificateGroup);
      builder.CloseComponent();

      if (!HasVerifiedCertificate)
      {
        builder.OpenComponent<FormGroup>(74);
        builder.AddComponentParameter(75, "Columns", 2);
        builder.AddComponentParameter(76, "ColumnSpacing", "4");
        builder.AddComponentParameter(77, "ChildContent", (RenderFragment)RenderPassPhraseGroup);
        builder.CloseComponent();
      }
    }

    /// <summary>
    /// When unverified, the group holds the certificate textarea and the private key. When
    /// verified, it holds the certificate and a read-only summary, and the private key field is
    /// left out.
    /// </summary>
    private void RenderCertificateGroup(RenderTreeBuilder builder)
    {
      builder.OpenComponent<FormItem>(21);
      builder.AddComponentParameter(22, "Field", "pemCertificate");
      // The field is locked once verified and while a verify or save is in progress. To change a
      // verified certificate, the user must first remove it.
      builder.AddComponentParameter(23, "Enabled", !HasVerifiedCertificate && !_busy);
      builder.AddComponentParameter(24, "Template", (RenderFragment)RenderCertificateField);
      builder.CloseComponent();

      if (HasVerifiedCertificate)
      {
        builder.OpenComponent<FormItem>(35);
        builder.AddComponentParameter(36, "Field", "certResult");
        builder.AddComponentParameter(37, "Enabled", false);
        builder.AddComponentParameter(38, "Template", (RenderFragment)RenderCertificateSummary);
        builder.CloseComponent();
        return;
      }

      builder.OpenComponent<FormItem>(60);
      builder.AddComponentParameter(61, "Field", "pemPrivateKey");
      builder.AddComponentParameter(62, "Enabled", !_busy);
      builder.AddComponentParameter(63, "Template", (RenderFragment)RenderPrivateKeyField);
      builder.CloseComponent();
    }

    /// <summary>
    /// Uses a raw textarea bound through value and oninput rather than two-way binding. Each
    /// keystroke calls OnCertificateChanged, which also drops any verification result.
    /// </summary>
    private void RenderCertificateField(RenderTreeBuilder builder)
    {
      builder.AddMarkupContent(25,
        "<label class=\"k-label k-form-label\" for=\"advanced-settings-certificate\">Certificate</label>\n");
      builder.OpenElement(26, "textarea");
      builder.AddAttribute(27, "id", "advanced-settings-certificate");
      builder.AddAttribute(28, "class",
        "k-textarea k-input k-input-md k-rounded-md k-input-solid advanced-settings-textarea");
      builder.AddAttribute(29, "value", _editingCertificate.pemCertificate);
      builder.AddAttribute(30, "disabled", HasVerifiedCertificate || _busy);
      builder.AddAttribute(31, "oninput",
        EventCallback.Factory.Create<ChangeEventArgs>(this, OnCertificateChanged));
      builder.CloseElement();
      builder.AddMarkupContent(32, "\n");
      builder.OpenComponent<TelerikValidationMessage<string>>(33);
      // Points the validation message at the model property so that DataAnnotations errors for the
      // certificate appear under the textarea.
      builder.AddComponentParameter(34, "For",
        (Expression<Func<string>>)(() => _editingCertificate.pemCertificate));
      builder.CloseComponent();
    }

    /// <summary>
    /// Only called when certResult is non-null, so the result is read without a null check.
    /// </summary>
    private void RenderCertificateSummary(RenderTreeBuilder builder)
    {
      var result = _editingCertificate.certResult;

      builder.OpenElement(39, "div");
      builder.AddAttribute(40, "class", "advanced-settings-summary");

      builder.OpenElement(41, "div");
      builder.AddMarkupContent(42, "<span class=\"advanced-settings-label\">Subject</span>\n");
      builder.OpenElement(43, "span");
      builder.AddContent(44, result.Subject);
      builder.CloseElement();
      builder.CloseElement();
      builder.AddMarkupContent(45, "\n");

      builder.OpenElement(46, "div");
      builder.AddMarkupContent(47, "<span class=\"advanced-settings-label\">Issuer</span>\n");
      builder.OpenElement(48, "span");
      builder.AddContent(49, result.Issuer);
      builder.CloseElement();
      builder.CloseElement();
      builder.AddMarkupContent(50, "\n");

      builder.OpenElement(51, "div");
      builder.AddMarkupContent(52, "<span class=\"advanced-settings-label\">Valid From</span>\n");
      builder.OpenElement(53, "span");
      // Dates pass through FormatDate and are shown in the server's local time zone.
      builder.AddContent(54, FormatDate(result.ValidFrom));
      builder.CloseElement();
      builder.CloseElement();
      builder.AddMarkupContent(55, "\n");

      builder.OpenElement(56, "div");
      builder.AddMarkupContent(57, "<span class=\"advanced-settings-label\">Valid To</span>\n");
      builder.OpenElement(58, "span");
      builder.AddContent(59, FormatDate(result.ValidTo));
      builder.CloseElement();
      builder.CloseElement();

      builder.CloseElement();
    }

    /// <summary>
    /// Mirrors the certificate field, but it is disabled only while busy, because it is rendered
    /// only when the certificate is unverified.
    /// </summary>
    private void RenderPrivateKeyField(RenderTreeBuilder builder)
    {
      builder.AddMarkupContent(64,
        "<label class=\"k-label k-form-label\" for=\"advanced-settings-private-key\">Private Key</label>\n");
      builder.OpenElement(65, "textarea");
      builder.AddAttribute(66, "id", "advanced-settings-private-key");
      builder.AddAttribute(67, "class",
        "k-textarea k-input k-input-md k-rounded-md k-input-solid advanced-settings-textarea");
      builder.AddAttribute(68, "value", _editingCertificate.pemPrivateKey);
      builder.AddAttribute(69, "disabled", _busy);
      builder.AddAttribute(70, "oninput",
        EventCallback.Factory.Create<ChangeEventArgs>(this, OnPrivateKeyChanged));
      builder.CloseElement();
      builder.AddMarkupContent(71, "\n");
      builder.OpenComponent<TelerikValidationMessage<string>>(72);
      builder.AddComponentParameter(73, "For",
        (Expression<Func<string>>)(() => _editingCertificate.pemPrivateKey));
      builder.CloseComponent();
    }

    /// <summary>
    /// The password field reports changes through an Action callback instead of EventCallback, and
    /// OnPassPhraseChanged writes them into the working copy.
    /// </summary>
    private void RenderPassPhraseGroup(RenderTreeBuilder builder)
    {
      builder.OpenComponent<FormItem>(78);
      builder.AddComponentParameter(79, "Field", "passPhrase");
      builder.AddComponentParameter(80, "Enabled", !_busy);
      builder.AddComponentParameter(81, "Template", (RenderFragment)(template =>
      {
        template.OpenComponent<VeldelorPasswordField>(82);
        template.AddComponentParameter(83, "LabelText", "Private Key Pass Phrase");
        template.AddComponentParameter(84, "Editable", !_busy);
        template.AddComponentParameter(85, "Password", _editingCertificate.passPhrase);
        template.AddComponentParameter(86, "OnPasswordUpdate", new Action<string>(OnPassPhraseChanged));
        template.AddComponentParameter(87, "ValueExpression",
          (Expression<Func<string>>)(() => _editingCertificate.passPhrase));
        template.CloseComponent();
      }));
      builder.CloseComponent();
    }

    /// <summary>
    /// Renders the status line, the certificate details when verified, and then the action buttons.
    /// The buttons show either Remove or Verify, followed by Save and Cancel.
    /// </summary>
    private void RenderFormButtons(RenderTreeBuilder builder)
    {
      builder.OpenElement(89, "div");
      builder.AddAttribute(90, "class", "k-d-flex k-flex-col k-gap-4");

      builder.OpenElement(91, "div");
      builder.AddAttribute(92, "class", "mb-4 advanced-settings-status");
      // Sets one of three states. Verified applies when certResult exists. "No certificate
      // configured" applies when both PEM fields are blank and there is no result. Any other
      // content shows as needing verification.
      if (HasVerifiedCertificate)
      {
        builder.OpenElement(93, "span");
        builder.AddAttribute(94, "class", "advanced-settings-state advanced-settings-state--success");
        builder.OpenComponent<TelerikSvgIcon>(95);
        builder.AddComponentParameter(96, "Icon", SvgIcon.Check);
        builder.CloseComponent();
        builder.AddMarkupContent(97, "\nVerified\n");
        builder.CloseElement();
      }
      else if (CertificateIsEmpty(_editingCertificate))
      {
        builder.AddMarkupContent(98,
          "<span class=\"advanced-settings-state advanced-settings-state--empty\">No certificate configured</span>");
      }
      else
      {
        builder.OpenElement(99, "span");
        builder.AddAttribute(100, "class", "advanced-settings-state advanced-settings-state--warning");
        builder.OpenComponent<TelerikSvgIcon>(101);
        builder.AddComponentParameter(102, "Icon", SvgIcon.WarningTriangle);
        builder.CloseComponent();
        builder.AddMarkupContent(103, "\nVerification required\n");
        builder.CloseElement();
      }
      builder.CloseElement();

      if (HasVerifiedCertificate)
        RenderCertificateDetails(builder);

      builder.OpenElement(131, "div");
      builder.AddAttribute(132, "class", "k-m-lg");

      builder.OpenElement(133, "div");
      builder.AddAttribute(134, "class", "advanced-settings-validation-buttons");
      // Remove and Verify are mutually exclusive: a verified certificate can only be removed, and
      // an unverified one can only be verified.
      if (HasVerifiedCertificate)
      {
        builder.OpenComponent<TelerikButton>(135);
        builder.AddComponentParameter(136, "Icon", SvgIcon.Trash);
        builder.AddComponentParameter(137, "ButtonType", ButtonType.Button);
        builder.AddComponentParameter(138, "Enabled", !_busy);
        builder.AddComponentParameter(139, "ThemeColor", "error");
        builder.AddComponentParameter(140, "OnClick",
          EventCallback.Factory.Create<MouseEventArgs>(this, RemoveCertificate));
        builder.AddComponentParameter(141, "ChildContent",
          (RenderFragment)(content => content.AddMarkupContent(142, "\nRemove Certificate\n")));
        builder.CloseComponent();
      }
      else
      {
        builder.OpenComponent<TelerikButton>(143);
        builder.AddComponentParameter(144, "Icon", SvgIcon.Check);
        builder.AddComponentParameter(145, "ButtonType", ButtonType.Button);
        // For example, with a certificate pasted but the private key blank, CanVerify is false and
        // the button stays disabled.
        builder.AddComponentParameter(146, "Enabled", CanVerify);
        builder.AddComponentParameter(147, "ThemeColor", "primary");
        builder.AddComponentParameter(148, "OnClick",
          EventCallback.Factory.Create<MouseEventArgs>(this, VerifyCertificate));
        builder.AddComponentParameter(149, "ChildContent",
          (RenderFragment)(content => content.AddContent(150, _verifying ? "Verifying..." : "Verify Certificate")));
        builder.CloseComponent();
      }
      builder.CloseElement();
      builder.AddMarkupContent(151, "\n");

      builder.OpenComponent<TelerikButton>(152);
      builder.AddComponentParameter(153, "Icon", SvgIcon.Save);
      builder.AddComponentParameter(154, "ButtonType", ButtonType.Button);
      // Save is enabled only for changes that are either fully cleared or verified. The theme
      // color follows the same condition.
      builder.AddComponentParameter(155, "Enabled", CanSave);
      builder.AddComponentParameter(156, "ThemeColor", SaveButtonThemeColor);
      builder.AddComponentParameter(157, "OnClick",
        EventCallback.Factory.Create<MouseEventArgs>(this, Save));
      builder.AddComponentParameter(158, "ChildContent",
        (RenderFragment)(content => content.AddContent(159, _saving ? "Saving..." : "Save")));
      builder.CloseComponent();
      builder.AddMarkupContent(160, "\n");

      builder.OpenComponent<TelerikButton>(161);
      builder.AddComponentParameter(162, "ButtonType", ButtonType.Button);
      // Cancel has nothing to undo when the working copy matches the baseline, so it stays
      // disabled then.
      builder.AddComponentParameter(163, "Enabled", !_busy && HasUnsavedChanges);
      builder.AddComponentParameter(164, "OnClick",
        EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
      builder.AddComponentParameter(165, "ChildContent",
        (RenderFragment)(content => content.AddContent(166, "Cancel")));
      builder.CloseComponent();

      builder.CloseElement();
      builder.CloseElement();
    }

    /// <summary>
    /// Renders the alternative names and the intermediate chain from the verification result. A
    /// null or empty list shows a placeholder instead of an empty table.
    /// </summary>
    private void RenderCertificateDetails(RenderTreeBuilder builder)
    {
      var result = _editingCertificate.certResult;

      builder.OpenElement(104, "div");
      builder.AddAttribute(105, "class", "mb-4 advanced-settings-details-grid");

      builder.OpenElement(106, "div");
      builder.AddAttribute(107, "class", "advanced-settings-table-wrap");
      builder.AddMarkupContent(108, "<h4>Alternative Subject Names</h4>");
      if (result.AlternativeSubjectNames?.Any() == true)
      {
        builder.OpenElement(109, "table");
        builder.AddAttribute(110, "class", "advanced-settings-table");
        builder.OpenElement(111, "tbody");
        foreach (var name in result.AlternativeSubjectNames)
        {
          builder.OpenElement(112, "tr");
          builder.OpenElement(113, "td");
          builder.AddContent(114, name);
          builder.CloseElement();
          builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
      }
      else
      {
        builder.AddMarkupContent(115, "<div class=\"advanced-settings-empty\">No alternative subject names</div>");
      }
      builder.CloseElement();
      builder.AddMarkupContent(116, "\n");

      builder.OpenElement(117, "div");
      builder.AddAttribute(118, "class", "advanced-settings-table-wrap");
      builder.AddMarkupContent(119, "<h4>Certificate Chain</h4>");
      if (result.IntermediateCertificates?.Any() == true)
      {
        builder.OpenElement(120, "table");
        builder.AddAttribute(121, "class", "advanced-settings-table");
        builder.AddMarkupContent(122, "<thead><tr><th>Subject</th>\n<th>Issuer</th></tr></thead>\n");
        builder.OpenElement(123, "tbody");
        foreach (var certificate in result.IntermediateCertificates)
        {
          builder.OpenElement(124, "tr");
          builder.OpenElement(125, "td");
          builder.AddContent(126, certificate.Subject);
          builder.CloseElement();
          builder.AddMarkupContent(127, "\n");
          builder.OpenElement(128, "td");
          builder.AddContent(129, certificate.Issuer);
          builder.CloseElement();
          builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
      }
      else
      {
        builder.AddMarkupContent(130, "<div class=\"advanced-settings-empty\">No chained certificates</div>");
      }
      builder.CloseElement();

      builder.CloseElement();
    }

    /// <summary>
    /// Loads the saved config into the working and baseline copies, then fetches feature
    /// visibility. If the load fails, the working copy stays null and the page renders only the
    /// message box.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
      try
      {
        _loading = true;
        _config = await ConfigRepo.GetSavedConfig();
        // This runs before the visibility query, so a visibility failure still leaves a loaded
        // certificate but keeps _showOnPremFeatures false.
        LoadCertificateFromFullConfig(_config);
        _showOnPremFeatures = await FeatureVisibilityService.ShouldShowOnPremFeaturesAsync();
      }
      catch (Exception ex)
      {
        // The error is both shown and logged. The message box may still be null at this point, in
        // which case only the log records it.
        var message = "Failed to load the config. " + ex.Message;
        _messageBox?.ShowError(message);
        Logger.JalviviaError(message);
      }
      finally
      {
        // Clearing _loading in finally ensures the loading box is removed on success and on
        // failure alike.
        _loading = false;
      }
    }

    /// <summary>
    /// This is true during either backend call. Nearly every input and button checks it to block
    /// concurrent actions.
    /// </summary>
    private bool _busy => _saving || _verifying;

    private bool HasVerifiedCertificate
      => _editingCertificate?.certResult != null;

    /// <summary>
    /// Compares the full serialized state, including the pass phrase and certResult, so verifying
    /// or removing counts as a change.
    /// </summary>
    private bool HasUnsavedChanges
      => _editingCertificate != null && !CertificatesMatch(_originalCertificate, _editingCertificate);

    /// <summary>
    /// Requires both PEM fields to be non-blank. The pass phrase may be empty.
    /// </summary>
    private bool CanVerify => !_busy
      && _editingCertificate != null
      && !HasVerifiedCertificate
      && !string.IsNullOrWhiteSpace(_editingCertificate.pemCertificate)
      && !string.IsNullOrWhiteSpace(_editingCertificate.pemPrivateKey);

    /// <summary>
    /// Example: if the baseline is empty and the user pastes a cert and key but does not verify,
    /// the copy is neither empty nor verified, so CanSave is false. After verification succeeds, it
    /// becomes true.
    /// </summary>
    private bool CanSave => !_busy
      && _editingCertificate != null
      && HasUnsavedChanges
      && (CertificateIsEmpty(_editingCertificate) || HasVerifiedCertificate);

    private string SaveButtonThemeColor => CanSave ? "primary" : "base";

    private Task OnAnyFieldChanged(FormUpdateEventArgs args)
    {
      // Blazor DataAnnotations validation is enough for the editable fields.
      return Task.CompletedTask;
    }

    /// <summary>
    /// Any edit clears certResult, so previously verified content can never be saved with different
    /// text.
    /// </summary>
    private void OnCertificateChanged(ChangeEventArgs args)
    {
      if (_editingCertificate == null)
        return;

      _editingCertificate.pemCertificate = args.Value?.ToString() ?? string.Empty;
      // Clearing the result also switches the layout back to the unverified form on the next
      // render.
      _editingCertificate.certResult = null;
    }

    private void OnPrivateKeyChanged(ChangeEventArgs args)
    {
      if (_editingCertificate == null)
        return;

      _editingCertificate.pemPrivateKey = args.Value?.ToString() ?? string.Empty;
      _editingCertificate.certResult = null;
    }

    /// <summary>
    /// The pass phrase is included in verification, so changing it also invalidates the result.
    /// </summary>
    private void OnPassPhraseChanged(string passPhrase)
    {
      if (_editingCertificate == null)
        return;

      _editingCertificate.passPhrase = passPhrase;
      _editingCertificate.certResult = null;
    }

    /// <summary>
    /// Sends the working copy's PEM fields and pass phrase to the backend. On success it stores the
    /// returned result as certResult, which switches the page to its verified layout.
    /// </summary>
    private async Task VerifyCertificate()
    {
      if (_editingCertificate == null)
        return;

      // This repeats the button's enablement rule, because the handler itself must not depend on
      // the button being disabled.
      if (!CanVerify)
      {
        _messageBox?.ShowError("Certificate and private key are required.");
        return;
      }

      try
      {
        _verifying = true;
        _messageBox?.ShowLoading("Validating certificate");
        // Keeps a reference to the model that was sent, so the result attaches to that same object
        // even if the field is replaced during the await.
        var certificate = _editingCertificate;
        var verified = await CertificateBackendService.VerifyCertificate(new VerifyCertificatePayload
        {
          PemCertificate = _editingCertificate.pemCertificate,
          PemPrivateKey = _editingCertificate.pemPrivateKey,
          Passphrase = _editingCertificate.passPhrase
        });

        // The backend's result becomes the verification marker used by HasVerifiedCertificate,
        // CanSave and the rendering.
        certificate.certResult = verified;
        _messageBox?.ShowSuccess("Certificate verified");
      }
      catch (Exception ex)
      {
        // A failed verification leaves the working copy unverified, and the backend's exception
        // message is shown as is.
        _editingCertificate.certResult = null;
        _messageBox?.ShowError(ex.Message);
      }
      finally
      {
        _verifying = false;
      }
    }

    /// <summary>
    /// Replaces the working copy with an empty model, but only locally. The saved config is
    /// unchanged until Save, and Cancel can still bring the old certificate back.
    /// </summary>
    private async Task RemoveCertificate()
    {
      if (_editingCertificate == null)
        return;

      // When no dialog factory is cascaded, the removal goes ahead without asking for
      // confirmation.
      if (Dialogs is not null
          && !await Dialogs.ConfirmAsync("Are you sure you want to remove this certificate?",
            "Remove certificate"))
        return;

      _editingCertificate = new NginxCertificateViewModel();
      _messageBox?.ShowInformation("Certificate removed. Save to apply the change.");
    }

    /// <summary>
    /// Discards all edits, including verification or removal, by rebuilding the working copy from
    /// the baseline.
    /// </summary>
    private Task Cancel()
    {
      _editingCertificate = _originalCertificate.DeepClone();
      _messageBox?.Clear();
      return Task.CompletedTask;
    }

    /// <summary>
    /// Sends the working copy together with the current freshness token. On success it stores the
    /// new token and resets both copies from the updated config, so HasUnsavedChanges becomes
    /// false.
    /// </summary>
    private async Task Save()
    {
      if (_editingCertificate == null || _config == null)
        return;

      // Applies the same rule as CanSave: only an empty certificate or a verified one can be
      // saved.
      if (!CertificateIsEmpty(_editingCertificate) && !HasVerifiedCertificate)
      {
        _messageBox?.ShowError("Certificate must be verified or empty before it can be saved.");
        return;
      }

      try
      {
        _saving = true;
        _messageBox?.ShowLoading("Saving certificate settings");

        // The payload is taken from DeepClone of the working copy rather than the working copy
        // itself.
        var certificateToSave = _editingCertificate.DeepClone();
        var config = _config;
        // The saved token lets the backend reject the write with OutdatedException when the stored
        // config has changed since this page loaded it.
        var newDataFreshness = await ConfigRepo.SaveAndDeploy(certificateToSave, _config.DataFreshness);
        config.DataFreshness = newDataFreshness;

        // Updates the cached config's certificate before reloading, so the working copy and
        // baseline both come from what was just deployed.
        _config.CertificateConfig = certificateToSave.DeepClone();
        // Reloading also runs Decrypt on the new copy, matching the state produced on first load.
        LoadCertificateFromFullConfig(_config);
        _messageBox?.ShowSuccess("Certificate settings saved");
      }
      catch (OutdatedException)
      {
        // The working copy and token are left untouched here, so the user's edits remain visible
        // until they refresh.
        _messageBox?.ShowError("Could not save because the data on this page is outdated. Please refresh the page and try again.");
      }
      catch (ValidationException ex)
      {
        _messageBox?.ShowError("Validation failed: " + ex.Message);
      }
      catch (Exception ex)
      {
        _messageBox?.ShowError("Failed to save: " + ex.Message);
      }
      finally
      {
        _saving = false;
      }
    }

    /// <summary>
    /// The pass phrase is ignored, so a model that holds only a pass phrase still counts as empty.
    /// A null model also counts as empty.
    /// </summary>
    private static bool CertificateIsEmpty(NginxCertificateViewModel certificate)
      => certificate == null
         || (string.IsNullOrWhiteSpace(certificate.pemCertificate)
             && string.IsNullOrWhiteSpace(certificate.pemPrivateKey)
             && certificate.certResult == null);

    /// <summary>
    /// Builds the working copy from DeepClone of the config's certificate and calls Decrypt on it.
    /// The baseline is then cloned from that result, so comparisons use the same form as the edited
    /// fields.
    /// </summary>
    private void LoadCertificateFromFullConfig(FullConfig config)
    {
      _editingCertificate = config.CertificateConfig.DeepClone();
      _editingCertificate.Decrypt();
      _originalCertificate = _editingCertificate.DeepClone();
    }

    /// <summary>
    /// Compares two models by their Newtonsoft.Json serialization. For example, a baseline with
    /// blank fields and a copy with a pasted certificate produce different JSON, so they do not
    /// match.
    /// </summary>
    private static bool CertificatesMatch(
      NginxCertificateViewModel first,
      NginxCertificateViewModel second)
    {
      var firstCanonical = first.DeepClone();
      var secondCanonical = second.DeepClone();

      var firstJson = JsonConvert.SerializeObject(firstCanonical);
      var secondJson = JsonConvert.SerializeObject(secondCanonical);
      // An ordinal comparison makes any difference in letter case or whitespace inside the PEM
      // text count as a change.
      return string.Equals(firstJson, secondJson, StringComparison.Ordinal);
    }

    private static VerifyCertificateResult CopyCertificateResult(VerifyCertificateResult source)
    {
      if (source == null)
        return null;

      return new VerifyCertificateResult
      {
        Subject = source.Subject,
        Issuer = source.Issuer,
        ValidFrom = source.ValidFrom,
        ValidTo = source.ValidTo,
        AlternativeSubjectNames = source.AlternativeSubjectNames?.ToList() ?? new List<string>(),
        IntermediateCertificates = source.IntermediateCertificates?
          .Select(x => new CertificateInfo { Subject = x.Subject, Issuer = x.Issuer })
          .ToList() ?? new List<CertificateInfo>()
      };
    }

    /// <summary>
    /// Converts to local time and formats with the "g" pattern, which is the current culture's
    /// short date and short time. A DateTime of unspecified kind is treated as UTC by ToLocalTime.
    /// </summary>
    private static string FormatDate(DateTime dateTime)
      => dateTime.ToLocalTime().ToString("g");
  }
}
