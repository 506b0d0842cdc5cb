/*
 * Generic wizard-step base that adds two parameters typed to one calendar connection kind: the
 * available connections and the one being configured.
 */
using DorviLia.Config.Library.Models.V2;
using Microsoft.AspNetCore.Components;

namespace DorviLia.ConfigV2.Components.BaseComponents;

public abstract class CalendarWizardStep<TConnection> : CalendarWizardStep where TConnection : CalendarConnection
{

    [Parameter] public IEnumerable<TConnection> CalendarConnections { get; set; }
    [Parameter] public TConnection CalendarConnectionConfig { get; set; }
}
