/*
 * A cache that can be flushed and can report how many entries it holds.
 */
namespace DorviLia.lorravo.Database
{
    public interface ITimeBasedCaching
    {
        void Flush();

        int CacheCount();
    }
}
