namespace DorviLia.BlazorComponentLibrary.Services
{
    /// <summary>
    /// Service interfacing with the Flowbite Blazor framework.
    /// </summary>
    public interface IFlowbiteService
    {
        /// <summary>
        /// Initializes Flowbite components.
        /// </summary>
        /// <returns>A <see cref="ValueTask"/> representing the asynchronous operation.</returns>
        ValueTask InitializeFlowbiteAsync();
    }
}
