/*
 * Lets a user choose the calendar room for a video system, either from a filterable dropdown
 * filled by a calendar provider or by typing a room name and address into a form. ReadCalendars
 * loads the list whenever the dropdown asks for data. It uses the dropdown's filter text, removes
 * rooms already taken by other video systems in Config, and puts back the current room if the
 * provider left it out. The result is kept in _availableRooms. SetRoomValues looks the chosen
 * address up in that cached list, so a selection only takes effect after a read has filled it.
 * Both tabs report edits through OnFormFieldChanged.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Logging;
using DorviLia.Config.Library.Models;
using DorviLia.ConfigV2.Helpers.CalendarProviders;
using DorviLia.Core.Library.Log.ModernLog;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using Telerik.DataSource;
using Telerik.DataSource.Extensions;
using DorviLia.ConfigV2.Helpers;
using DorviLia.BlazorComponentLibrary.Components;
using DorviLia.Appliance.Core.Library.Config.Models.VideoSystem;
namespace DorviLia.ConfigV2.Components.VideoSystems;


[Authorize(Policy = "ConfigAccess")]
public class CalendarSelector : ComponentBase
{
    [Inject]
    private ILogger<CalendarSelector> Logger { get; set; } 
    [Parameter][EditorRequired]
    public VideoSystemVM VideoSystem { get; set; }
    [Parameter][EditorRequired]
    public DorviLia.Config.Library.Models.V2.FullConfig Config { get; set; }

    [Parameter]
    public EventCallback OnFormFieldChanged { get; set; }
    [Parameter]
    public string CalendarValidationError { get; set; }


    [Parameter]
    public EventCallback<JoinAvailableRoom> OnRoomSelected { get; set; }
    [Inject]
    private ICalendarProviderFactory CalendarProviderFactory { get; set; }
    

    /// <summary>
    /// Holds the list last returned to the dropdown and is replaced on each successful read;
    /// SetRoomValues searches it to turn a chosen address back into a room.
    /// </summary>
    List<JoinAvailableRoom> _availableRooms = new();
    private readonly IProgress<string> _progress = new Progress<string>();
    /// <summary>
    /// Set by the reference capture during rendering, so it is null before the first render;
    /// ReadCalendars therefore calls it with ?.
    /// </summary>
    private VeldelorMessageBox? _messageBox;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex");

        builder.OpenComponent<VeldelorMessageBox>(2);
        builder.AddComponentReferenceCapture(3, value => _messageBox = (VeldelorMessageBox)value);
        builder.CloseComponent();

        builder.OpenComponent<TelerikTabStrip>(4);
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(tabs =>
        {
            tabs.OpenComponent<TabStripTab>(0);
            tabs.AddComponentParameter(1, "Title", "Calendar");
            tabs.AddAttribute(2, "ChildContent", (RenderFragment)RenderCalendarTab);
            tabs.CloseComponent();

            tabs.OpenComponent<TabStripTab>(3);
            tabs.AddComponentParameter(4, "Title", "Add manually");
            tabs.AddAttribute(5, "ChildContent", (RenderFragment)RenderManualTab);
            tabs.CloseComponent();
        }));
        builder.CloseComponent();

        // The error block is added only when a message is present; its fixed sequence numbers keep
        // the diff stable whether it appears or not.
        if (!string.IsNullOrEmpty(CalendarValidationError))
        {
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "k-form-error");
            builder.AddContent(8, CalendarValidationError);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void RenderCalendarTab(RenderTreeBuilder builder)
    {
        builder.OpenComponent<TelerikStackLayout>(0);
        builder.AddComponentParameter(1, "Spacing", "50px");
        builder.AddComponentParameter(2, "Orientation", StackLayoutOrientation.Vertical);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(layout =>
        {
            // Because ValueField is Address, both the bound value and the OnChange argument are
            // the room's address string. OnRead means the list comes from ReadCalendars on each
            // request, debounced by 300 ms while typing a filter.
            layout.OpenComponent<TelerikDropDownList<JoinAvailableRoom, string>>(0);
            layout.AddComponentParameter(1, "Id", "calendar-selector-dropdown");
            layout.AddComponentParameter(2, "TextField", "Name");
            layout.AddComponentParameter(3, "ValueField", "Address");
            layout.AddComponentParameter(4, "Value", VideoSystem.RoomAddress);
            layout.AddComponentParameter(5, "Width", "100%");
            layout.AddComponentParameter(6, "Title", "Available Calendars");
            layout.AddComponentParameter(7, "Filterable", true);
            layout.AddComponentParameter(8, "FilterDebounceDelay", 300);
            layout.AddComponentParameter(9, "Size", "lg");
            layout.AddComponentParameter(10, "OnRead", EventCallback.Factory.Create<DropDownListReadEventArgs>(this, ReadCalendars));
            layout.AddComponentParameter(11, "OnChange", EventCallback.Factory.Create<object>(this, SetRoomValues));
            layout.AddAttribute(12, "ItemTemplate", (RenderFragment<JoinAvailableRoom>)(room => item =>
            {
                item.OpenElement(0, "span");
                item.AddAttribute(1, "data-calendar-name", room?.Name);
                item.AddContent(2, room?.Name);
                item.CloseElement();
            }));
            layout.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderManualTab(RenderTreeBuilder builder)
    {
        builder.OpenComponent<TelerikStackLayout>(0);
        builder.AddComponentParameter(1, "Spacing", "50px");
        builder.AddComponentParameter(2, "Orientation", StackLayoutOrientation.Vertical);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(layout =>
        {
            // The form edits the shared VideoSystem object in place, so typed RoomName and
            // RoomAddress values land on the same model the dropdown writes.
            // DataAnnotationsValidator checks that model's attributes.
            layout.OpenComponent<TelerikForm>(0);
            layout.AddComponentParameter(1, "Model", (object)VideoSystem);
            layout.AddComponentParameter(2, "OnUpdate", EventCallback.Factory.Create<FormUpdateEventArgs>(this, OnAnyFieldChanged));
            layout.AddAttribute(3, "FormValidation", (RenderFragment)(validation =>
            {
                validation.OpenComponent<DataAnnotationsValidator>(0);
                validation.CloseComponent();
            }));
            layout.AddAttribute(4, "FormItems", (RenderFragment)(items =>
            {
                items.OpenComponent<FormItem>(0);
                items.AddComponentParameter(1, "Field", "RoomName");
                items.CloseComponent();

                items.OpenComponent<FormItem>(2);
                items.AddComponentParameter(3, "Field", "RoomAddress");
                items.CloseComponent();
            }));
            // An empty FormButtons fragment shows no form buttons, so edits are reported only
            // through OnUpdate.
            layout.AddAttribute(5, "FormButtons", (RenderFragment)(buttons => { }));
            layout.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private async Task OnAnyFieldChanged(FormUpdateEventArgs args)
    {
        await OnFormFieldChanged.InvokeAsync();
    }

    /// <summary>
    /// The steps run in a fixed order: filter, fetch, drop taken rooms, then re-add the current
    /// room. If the filter is "lab" and the current room is "Board Room", the provider's results
    /// lack it, and step four inserts it at the top so the dropdown can still show the selected
    /// value.
    /// </summary>
    private async Task ReadCalendars(DropDownListReadEventArgs args)
    {
        try
        {
            var filter = BuildFilter(args.Request.Filters) ?? string.Empty;
            var calendarProvider = await CalendarProviderFactory.Get();

            _availableRooms = await calendarProvider.GetCalendars(_progress, false, filter);
            _availableRooms.RemoveAll(IsCalendarUsedByAnotherVideoSystem);
            EnsureSelectedCalendarIsAvailable();
            args.Data = _availableRooms;
            args.Total = _availableRooms.Count;
        }
        catch (Exception ex)
        {
            const string error = "Failed to get calendar list from the calendar API, please reload the page to try again.";
            Logger.JalviviaError(ex, error);
            _messageBox?.ShowError(error);
            args.Data = Array.Empty<JoinAvailableRoom>();
            args.Total = 0;
        }
    }

    /// <summary>
    /// A non-empty address that is missing from the cache leaves VideoSystem unchanged. A null,
    /// empty or non-string argument clears the address, the name and RoomID. A change is reported
    /// in every case.
    /// </summary>
    private async Task SetRoomValues(object? arg)
    {
        var roomAddress = arg as string;
        if (!string.IsNullOrEmpty(roomAddress))
        {
            var matchingRoom = _availableRooms.Find(x => x.Address == roomAddress);
            if (matchingRoom is not null)
            {
                VideoSystem.RoomAddress = matchingRoom.Address;
                VideoSystem.RoomName = matchingRoom.Name;
            }
        }
        else
        {
            VideoSystem.RoomAddress = null;
            VideoSystem.RoomName = null;
            VideoSystem.RoomID = null;
        }

        // Treat room selection like any other form field change.
        await OnAnyFieldChanged(new FormUpdateEventArgs());
    }

    /// <summary>
    /// Comparisons ignore case. The system's own current address is always kept. Otherwise a room
    /// is dropped if any system with a different UniqueId uses it, for example when another system
    /// already has "A@x" and the provider returns "a@X".
    /// </summary>
    private bool IsCalendarUsedByAnotherVideoSystem(JoinAvailableRoom room)
    {
        if (string.Equals(room.Address, VideoSystem.RoomAddress, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return Config.VideoSystems.Any(videoSystem =>
            !string.Equals(videoSystem.UniqueId, VideoSystem.UniqueId, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(videoSystem.RoomAddress, room.Address, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Does nothing when no address is set or the list already contains it, ignoring case.
    /// Otherwise it inserts the room at index 0 and uses the address as the name when RoomName is
    /// blank.
    /// </summary>
    private void EnsureSelectedCalendarIsAvailable()
    {
        if (string.IsNullOrWhiteSpace(VideoSystem.RoomAddress) ||
            _availableRooms.Any(room => string.Equals(room.Address, VideoSystem.RoomAddress, StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        _availableRooms.Insert(0, new JoinAvailableRoom
        {
            Name = string.IsNullOrWhiteSpace(VideoSystem.RoomName)
                ? VideoSystem.RoomAddress
                : VideoSystem.RoomName,
            Address = VideoSystem.RoomAddress
        });
    }

    /// <summary>
    /// Only the value of the first simple descriptor is used; its operator and member are ignored.
    /// It returns null when none exists, which ReadCalendars turns into an empty string.
    /// </summary>
    private static string? BuildFilter(IList<IFilterDescriptor> filters)
    {
        var filter = GetFirstFilter(filters);

        if (filter is null)
        {
            return null;
        }

        var filterValue = filter.Value;
        return filterValue?.ToString();
    }

    /// <summary>
    /// Searches depth-first, descending into composite descriptors in order, and returns the first
    /// plain FilterDescriptor found, or null.
    /// </summary>
    private static FilterDescriptor? GetFirstFilter(IList<IFilterDescriptor> filters)
    {
        foreach (var filterDescriptor in filters)
        {
            if (filterDescriptor is FilterDescriptor descriptor)
            {
                return descriptor;
            }

            if (filterDescriptor is CompositeFilterDescriptor composite)
            {
                var nestedFilter = GetFirstFilter(composite.FilterDescriptors);

                if (nestedFilter is not null)
                {
                    return nestedFilter;
                }
            }
        }

        return null;
    }
}
