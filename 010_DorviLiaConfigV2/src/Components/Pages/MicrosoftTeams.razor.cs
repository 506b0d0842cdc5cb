/*
 * Renders the Microsoft Teams configuration page for users who pass the ConfigAccess policy. It
 * loads the saved config and all lobby certificate rows, then shows them in two collapsible
 * sections. The certificate-mode editor and the lobby users grid receive the same config object
 * and list instance. A save from the editor makes the page rebind the grid.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using DorviLia.BlazorComponentLibrary.Components;
using DorviLia.Config.Library.DB;
using DorviLia.Config.Library.Models.V2;
using DorviLia.ConfigV2.Components.Certificates;
using DorviLia.ConfigV2.Components.Layout;
using DorviLia.ConfigV2.Components.LobbyAutoAdmit;
using DorviLia.ConfigV2.Components.Utils;
using DorviLia.ConfigV2.Services;

namespace DorviLia.ConfigV2.Components.Pages;

[Authorize(Policy = "ConfigAccess")]
[Route("microsoftteams")]
[Layout(typeof(MainLayout))]
public class MicrosoftTeamsPage : ComponentBase
{
    [Inject]
    private ILobbyCertificateRepo LobbyCertificateRepo { get; set; }

    [Inject]
    private IConfigV2RepoService ConfigRepo { get; set; }
    
    private FullConfig _config;
    private List<DorviLia.Config.Library.Models.Certificates.LobbyCertificateRow> _lobbyUsers = new();
    private VeldelorMessageBox _messageBox;
    private LobbyUsersGrid _lobbyUsersGrid;
    private bool _loading;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The message box is opened before the loading check so its reference is captured even
        // during loading, and load errors can be shown through it.
        builder.OpenComponent<VeldelorMessageBox>(0);
        builder.AddComponentReferenceCapture(1, value => _messageBox = (VeldelorMessageBox)value);
        builder.CloseComponent();

        if (_loading)
        {
            builder.OpenComponent<LoadingBox>(2);
            builder.CloseComponent();
            return;
        }

        // A failed load leaves _config null, so only the message box is rendered.
        if (_config == null)
            return;

        builder.OpenComponent<Collapsible>(3);
        builder.AddComponentParameter(4, "Title", "Microsoft Teams Certificate Mode");
        builder.AddAttribute(5, "Content", (RenderFragment)(content =>
        {
            content.OpenComponent<CertificatesMode>(6);
            content.AddComponentParameter(7, "Config", _config);
            content.AddComponentParameter(8, "LobbyUsers", _lobbyUsers);
            // The editor's save is routed back to this page so the separate grid can be refreshed.
            content.AddComponentParameter(9, "OnSave", EventCallback.Factory.Create(this, OnCertificatesSave));
            content.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<Collapsible>(10);
        builder.AddComponentParameter(11, "Title", "Lobby Users");
        builder.AddAttribute(12, "Content", (RenderFragment)(content =>
        {
            content.OpenComponent<LobbyUsersGrid>(13);
            content.AddComponentParameter(14, "Config", _config);
            content.AddComponentParameter(15, "LobbyUsers", _lobbyUsers);
            // OnCertificatesSave uses this captured reference.
            content.AddComponentReferenceCapture(16, value => _lobbyUsersGrid = (LobbyUsersGrid)value);
            content.CloseComponent();
        }));
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        // Any render during the awaits below shows only the message box and the loading box.
        _loading = true;
        try
        {
            _config = await ConfigRepo.GetSavedConfig();
            _lobbyUsers = await LobbyCertificateRepo.GetAll();
        }
        catch (Exception ex)
        {
            // The reference is not set yet if the failure happens before the first render.
            _messageBox?.ShowError($"Failed to load the config. {ex.Message}", "", true);
        }
        _loading = false;
    }
    
    private async Task OnCertificatesSave()
    {
        // The grid reference stays null until the grid has rendered.
        _lobbyUsersGrid?.RebindGrid();
    }
}
