namespace DorviLia.lorravo.Models.Normalized
{
    /// <summary>
    /// Marks a normalized call record.
    /// </summary>
    public interface ICDR
    {
    }
}
