/*
 * Backs a Telerik grid that lists Graph calendar groups one page at a time and lets the user pick
 * groups for join-by-id. On each grid read, the first filter value becomes a search key and the
 * injected pager returns one page. Member counts are then fetched only for groups on that page
 * that are not yet in the count dictionary. Toggling a row adds the group to, or removes it from,
 * the config's join-by-id list, then passes that config to the parent through the callback. A
 * page-read failure shows a message box and is logged, while a count failure is only logged.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using DorviLia.BlazorComponentLibrary.Components;
using DorviLia.Config.Library.Models.V2;
using DorviLia.Config.Library.Models.ViewModels;
using DorviLia.ConfigV2.Helpers;
using DorviLia.Core.Library.Log.ModernLog;
using Telerik.Blazor.Components;
using Telerik.DataSource;

using Microsoft.AspNetCore.Components.Forms;
using System.Diagnostics;

namespace DorviLia.ConfigV2.Components.JoinById
{
    [Authorize(Policy = "ConfigAccess")]
    public partial class JoinByIdForm : ComponentBase
    {
        private List<GraphGroupViewModel> _groups = new();

        private bool _loaderContainerVisible = false;

        private VeldelorMessageBox? _messageBox;

        private int _pageSize = 15;
        /// <summary>
        /// Caches member counts by group id across grid reads, so each group's count is fetched
        /// once; a value may be null if the fetcher returns null.
        /// </summary>
        private Dictionary<string, int?> _groupMemberCounts = [];

        [Parameter, EditorRequired]
        public FullConfig Config { get; set; } = null!;

        [Parameter]
        public GraphConnection? GraphConnection { get; set; }

        [Parameter]
        public EventCallback<JoinByIdConfig> OnSelectionChange { get; set; }

        [Inject]
        private ILogger<JoinByIdForm> Logger { get; set; } = null!;

        [Inject]
        private ICalendarGroupFetcher CalendarGroupFetcher { get; set; } = null!;

        [Inject]
        private GraphCalendarGroupPagable GraphCalendarGroupPagable { get; set; } = null!;

        protected override void OnInitialized()
        {
            // The loader stays visible until the first grid read ends, because OnReadHandler hides
            // it in its finally block.
            _loaderContainerVisible = true;

            // Starts the pager from an empty search key before the grid asks for its first page.
            GraphCalendarGroupPagable.Reset("");

            base.OnInitialized();
        }

        private async Task GetGroupMemberCounts(List<GraphGroupViewModel> groups)
        {
            var stopWatch = Stopwatch.StartNew();
            try
            {

                // Get the member counts and update the dictionary
                if (GraphConnection != null)
                {
                    // All ids go to the fetcher in one call, and each returned entry adds or
                    // overwrites the dictionary entry for its group id.
                    var memberCounts = await CalendarGroupFetcher.GetGroupMemberCount(GraphConnection, [.. groups.Select(x => x.Id)]);

                    foreach (var groupMemberCount in memberCounts)
                    {
                        _groupMemberCounts[groupMemberCount.Key] = groupMemberCount.Value;
                    }
                }



            }
            catch (Exception ex)
            {
                // The error is logged and swallowed, so a count failure never fails the grid read
                // that awaited this method.
                Logger.JalviviaError(ex, $"Failed to get group member counts. {ex.Message}");
            }

            // Timing is stopped and logged whether or not the fetch succeeded.
            stopWatch.Stop();

            Logger.JalviviaDebug($"GetGroupMemberCounts: Processed {groups.Count.ToString()} Graph groups in {stopWatch.ElapsedMilliseconds.ToString()} ms");
        }

        private async Task OnReadHandler(GridReadEventArgs arg)
        {
            try
            {
                // If the Connection is available, query groups from Graph
                if (GraphConnection != null)
                {
                    // Build the search key from the query string
                    string searchKey = BuildFilter(arg.Request.Filters) ?? string.Empty;

                    // The grid's page size and skip are passed to the pager unchanged, together
                    // with the search key, which is empty when no filter is set.
                    CalendarGroupPage groupPage = await GraphCalendarGroupPagable.GetPage(Config, GraphConnection, arg.Request.PageSize, arg.Request.Skip, searchKey);

                    // The page's Count becomes the grid's total item count, which drives the
                    // grid's pager.
                    arg.Total = groupPage.Count;
                    arg.Data = groupPage.CalendarGroups.ToList();
                    _totalNumber = groupPage.Count;

                    List<GraphGroupViewModel> groupViewModels = new();
                    foreach (var group in groupPage.CalendarGroups)
                    {
                        // Groups that already have a cached count are left out, so showing a page
                        // again sends no new count request for them.
                        if (!_groupMemberCounts.ContainsKey(group.Id))
                            groupViewModels.Add(group);
                    }

                    await GetGroupMemberCounts(groupViewModels);
                }
            }
            catch (Exception ex)
            {
                string msg = $"Failed to get groups page, {ex.Message}";
                _messageBox?.ShowError(msg, "", true);
                Logger.JalviviaError(msg);
            }
            finally
            {
                // This runs even when there is no connection or the read fails, so the loader is
                // hidden after the first read attempt.
                _loaderContainerVisible = false;
            }
        }

        /// <summary>
        /// Returns null when the filters hold no plain descriptor, or else the first descriptor's
        /// value as text, with a null value giving an empty string; for example, a composite that
        /// wraps a descriptor with value "sales" yields "sales".
        /// </summary>
        private string? BuildFilter(IList<IFilterDescriptor> filters)
        {

            FilterDescriptor? filter = this.GetFirstFilter(filters);
            if (filter is null)
            {
                return null;
            }

            var filterValue = filter?.Value?.ToString() ?? "";

            return filterValue;
        }

        /// <summary>
        /// Searches depth first in list order: a plain descriptor is returned at once, a composite
        /// is searched recursively and skipped if it holds none, and an empty list gives null.
        /// </summary>
        private FilterDescriptor? GetFirstFilter(IList<IFilterDescriptor> filters)
        {
            foreach (IFilterDescriptor filter in filters)
            {
                if (filter is FilterDescriptor)
                {
                    return (FilterDescriptor)filter;
                }

                if (filter is CompositeFilterDescriptor)
                {
                    FilterDescriptor? first = this.GetFirstFilter(((CompositeFilterDescriptor)filter).FilterDescriptors);
                    if (first is not null)
                    {
                        return first;
                    }
                }
            }

            return null;
        }

        private async Task OnToggleChanged(GraphGroupViewModel group, bool value)
        {
            if (value)
            {
                Config.JoinById.JoinByIdGroups.Add(group);
            }
            else
            {
                // Removal matches by Id and drops every entry with that id.
                Config.JoinById.JoinByIdGroups.RemoveAll(x => x.Id == group.Id);
            }

            // The parent receives the same JoinById object that was just changed.
            await OnSelectionChange.InvokeAsync(Config.JoinById);
        }

        
        private int _totalNumber;
    }
}
