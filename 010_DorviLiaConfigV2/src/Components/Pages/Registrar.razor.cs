/*
 * Shows registrar credentials derived from the license. OnInitializedAsync reads the current
 * license and its suite registrar domain. It takes the text before the first dot as the username
 * and turns that username into a numeric password with GeneratePin. BuildRenderTree shows the
 * three values as copy buttons in a collapsible panel, or shows a license warning when no domain
 * was found. The password depends only on the username, so a given domain always yields the same
 * credentials.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using DorviLia.Appliance.Core.Library;
using DorviLia.BlazorComponentLibrary.Components;
using DorviLia.ConfigV2.Components.Layout;
using DorviLia.ConfigV2.Components.Utils;

namespace DorviLia.ConfigV2.Components.Pages;

[Authorize(Policy = "ConfigAccess")]
[Route("registrar")]
[Layout(typeof(MainLayout))]
public class Registrar : ComponentBase
{
    [Inject] private ILicenseReader LicenseReader { get; set; } = null!;

    private const int DEFAULT_PIN_LENGTH = 10;

    private VeldelorMessageBox _messageBox = null!;
    private string _sipDomain = "";
    private string _username = "";
    private string _password = "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<VeldelorMessageBox>(0);
        builder.AddComponentReferenceCapture(1, value => _messageBox = (VeldelorMessageBox)value);
        builder.CloseComponent();

        // Blazor can render before the awaited license read finishes, so the warning may show
        // until the domain arrives, and it stays when the license has no registrar.
        if (string.IsNullOrEmpty(_sipDomain))
        {
            builder.OpenComponent<WarningBox>(2);
            builder.AddComponentParameter(3, "WarningText", "This feature is not part of your license.");
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<Collapsible>(4);
        builder.AddComponentParameter(5, "Title", "Registrar Credentials");
        builder.AddAttribute(6, "Content", (RenderFragment)(content =>
        {
            content.OpenElement(7, "div");
            content.AddAttribute(8, "class", "k-d-flex k-flex-col k-gap-4");

            content.OpenElement(9, "div");
            content.AddAttribute(10, "class", "mb-4");
            content.AddMarkupContent(11, "<label class=\"k-label k-form-label\">Your SIP domain</label>\n          ");
            content.OpenComponent<CopyButton>(12);
            content.AddComponentParameter(13, "Width", "100%");
            content.AddComponentParameter(14, "ContentToCopy", _sipDomain);
            content.CloseComponent();
            content.CloseElement();
            content.AddMarkupContent(15, "\n\n        ");

            content.OpenElement(16, "div");
            content.AddAttribute(17, "class", "mb-4");
            content.AddMarkupContent(18, "<label class=\"k-label k-form-label\">Username</label>\n          ");
            content.OpenComponent<CopyButton>(19);
            content.AddComponentParameter(20, "Width", "100%");
            content.AddComponentParameter(21, "ContentToCopy", _username);
            content.CloseComponent();
            content.CloseElement();
            content.AddMarkupContent(22, "\n\n        ");

            content.OpenElement(23, "div");
            content.AddAttribute(24, "class", "mb-4");
            content.AddMarkupContent(25, "<label class=\"k-label k-form-label\">Password</label>\n          ");
            content.OpenComponent<CopyButton>(26);
            content.AddComponentParameter(27, "Width", "100%");
            content.AddComponentParameter(28, "ContentToCopy", _password);
            content.CloseComponent();
            content.CloseElement();

            content.CloseElement();
        }));
        builder.CloseComponent();
    }
    
    protected override async Task OnInitializedAsync()
    {
        var licenseProps = await LicenseReader.GetCurrentLicenseAsync();
        _sipDomain = LicenseReader.GetSuiteRegistrar(licenseProps);

        if (!string.IsNullOrEmpty(_sipDomain))
        {
            // Captures everything before the first dot, so 'acme.example.net' gives 'acme'. A
            // domain starting with a dot does not match, which leaves the username and password
            // empty.
            var match = System.Text.RegularExpressions.Regex.Match(_sipDomain, @"^([^.]+)");
            if (match.Success)
            {
                _username = match.Groups[1].Value;
                _password = GeneratePin(_username);
            }
        }
    }

    /// <summary>
    /// Starts from 1 and adds t*floor(sqrt(t)) for each character c at 1-based position k, where t
    /// = c*10^k, divided by 10 when c's code exceeds 99. It then floor-halves the sum until it is
    /// below summod. Example: 'a' (97) gives t=970 and floor(sqrt)=31, for a total of
    /// 1+30070=30071, returned as "30071".
    /// </summary>
    private string GeneratePin(string username, int maxlength = DEFAULT_PIN_LENGTH)
    {
        var summod = Math.Pow(10, maxlength) - 1;
        double rvalue = 1;
        int mult = 0;
        foreach (var c in username)
        {
            mult++;
            double intc = c;
            double tmult = intc * Math.Pow(10,mult);
            if (intc > 99)
            {
                tmult /= 10;
            }
            var sqrt = Math.Floor(Math.Sqrt(tmult));
            rvalue += tmult * sqrt;
        }

        double retval = rvalue;
        // Halving repeats until the value falls below summod, so a sum above 10^maxlength - 1
        // comes back with at most maxlength digits.
        if (retval > summod)
        {
            do
            {
                retval = Math.Floor(retval / 2);
            } while (!(Math.Floor(retval) < summod));
        }
        // Every value here is a whole number, so the default double formatting prints no decimal
        // part.
        return $"{retval}";
    }
}
