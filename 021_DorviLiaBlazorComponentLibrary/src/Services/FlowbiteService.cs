using Microsoft.JSInterop;

namespace DorviLia.BlazorComponentLibrary.Services
{
    /// <summary>
    /// A service for interacting with Flowbite.
    /// </summary>
    public class FlowbiteService : IFlowbiteService
    {
        private readonly IJSRuntime _jsRuntime;


        public FlowbiteService(IJSRuntime jsRuntime)
        {
            _jsRuntime = jsRuntime;
        }


        /// <summary>
        /// Initializes Flowbite components.
        /// </summary>
        /// <returns>A <see cref="ValueTask"/> representing the asynchronous operation.</returns>
        public async ValueTask InitializeFlowbiteAsync()
        {
            // Requires a global flowbiteInterop.initializeFlowbite function on the page. If it is
            // missing, the call throws a JSException.
            await _jsRuntime.InvokeVoidAsync("flowbiteInterop.initializeFlowbite");
        }
    }
}
