/*
 * Shows the ErrorMessage of each device error in Data in one message box, and clears the box when
 * the list is empty. The box reference is only captured once the first render has run, so the
 * update runs after each parameter change and after every render.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using DorviLia.Appliance.Core.Library.Config.Dashboard;
using DorviLia.BlazorComponentLibrary.Components;

namespace DorviLia.ConfigV2.Components.Dashboard.ClickToJoin;

[Authorize(Policy = "ConfigAccess")]
public class ClickToJoinErrorsBox : ComponentBase
{
    // Fields
    private VeldelorMessageBox? _messageBox;
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<VeldelorMessageBox>(0);
        __builder.AddComponentReferenceCapture(1, (__value) => _messageBox = (VeldelorMessageBox)__value);
        __builder.CloseComponent();
    }

    [Parameter]
    public required List<DeviceErrorViewModel> Data { get; set; }
    protected override void OnAfterRender(bool firstRender)
    {
        UpdateMessageBox();
    }

    protected override void OnParametersSet()
    {
        UpdateMessageBox();
    }

    private void UpdateMessageBox()
    {
        if (Data.Count == 0)
        {
            _messageBox?.Clear();
            return;
        }

        var errorMessages = Data.Select(x => x.ErrorMessage).ToList();
        _messageBox?.ShowError(errorMessages, "", false);
    }

}
