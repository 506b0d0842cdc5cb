/*
 * Holds a sidebar heading together with the page entries shown beneath it.
 */
using DorviLia.ConfigV2.Helpers.Navigation;

namespace DorviLia.ConfigV2.Components.Layout;

public sealed record SidebarNavGroup(string Title, List<PageItem> Items);
