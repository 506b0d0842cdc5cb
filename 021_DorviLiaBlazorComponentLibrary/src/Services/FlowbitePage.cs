using Microsoft.AspNetCore.Components;

namespace DorviLia.BlazorComponentLibrary.Services
{
    /// <summary>
    /// A base class for Blazor pages that utilize Flowbite components.
    /// </summary>
    public abstract class FlowbitePage : ComponentBase
    {
        /// <summary>
        /// Set by the framework after construction, so it is not available in the constructor.
        /// </summary>
        [Inject]
        protected IFlowbiteService FlowbiteService { get; set; }


        /// <summary>
        /// Callback that runs after each page render.
        /// </summary>
        /// <param name="firstRender">Is this the first time this method has been called?</param>
        /// <returns>A completed task.</returns>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // We only want to initialize on the first render. If your page has dynamic Flowbite components, 
            // such as modals, then re-initialize when those components are fetched or rendered.
            if (firstRender)
            {
                // JS interop needs a rendered page, so initialization runs here rather than in
                // OnInitialized. The firstRender check limits it to once per component instance.
                await FlowbiteService.InitializeFlowbiteAsync();
            }

            await base.OnAfterRenderAsync(firstRender);
        }


        /// <summary>
        /// Re-initializes the Flowbite elements.
        /// </summary>
        /// <returns>A completed task.</returns>
        protected async Task ReInitializeFlowbiteElementsAsync()
        {
            // Call this after new Flowbite markup renders, because the first-render initialization
            // never runs again.
            await FlowbiteService.InitializeFlowbiteAsync();
        }
    }
}
