/*
 * Saves and loads grid state as JSON in the browser's localStorage through JS interop. The same
 * key is used to write a state and to read it back. Load methods return null when nothing is
 * stored under the key. Any failure is logged with its message and then rethrown, so callers still
 * see it.
 */
using System.Text.Json;
using Microsoft.JSInterop;
using Microsoft.JSInterop.Implementation;
using Telerik.Blazor.Components;
using DorviLia.Core.Library.Log.ModernLog;

namespace DorviLia.ConfigV2.Helpers
{
    public class GridStorageBrowser : IGridStorage
    {
        private ILogger<GridStorageBrowser> _logger;
        private IJSRuntime _jsRuntime;

        public GridStorageBrowser(ILogger<GridStorageBrowser> logger, IJSRuntime jsRuntime)
        {
            _logger = logger;
            _jsRuntime = jsRuntime;
        }
    
        public async Task SaveGridState<T>(string key, GridState<T> gridState)
        {
            
            try
            {
                // Overwrites any value already stored under the key.
                await _jsRuntime.InvokeVoidAsync("localStorage.setItem", key, JsonSerializer.Serialize<GridState<T>>(gridState));
            }
            catch (Exception e)
            {
                this._logger.JalviviaError("Error saving grid state, ex: {errorMessage}",
                        new object[] { e.Message });
                // A bare throw keeps the original stack trace for the caller.
                throw;
            }

        }

        public async Task<GridState<T>> LoadGridState<T>(string key)
        {
            try
            {
                var json = await _jsRuntime.InvokeAsync<string>("localStorage.getItem", key);
                // A missing key comes back as null, and an empty string is treated the same way,
                // so the caller gets null and not a parse error.
                if (string.IsNullOrEmpty(json)) return null;
                var gridState = JsonSerializer.Deserialize<GridState<T>>(json);
                return gridState;
            }
            catch (Exception e)
            {
                this._logger.JalviviaError("Error loading grid state, ex: {errorMessage}",
                    new object[] { e.Message });
                throw;
            }
        }

        public async Task<List<SynergyGridColumnState>> LoadGridColumnStates(string key)
        {
            try
            {
                var json = await _jsRuntime.InvokeAsync<string>("localStorage.getItem", key);
                if (string.IsNullOrEmpty(json)) return null;


                // Reads the same stored JSON but binds only a ColumnStates array; other properties
                // are ignored. If the stored text is "null", Deserialize returns null and the
                // method returns null.
                var gridState = JsonSerializer.Deserialize<SynergyGridState>(json);
                return gridState?.ColumnStates;
            }
            catch (Exception e)
            {
                this._logger.JalviviaError("Error loading grid state, ex: {errorMessage}",
                    new object[] { e.Message });
                throw;
            }
        }
    }

    public class SynergyGridState
    {
        /// <summary>
        /// Starts as an empty list, but JSON that sets ColumnStates to null will replace it with
        /// null.
        /// </summary>
        public List<SynergyGridColumnState> ColumnStates { get; set; } = new();
    }

    public class SynergyGridColumnState
    {
        public int Index { get; set; }
        public string Width { get; set; }
        public bool? Visible { get; set; }
        public bool Locked { get; set; }
        public string Id { get; set; }
        public string Field { get; set; }
    }
}
