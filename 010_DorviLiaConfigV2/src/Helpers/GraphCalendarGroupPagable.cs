/*
 * Serves pages of calendar groups to a picker. It caches what Graph has returned and sorts
 * locally, putting groups already selected in the join-by-ID config first. State is kept across
 * calls: the cached items, the total count, the next link and the current filter. One instance
 * therefore serves one browsing sequence, and a change of filter clears the cache. Each call
 * fetches at most one more Graph page and then returns the requested slice.
 */
using Newtonsoft.Json;
using DorviLia.Config.Library.Models.V2;
using DorviLia.Config.Library.Models.ViewModels;
using System;
using System.Collections.Generic;

namespace DorviLia.ConfigV2.Helpers
{
    public class GraphCalendarGroupPagable
    {
        private ICalendarGroupFetcher _calendarGroupFetcher;
        private string _nextLink = String.Empty;
        private int _count = 0;
        List<GraphGroupViewModel> _items = new List<GraphGroupViewModel>();
        private string _currentFilter = String.Empty;

        public GraphCalendarGroupPagable(ICalendarGroupFetcher calendarGroupFetcher)
        {
            _calendarGroupFetcher = calendarGroupFetcher;
            Reset(String.Empty);
        }
        public async Task<CalendarGroupPage> GetPage(FullConfig config, GraphConnection graphConnection, int pageSize, int skip, string filter)
        {
            if (_currentFilter != filter)
            {
                Reset(filter);
            }
            _currentFilter = filter;

            // When the cache is empty, configured groups whose names contain the filter (ignoring
            // case) are added first. This way they appear even if Graph's search does not return
            // them.
            if (_items.Count == 0 && config.JoinById.JoinByIdGroups.Any())
            {
                var priorityRooms = config.JoinById.JoinByIdGroups.Where(x => string.IsNullOrEmpty(filter) || x.Name.Contains(filter, StringComparison.OrdinalIgnoreCase)).ToList();
                _items.AddRange(priorityRooms);
            }

            // Only one Graph page is fetched per call. For example, with 10 cached items, skip 20
            // and pageSize 10, one fetch happens, and if it brings 10 more the slice starting at
            // 20 is empty.
            if (_items.Count < (skip + pageSize))
            {
                // An empty link triggers a first-page request. Groups already cached, including
                // the seeded config groups, are dropped by Id, so a repeated first page adds
                // nothing new.
                if (string.IsNullOrEmpty(_nextLink))
                {
                    var filledPage = await _calendarGroupFetcher.GetCalendarGroupStart(graphConnection, pageSize, skip, filter);

                    _items.AddRange(filledPage.CalendarGroups.Where(x => !_items.Exists(y => y.Id == x.Id)));
                    // The total comes from Graph's count for the search. It does not include
                    // seeded groups that the search did not return.
                    _count = filledPage.Count;
                    _nextLink = filledPage.NextLink;
                }
                else
                {
                    var filledPage = await _calendarGroupFetcher.GetNext(graphConnection, _nextLink);

                    _items.AddRange(filledPage.CalendarGroups.Where(x => !_items.Exists(y => y.Id == x.Id)));
                    _nextLink = filledPage.NextLink;
                }
            }

            List<GraphGroupViewModel> priorityGroups = config.JoinById.JoinByIdGroups;
            // The whole cache is re-sorted on every call: selected groups first, then by name.
            // Newly fetched groups therefore fall into place, and earlier slices can shift.
            var _itemsToReturn = _items
                .OrderByDescending(group => priorityGroups.Any(selectedGroup => selectedGroup.Id == group.Id))
                .ThenBy(group => group.Name);

            var page = new CalendarGroupPage
            {
                CalendarGroups = _itemsToReturn.Skip(skip).Take(pageSize).ToList(),
                Count = _count
            };
            return page;
        }

        /// <summary>
        /// Clears the count, the link and the cached items. The caller sets the new filter.
        /// </summary>
        public void Reset(string filter)
        {
            _count = 0;
            _nextLink = String.Empty;
            _items.Clear();

        }
    }
}
