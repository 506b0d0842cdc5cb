/*
 * Video system change states numbered 0 to 3; Working, being 0, is the default.
 */
namespace DorviLia.Appliance.Core.Library.Config.Models.VideoSystem
{
    public enum VideoSystemStatus
    {
        Working = 0,
        NewlyAdded = 1,
        Removed = 2,
        Changed = 3
    }
}
