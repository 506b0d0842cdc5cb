using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Authorization;
using DorviLia.Appliance.Core.Library.Config.Dashboard;
using Telerik.Blazor.Components;
using Telerik.SvgIcons;
using Microsoft.JSInterop;
using Humanizer;
using System.Linq;

namespace DorviLia.ConfigV2.Components.Dashboard.ClickToJoin
{
  /// <summary>
  /// Displays the per-device current-error table. Purely presentation: rows are
  /// supplied by the parent via <see cref="Data"/>, one device error per row.
  /// Renders nothing when there are no current errors. Error text is bound as
  /// plain text (no HTML) so a server-emitted message can never inject markup
  /// or script.
  /// </summary>
  [Authorize(Policy = "ConfigAccess")]
  public class DeviceProblemsTable : ComponentBase
  {
    /// <summary>
    /// The current device errors to display. Required; an empty list renders
    /// nothing.
    /// </summary>
    [Parameter]
    public required List<DeviceErrorViewModel> Data { get; set; }

    /// <summary>
    /// The JavaScript runtime, used by <see cref="CopyToClipboard"/> to invoke
    /// the shared global <c>copyTextToClipboard</c> helper.
    /// </summary>
    [Inject] private IJSRuntime Js { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
      // An empty list returns before the grid is opened, so not even the column headers render.
      // Data is required, so it is taken as non-null here.
      if (!Data.Any())
      {
        return;
      }

      builder.OpenComponent<TelerikGrid<DeviceErrorViewModel>>(0);
      builder.AddComponentParameter(1, "Data", Data);
      builder.AddComponentParameter(2, "Pageable", false);
      builder.AddComponentParameter(3, "Sortable", true);
      builder.AddComponentParameter(4, "RowHeight", 40m);
      // Columns are passed as a RenderFragment so the grid renders them inside its own tree. The
      // sequence numbers in BuildColumns must stay fixed for each call site so Blazor can diff the
      // tree.
      builder.AddComponentParameter(5, "GridColumns", (RenderFragment)BuildColumns);
      builder.CloseComponent();
    }

    /// <summary>
    /// Builds the grid's columns: device name, error type, failure count, time of the
    /// last failure, last error message and a button to copy that message.
    /// </summary>
    private void BuildColumns(RenderTreeBuilder builder)
    {
      builder.OpenComponent<GridColumn>(6);
      builder.AddComponentParameter(7, "Field", "Name");
      builder.AddComponentParameter(8, "Title", "Name");
      builder.AddComponentParameter(9, "Width", "20%");
      builder.CloseComponent();

      builder.OpenComponent<GridColumn>(11);
      builder.AddComponentParameter(12, "Field", "ErrorType");
      builder.AddComponentParameter(13, "Title", "Error Type");
      builder.AddComponentParameter(14, "Width", "10%");
      builder.CloseComponent();

      builder.OpenComponent<GridColumn>(16);
      builder.AddComponentParameter(17, "Field", "ConsecutiveFailures");
      builder.AddComponentParameter(18, "Title", "Failures");
      builder.AddComponentParameter(19, "Width", "10%");
      builder.CloseComponent();

      builder.OpenComponent<GridColumn>(21);
      // Field stays the raw ErrorTime so sorting uses the actual time, not the humanized text the
      // template shows.
      builder.AddComponentParameter(22, "Field", "ErrorTime");
      builder.AddComponentParameter(23, "Title", "Last Failure");
      builder.AddComponentParameter(24, "Width", "15%");
      // The template replaces the default cell text. The row comes in as object and is cast back
      // to DeviceErrorViewModel, so Data must hold only that type.
      builder.AddAttribute(25, "Template", (RenderFragment<object>)(context => timeBuilder =>
      {
        // Humanize gives relative text, e.g. a time three hours back shows as "3 hours ago".
        timeBuilder.AddContent(26, ((DeviceErrorViewModel)context).ErrorTime.Humanize());
      }));
      builder.CloseComponent();

      builder.OpenComponent<GridColumn>(28);
      builder.AddComponentParameter(29, "Field", "ErrorMessage");
      builder.AddComponentParameter(30, "Title", "Last Error Message");
      builder.AddComponentParameter(31, "Width", "35%");
      builder.CloseComponent();

      builder.OpenComponent<GridCommandColumn>(33);
      builder.AddComponentParameter(34, "Width", "5%");
      builder.AddAttribute(35, "ChildContent", (RenderFragment<object>)(context => commandBuilder =>
      {
        commandBuilder.OpenComponent<GridCommandButton>(36);
        // The lambda captures this row's context, so each button copies its own row's message
        // rather than the last row's.
        commandBuilder.AddComponentParameter(37, "OnClick",
          EventCallback.Factory.Create<GridCommandEventArgs>(this, () => CopyToClipboard(((DeviceErrorViewModel)context).ErrorMessage)));
        commandBuilder.AddComponentParameter(38, "ThemeColor", "base");
        commandBuilder.AddComponentParameter(39, "FillMode", "solid");
        commandBuilder.AddComponentParameter(40, "Size", "sm");
        commandBuilder.AddComponentParameter(41, "Icon", (object)SvgIcon.Copy);
        commandBuilder.CloseComponent();
      }));
      builder.CloseComponent();
    }

    /// <summary>
    /// Copies the given error message to the administrator's clipboard via the
    /// shared JS interop helper. The message is passed as a plain string and is
    /// bound/rendered as plain text elsewhere, so this never injects markup.
    /// </summary>
    private async Task CopyToClipboard(string text)
    {
      // A global JS function with exactly this name must be loaded on the page, or the call throws
      // a JSException.
      await Js.InvokeVoidAsync("copyTextToClipboard", text);
    }
  }
}
