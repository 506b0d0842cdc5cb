namespace DorviLia.lorravo.ConfigManagement
{
    /// <summary>
    /// Marks the settings of one listener (Pexip, Teams, CMS, Zoom, proxy).
    /// </summary>
    public interface IListenerConfig
    {
    }
}
