/*
 * Shows one wizard step for setting up a Microsoft Graph calendar connection. It either shows a
 * read-only card for a connection that already exists or an editable form, and both receive the
 * same inherited connection-config object. On initialization it copies the first inherited
 * calendar connection into that object and sets the two inherited flags. The card path is taken
 * only if those flags were set and Config also holds at least one Graph connection.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using DorviLia.Config.Library.Models.V2;
using DorviLia.ConfigV2.Components.BaseComponents;

namespace DorviLia.ConfigV2.Components.Graph;

[Authorize(Policy = "ConfigAccess")]
public class WizardStepMicrosoftGraph : CalendarWizardStep<GraphConnection>
{
    [Parameter, EditorRequired]
    public FullConfig Config { get; set; }

    private bool _hasConfiguredGraphConnection =>
        Config.GraphConnections is not null && Config.GraphConnections.Any();

    protected override void OnInitialized()
    {
        // With no prior connections or no object to fill, the inherited flags are left as they
        // are, so the form path renders unless they were already set.
        if (CalendarConnections is null || !CalendarConnections.Any() || CalendarConnectionConfig is null)
        {
            return;
        }

        // Only the first entry is used, and it is copied field by field into the existing config
        // object.
        var existing = CalendarConnections.First();
        CalendarConnectionConfig.Id = existing.Id;
        CalendarConnectionConfig.Name = existing.Name;
        CalendarConnectionConfig.ClientId = existing.ClientId;
        CalendarConnectionConfig.TenantId = existing.TenantId;
        CalendarConnectionConfig.ClientSecret = existing.ClientSecret;
        CalendarConnectionConfig.MicrosoftEnvironment = existing.MicrosoftEnvironment;
        CalendarConnectionConfig.Connected = existing.Connected;

        // Setting both flags routes the render below to the read-only card, but only if
        // Config.GraphConnections is also non-empty.
        _hasSelectedExistingConnection = true;
        _hasConfiguredConnection = true;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // A selected connection alone is not enough: if Config.GraphConnections is null or empty,
        // the form is rendered instead.
        if (_hasConfiguredGraphConnection && _hasSelectedExistingConnection)
        {
            builder.OpenComponent<GraphExpandableCard>(0);
            builder.AddComponentParameter(1, "Config", Config);
            builder.AddComponentParameter(2, "GraphConnection", CalendarConnectionConfig);
            builder.AddComponentParameter(3, "Editable", false);
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<GraphForm>(4);
        builder.AddComponentParameter(5, "Config", Config);
        builder.AddComponentParameter(6, "GraphConnectionConfig", CalendarConnectionConfig);
        // The form instance is captured into the inherited field only on this path; the card path
        // never assigns it.
        builder.AddComponentReferenceCapture(7, value => _calendarForm = (GraphForm)value);
        builder.CloseComponent();
    }
}
