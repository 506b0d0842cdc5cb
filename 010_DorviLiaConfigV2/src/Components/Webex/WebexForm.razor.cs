/*
 * Renders a two-tab form for activating a Webex workspace integration and runs that activation
 * against the bound WebexManifestConnection. The Standard tab asks only for an activation code and
 * takes the client credentials from the WEBEX_CLIENT_ID and WEBEX_CLIENT_SECRET environment
 * variables. The Custom tab lets the user enter a client ID, a secret and a FedRAMP flag.
 * Switching tabs flips UsingManifestFile on the model unless it is already connected. Activate
 * notifies the parent, exchanges the credentials and code for tokens through a connection from
 * IWebexConnectionFactory, writes the results back onto the model and reports the outcome in the
 * message box.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using DorviLia.Appliance.Core.Library.Config.Models;
using DorviLia.BlazorComponentLibrary.Components;
using DorviLia.Config.Library.Models;
using DorviLia.Config.Library.Models.ViewModels;
using DorviLia.ConfigV2.Components.Utils;
using DorviLia.ConfigV2.Helpers.WebexConnectionProvider;
using DorviLia.Core.Library.Log.ModernLog;
using Telerik.Blazor;
using Telerik.Blazor.Components;

namespace DorviLia.ConfigV2.Components.Webex;

/// <summary>
/// Only users meeting the "ConfigAccess" authorization policy can use this component.
/// </summary>
[Authorize(Policy = "ConfigAccess")]
public class WebexForm : ComponentBase
{
   /// <summary>
   /// The model this component edits and mutates in place. OnInitialized dereferences it without a
   /// null check, so the parent must supply it; while it is null, rendering outputs nothing.
   /// </summary>
   [Parameter] [EditorRequired] public WebexManifestConnection? WebexIntegrationConfig { get; set; }
   /// <summary>
   /// Raised at the very start of Activate, before any field changes and before the model's null
   /// check.
   /// </summary>
   [Parameter] public EventCallback ActivationButtonPressed { get; set; }
   /// <summary>
   /// Raised after a tab switch has updated UsingManifestFile, so the parent sees the new mode.
   /// </summary>
   [Parameter] public EventCallback OnTabChanged { get; set; }
   /// <summary>
   /// Optional content placed under the form in whichever tab is showing, for example buttons that
   /// call Activate.
   /// </summary>
   [Parameter] public RenderFragment? IntegrationActions { get; set; }

   [Inject]
   private ILogger<WebexForm> Logger { get; set; } = default!;

   [Inject]
   private IWebexConnectionFactory WebexConnectionFactory { get; set; } = default!;

   /// <summary>
   /// Set by the reference capture whenever either tab's form renders; both tabs write this one
   /// property, so it holds the most recently captured form.
   /// </summary>
   public required TelerikForm RegisterForm { get; set; }

   /// <summary>
   /// When no DialogFactory cascades in, the hybrid calendar warning after activation is skipped.
   /// </summary>
   [CascadingParameter]
   public DialogFactory? DialogFactory { get; set; }

   /// <summary>
   /// Captured from the message box inside each tab's form and shared by both tabs. It is null
   /// before the first render, hence the null-conditional calls.
   /// </summary>
   private VeldelorMessageBox? _messageBox;

   /// <summary>
   /// True while Activate runs; each tab then shows a loading box above its form.
   /// </summary>
   private bool _loading;
   private string? _clientId;
   /// <summary>
   /// In Standard mode it holds the environment secret; in Custom mode it receives edits from the
   /// password field.
   /// </summary>
   private string? _clientSecret;

   protected override void OnInitialized()
   {
      // A disconnected integration starts with FedRAMP off, so the checkbox is unchecked until the
      // user opts in on the Custom tab.
      if (!WebexIntegrationConfig!.Connected.GetValueOrDefault())
      {
         WebexIntegrationConfig.isFedramp = false;
      }
      // In Standard mode the credentials are read here only to warn early about missing variables;
      // Activate reads them again.
      if (!WebexIntegrationConfig.UsingManifestFile)
      {
         _clientId = Environment.GetEnvironmentVariable("WEBEX_CLIENT_ID");
         _clientSecret = Environment.GetEnvironmentVariable("WEBEX_CLIENT_SECRET");
         if (string.IsNullOrWhiteSpace(_clientId) || string.IsNullOrWhiteSpace(_clientSecret))
         {
            Logger.JalviviaWarning("Webex credentials for clientId or clientSecret not set!");
         }
      }
   }

   /// <summary>
   /// Copies the locally held secret onto the model only when it is non-empty, so an empty value
   /// leaves the model's existing secret in place. Activate calls this just before it reads the
   /// model's secret.
   /// </summary>
   public void UpdateLocalWebexClientSecret()
   {
      if (!string.IsNullOrEmpty(_clientSecret))
      {
         WebexIntegrationConfig!.webexClientSecret = _clientSecret;
      }
   }

   /// <summary>
   /// Receives edits from the password field; the model is not updated until
   /// UpdateLocalWebexClientSecret runs.
   /// </summary>
   private void OnClientSecretUpdate(string value)
   {
      _clientSecret = value;
   }

   /// <summary>
   /// Last activation error, shown in the message box and passed to the logger.
   /// </summary>
   private string _errorText = string.Empty;

   private async Task HandleTabIdChange(string tabId)
   {
      // Once connected the mode is fixed: tab changes are ignored and the parent is not notified.
      if (WebexIntegrationConfig?.Connected is true)
      {
         return;
      }

      // These IDs match the Id values of the two tabs. Any other ID leaves the mode unchanged but
      // still re-renders and notifies the parent.
      if (tabId == "simple_tab")
      {
         WebexIntegrationConfig?.UsingManifestFile = false;
      }
      else if (tabId == "advanced_tab")
      {
         WebexIntegrationConfig?.UsingManifestFile = true;
      }
      StateHasChanged();

      await OnTabChanged.InvokeAsync();
   }

   public async Task Activate(bool withManifest)
   {
      // The parent is notified first, even when the model is null and nothing else happens.
      await ActivationButtonPressed.InvokeAsync();
      if (WebexIntegrationConfig != null)
      {
         try
         {
            _loading = true;
            // The argument sets the mode, overriding whichever tab was selected.
            WebexIntegrationConfig.UsingManifestFile = withManifest;
            if (!withManifest)
            {
               // Standard mode reads the credentials again, replacing any secret typed into the
               // Custom tab. The client ID is written to the model even when the variable is
               // unset; the warning is the only signal.
               _clientId = Environment.GetEnvironmentVariable("WEBEX_CLIENT_ID");
               _clientSecret = Environment.GetEnvironmentVariable("WEBEX_CLIENT_SECRET");
               if (string.IsNullOrWhiteSpace(_clientId) || string.IsNullOrWhiteSpace(_clientSecret))
               {
                  Logger.JalviviaWarning("Webex credentials for clientId or clientSecret not set!");
               }

               WebexIntegrationConfig.webexClientId = _clientId!;
            }
            // In Standard mode this pushes the environment secret. In Custom mode it pushes the
            // typed secret if there is one; otherwise the model keeps the secret it already holds.
            UpdateLocalWebexClientSecret();
            // Each call gets a new connection from the factory, and the fourth argument is passed
            // as null. FedRAMP is requested only in Custom mode with the box ticked; for example,
            // Standard mode with isFedramp true still sends false.
            var webexTokens = await WebexConnectionFactory.Create().ActivateWorkspace(
               WebexIntegrationConfig.webexClientId,
               WebexIntegrationConfig.webexClientSecret,
               WebexIntegrationConfig.ActivationCode,
               null,
               withManifest && WebexIntegrationConfig.isFedramp);

            WebexIntegrationConfig.refreshToken = webexTokens.refreshToken;
            WebexIntegrationConfig.manifestVersion = webexTokens.manifestVersion;
            // Stores the same combined flag that was sent, so a Standard activation always
            // persists isFedramp as false.
            WebexIntegrationConfig.isFedramp = withManifest && WebexIntegrationConfig.isFedramp;
            WebexIntegrationConfig.Connected = true;
            // Fallback display name when the user left the name blank.
            if (string.IsNullOrEmpty(WebexIntegrationConfig.Name))
            {
               WebexIntegrationConfig.Name = "Webex Integration";
            }
            // The alert is awaited inside the try, so an exception thrown by it also lands in the
            // catch and marks the integration disconnected.
            if (DialogFactory != null)
            {
               await DialogFactory.AlertAsync("If any workspaces have hybrid calendar enabled in Webex, 'Click to JOIN' will not work.", "Warning");
            }
         }
         catch (Exception ex)
         {
            // On failure the model is reset to disconnected, and the error is shown and logged.
            // The exception is rethrown so the caller sees it too. _loading is cleared here
            // because the lines after the try are skipped.
            WebexIntegrationConfig.Connected = false;
            _errorText = "Failed to activate workspace integration: " + ex.Message;
            _messageBox?.ShowError(_errorText, "", true);
            Logger.JalviviaError(ex, _errorText);
            _loading = false;
            throw;
         }
         // Reached only when activation and the warning dialog both succeed.
         _loading = false;
         _messageBox?.ShowSuccess("Successfully activated.");
      }
   }

   /// <summary>
   /// Builds a tab strip whose active tab follows UsingManifestFile: "advanced_tab" when true,
   /// "simple_tab" otherwise. Each tab has its own form over the same model, and both tabs are
   /// disabled once Connected is true.
   /// </summary>
   protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
   {
      if (WebexIntegrationConfig != null)
      {
         __builder.OpenComponent<Telerik.Blazor.Components.TelerikTabStrip>(0);
         __builder.AddComponentParameter(1, "ActiveTabId", WebexIntegrationConfig.UsingManifestFile ? "advanced_tab" : "simple_tab");
         // Tab clicks go through HandleTabIdChange, which ignores them when the integration is
         // connected.
         __builder.AddComponentParameter(2, "ActiveTabIdChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, async tabId => await HandleTabIdChange(tabId)));
         __builder.AddComponentParameter(3, "Class", "mb-4");
         __builder.AddAttribute(4, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
         {
            __builder2.OpenComponent<Telerik.Blazor.Components.TabStripTab>(5);
            __builder2.AddComponentParameter(6, "Title", "Standard");
            __builder2.AddComponentParameter(7, "Id", "simple_tab");
            __builder2.AddComponentParameter(8, "Disabled", WebexIntegrationConfig?.Connected ?? false);
            __builder2.AddAttribute(9, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) =>
            {
               if (_loading)
               {
                  __builder3.OpenComponent<LoadingBox>(10);
                  __builder3.AddComponentParameter(11, "LoadingText", "Activating");
                  __builder3.CloseComponent();
               }
               __builder3.OpenComponent<Telerik.Blazor.Components.TelerikForm>(12);
               __builder3.AddComponentParameter(13, "Size", "lg");
               // Both forms edit the same model instance, so an activation code entered on one tab
               // also appears on the other.
               __builder3.AddComponentParameter(14, "Model", WebexIntegrationConfig);
               __builder3.AddComponentParameter(15, "Width", "100%");
               __builder3.AddAttribute(16, "FormValidation", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) =>
               {
                  // Validates the model against its data annotation attributes.
                  __builder4.OpenComponent<Microsoft.AspNetCore.Components.Forms.DataAnnotationsValidator>(17);
                  __builder4.CloseComponent();
               }));
               __builder3.AddAttribute(18, "FormItems", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) =>
               {
                  __builder4.OpenComponent<Telerik.Blazor.Components.FormItem>(19);
                  __builder4.AddComponentParameter(20, "LabelText", "Activation code:");
                  __builder4.AddComponentParameter(21, "Field", "ActivationCode");
                  __builder4.AddComponentParameter(22, "Enabled", !(WebexIntegrationConfig?.Connected ?? false));
                  __builder4.AddComponentParameter(23, "Hint", "Shown in Webex admin page when you activate your Webex integration");
                  __builder4.CloseComponent();
                  __builder4.AddMarkupContent(24, "\n          ");
                  __builder4.OpenComponent<DorviLia.BlazorComponentLibrary.Components.VeldelorMessageBox>(25);
                  // Both tabs capture their message box into the same field.
                  __builder4.AddComponentReferenceCapture(26, (__value) => { _messageBox = (DorviLia.BlazorComponentLibrary.Components.VeldelorMessageBox)__value; });
                  __builder4.CloseComponent();
               }));
               // The FormButtons template is empty, so the form renders no buttons of its own;
               // activation is started from outside through Activate.
               __builder3.AddAttribute(27, "FormButtons", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) =>
               {
               }));
               __builder3.AddComponentReferenceCapture(28, (__value) => { RegisterForm = (Telerik.Blazor.Components.TelerikForm)__value; });
               __builder3.CloseComponent();
               if (IntegrationActions != null)
               {
                  __builder3.OpenElement(29, "div");
                  __builder3.AddAttribute(30, "class", "webex-form-actions");
                  __builder3.AddContent(31, IntegrationActions);
                  __builder3.CloseElement();
               }
            }));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(32, "\n    ");
            __builder2.OpenComponent<Telerik.Blazor.Components.TabStripTab>(33);
            __builder2.AddComponentParameter(34, "Title", "Custom");
            __builder2.AddComponentParameter(35, "Id", "advanced_tab");
            __builder2.AddComponentParameter(36, "Disabled", WebexIntegrationConfig?.Connected ?? false);
            __builder2.AddAttribute(37, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) =>
            {
               if (_loading)
               {
                  __builder3.OpenComponent<LoadingBox>(38);
                  __builder3.AddComponentParameter(39, "LoadingText", "Activating");
                  __builder3.CloseComponent();
               }
               __builder3.OpenComponent<Telerik.Blazor.Components.TelerikForm>(40);
               __builder3.AddComponentParameter(41, "Size", "lg");
               __builder3.AddComponentParameter(42, "Model", WebexIntegrationConfig);
               __builder3.AddComponentParameter(43, "Width", "100%");
               __builder3.AddAttribute(44, "FormValidation", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) =>
               {
                  __builder4.OpenComponent<Microsoft.AspNetCore.Components.Forms.DataAnnotationsValidator>(45);
                  __builder4.CloseComponent();
               }));
               __builder3.AddAttribute(46, "FormItems", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) =>
               {
                  __builder4.OpenComponent<Telerik.Blazor.Components.FormItem>(47);
                  // The FedRAMP checkbox appears only on the Custom tab, matching Activate, which
                  // honours isFedramp only when a manifest is used.
                  __builder4.AddComponentParameter(48, "Id", "fedramp-checkbox");
                  __builder4.AddComponentParameter(49, "LabelText", "Use FedRAMP Webex cloud");
                  __builder4.AddComponentParameter(50, "Field", "isFedramp");
                  __builder4.CloseComponent();
                  __builder4.AddMarkupContent(51, "\n          ");
                  __builder4.OpenComponent<Telerik.Blazor.Components.FormItem>(52);
                  __builder4.AddComponentParameter(53, "Id", "oauth-client-id");
                  __builder4.AddComponentParameter(54, "LabelText", "OAuth Client ID:");
                  __builder4.AddComponentParameter(55, "Field", "webexClientId");
                  __builder4.AddComponentParameter(56, "Enabled", !(WebexIntegrationConfig?.Connected ?? false));
                  __builder4.AddComponentParameter(57, "Hint", "Shown in Webex admin page when you create the Webex integration");
                  __builder4.CloseComponent();
                  __builder4.AddMarkupContent(58, "\n          ");
                  __builder4.OpenComponent<Telerik.Blazor.Components.FormItem>(59);
                  __builder4.AddComponentParameter(60, "Id", "webex-client-secret");
                  __builder4.AddComponentParameter(61, "Field", "webexClientSecret");
                  __builder4.AddComponentParameter(62, "Enabled", !(WebexIntegrationConfig?.Connected ?? false));
                  __builder4.AddComponentParameter(63, "Hint", "Shown in Webex admin page when you create the Webex integration");
                  // The secret uses a custom template. The password field shows the model's secret
                  // but reports edits through OnClientSecretUpdate into _clientSecret, so the
                  // model only changes when Activate runs.
                  __builder4.AddAttribute(64, "Template", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) =>
                  {
                     __builder5.OpenComponent<DorviLia.ConfigV2.Components.Utils.VeldelorPasswordField>(65);
                     __builder5.AddComponentParameter(66, "LabelText", "OAuth Client Secret:");
                     __builder5.AddComponentParameter(67, "Editable", !(WebexIntegrationConfig?.Connected ?? false));
                     __builder5.AddComponentParameter(68, "OnPasswordUpdate", (Action<string>)(OnClientSecretUpdate));
                     __builder5.AddComponentParameter(69, "Password", WebexIntegrationConfig?.webexClientSecret);
                     // Gives validation the model property that this templated field stands for.
                     __builder5.AddComponentParameter(70, "ValueExpression", (System.Linq.Expressions.Expression<Func<string>>)(() => WebexIntegrationConfig.webexClientSecret));
                     __builder5.CloseComponent();
                  }));
                  __builder4.CloseComponent();
                  __builder4.AddMarkupContent(71, "\n          ");
                  __builder4.OpenComponent<Telerik.Blazor.Components.FormItem>(72);
                  __builder4.AddComponentParameter(73, "Id", "activation-code");
                  __builder4.AddComponentParameter(74, "LabelText", "Activation code:");
                  __builder4.AddComponentParameter(75, "Field", "ActivationCode");
                  __builder4.AddComponentParameter(76, "Enabled", !(WebexIntegrationConfig?.Connected ?? false));
                  __builder4.AddComponentParameter(77, "Hint", "Shown in Webex admin page when you active your Webex integration");
                  __builder4.CloseComponent();
                  __builder4.AddMarkupContent(78, "\n          ");
                  __builder4.OpenComponent<DorviLia.BlazorComponentLibrary.Components.VeldelorMessageBox>(79);
                  // This capture writes the same field as the Standard tab's message box.
                  __builder4.AddComponentReferenceCapture(80, (__value) => { _messageBox = (DorviLia.BlazorComponentLibrary.Components.VeldelorMessageBox)__value; });
                  __builder4.CloseComponent();
               }));
               __builder3.AddAttribute(81, "FormButtons", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) =>
               {
               }));
               // This capture writes the same RegisterForm property as the Standard tab.
               __builder3.AddComponentReferenceCapture(82, (__value) => { RegisterForm = (Telerik.Blazor.Components.TelerikForm)__value; });
               __builder3.CloseComponent();
               // The parent's actions are rendered in both tabs, below each form.
               if (IntegrationActions != null)
               {
                  __builder3.OpenElement(83, "div");
                  __builder3.AddAttribute(84, "class", "webex-form-actions");
                  __builder3.AddContent(85, IntegrationActions);
                  __builder3.CloseElement();
               }
            }));
            __builder2.CloseComponent();
         }));
         __builder.CloseComponent();
      }
   }
}
