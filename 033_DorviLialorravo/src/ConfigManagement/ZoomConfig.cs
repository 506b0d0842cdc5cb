/*
 * Listener settings for Zoom; it adds no properties of its own.
 */
namespace DorviLia.lorravo.ConfigManagement
{
    public class ZoomConfig : IListenerConfig
    {
        public ZoomConfig() { }
    }
}
