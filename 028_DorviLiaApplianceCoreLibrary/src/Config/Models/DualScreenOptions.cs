/*
 * Screen modes numbered 0 to 3; DualScreenPlus, being 0, is the default.
 */
namespace DorviLia.Appliance.Core.Library.Config.Models
{
    public enum DualScreenOptions
    {
        DualScreenPlus = 0,
        DualScreen = 1,
        ScreenMirroring = 2,
        Single = 3
    }
}
