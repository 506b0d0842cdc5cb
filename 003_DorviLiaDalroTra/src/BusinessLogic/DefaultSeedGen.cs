/*
 * Always returns the same fixed seed, so generators seeded from it repeat their sequence.
 */
using DorviLia.DalroTra.Interfaces;

namespace DorviLia.DalroTra.BusinessLogic;

public class DefaultSeedGen : ISeed
{
    public int GetSeed()
    {
        return 2352343;
    }
}
