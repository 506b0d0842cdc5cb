/*
 * Listener configuration that has no settings beyond a parameterless constructor.
 */
namespace DorviLia.lorravo.ConfigManagement
{
    public class CMSconfig : IListenerConfig
    {
        public CMSconfig()
        {
        }
    }
}
