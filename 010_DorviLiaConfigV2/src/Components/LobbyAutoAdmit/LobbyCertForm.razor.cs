/*
 * Binds a lobby row supplied by the parent to a form that edits its certificate fields, and keeps
 * a typed cloud-environment selection in step with the row's string value. Each parameter set
 * re-parses the string into the selection; picking an environment writes the enum name back to the
 * row. An uploaded certificate replaces four row fields at once, and both change paths then notify
 * the parent.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using DorviLia.ConfigV2.Components.Utils;
using DorviLia.Core.Integrations.MicrosoftGraph;
using DorviLia.Config.Library.Models.Certificates;
using Telerik.Blazor.Components;

namespace DorviLia.ConfigV2.Components.LobbyAutoAdmit;

[Authorize(Policy = "ConfigAccess")]
public partial class LobbyCertForm : ComponentBase
{
    [Parameter, EditorRequired] public LobbyCertificateRow LobbyUser { get; set; }
    [Parameter] public bool Auto { get; set; }
    [Parameter] public EventCallback OnFormFieldChanged { get; set; }

    private GraphEnvironment SelectedCertificateCloudEnvironment { get; set; }

    protected override void OnParametersSet()
    {
        // Runs on every parameter set, so the selection follows whatever string the row currently
        // holds.
        SelectedCertificateCloudEnvironment = GraphEnvironmentParser.ParseOrDefault(LobbyUser.CertificateCloudEnvironment);
    }

    private async Task OnCertificateCloudEnvironmentChanged(GraphEnvironment selectedValue)
    {
        var normalizedValue = selectedValue.ToString();
        var selectedChanged = SelectedCertificateCloudEnvironment != selectedValue;
        var textChanged = !string.Equals(LobbyUser.CertificateCloudEnvironment, normalizedValue,
            StringComparison.Ordinal);

        // The text can differ while the enum matches, for example when the stored string merely
        // parsed to the same value; that still rewrites it in canonical form.
        if (!selectedChanged && !textChanged)
        {
            return;
        }

        SelectedCertificateCloudEnvironment = selectedValue;
        LobbyUser.CertificateCloudEnvironment = normalizedValue;
        await OnFormFieldChanged.InvokeAsync();
    }

    private async Task OnUploadedCertificateChanged(TeamsCertificateRow? certificate)
    {
        // A null certificate clears all four fields to empty strings rather than keeping the
        // previous values.
        LobbyUser.Certificate = certificate?.Certificate ?? string.Empty;
        LobbyUser.CertificatePassword = certificate?.CertificatePassword ?? string.Empty;
        LobbyUser.UserPrincipalName = certificate?.UserPrincipalName ?? string.Empty;
        LobbyUser.CertificateCloudEnvironment = certificate?.CertificateCloudEnvironment ?? string.Empty;

        await OnFormFieldChanged.InvokeAsync();
    }
}
