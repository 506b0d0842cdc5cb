namespace DorviLia.BlazorComponentLibrary.Services
{
    /// <summary>
    /// Service interfacing with the Flowbite Blazor framework.
    /// Components call this after rendering so interactive elements work.
    /// </summary>
    public interface IFlowbiteService
    {
        /// <summary>
        /// Initializes Flowbite components.
        /// Await the returned ValueTask only once.
        /// </summary>
        /// <returns>A <see cref="ValueTask"/> representing the asynchronous operation.</returns>
        ValueTask InitializeFlowbiteAsync();
    }
}
