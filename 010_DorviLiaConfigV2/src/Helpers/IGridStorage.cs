/*
 * Saves Telerik grid state under a string key and loads a list of column states by key.
 */
using Telerik.Blazor.Components;

namespace DorviLia.ConfigV2.Helpers
{
    public interface IGridStorage
    {
        Task SaveGridState<T>(string key, GridState<T> gridState);
        Task<List<SynergyGridColumnState>> LoadGridColumnStates(string key);
    }
}
