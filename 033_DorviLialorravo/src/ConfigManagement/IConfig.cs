namespace DorviLia.lorravo.ConfigManagement
{
    /// <summary>
    /// The key the settings are registered under; callers cast it back to Config.
    /// </summary>
    public interface IConfig<T>
    {
    }
}
