using System.Threading.Tasks;

namespace DorviLia.BlazorComponentLibrary.Services
{
    /// <summary>
    /// Components call this after rendering so interactive elements work.
    /// </summary>
    public interface IFlowbiteService
    {
        /// <summary>
        /// Await the returned ValueTask only once.
        /// </summary>
        ValueTask InitializeFlowbiteAsync();
    }
}
