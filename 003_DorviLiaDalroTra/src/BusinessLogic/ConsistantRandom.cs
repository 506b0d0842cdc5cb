/*
 * Generates a repeatable pseudo-random sequence: one int seed always yields the same numbers,
 * since every value comes from a 55-entry subtractive table held by the instance. The seed
 * constructor fills and mixes SeedArray. Each InternalSample call then subtracts two entries,
 * stores the result back and moves both cursors, so Sample, Next and NextBytes all draw from one
 * stream in call order.
 */
using System;
using DorviLia.DalroTra.Interfaces;

namespace DorviLia.DalroTra.BusinessLogic;

/// <summary>
/// Consistent random class that can be used instead of system random, as this will
/// always generate the same random numbers, where system stuff is to prevent this behavior.
/// Can be usedd to de-/encrypt consistently. You're welcome :)
/// </summary>
public class ConsistantRandom : Random
{
    private const int MBIG = Int32.MaxValue;
    private const int MSEED = 161803398;
    private const int MZ = 0;

    private int inext;
    private int inextp;
    private int[] SeedArray = new int[56];

    /// <summary>
    /// The tick count gives a different sequence on each run.
    /// </summary>
    public ConsistantRandom() : this(Environment.TickCount)
    {
    }

    public ConsistantRandom(ISeed seedgenerator) : this(seedgenerator.GetSeed())
    {
        // done
    }

    public ConsistantRandom(int seed)
    {
        int ii;
        int mj, mk;

        // Math.Abs(Int32.MinValue) would overflow, so that seed maps to Int32.MaxValue; a seed and
        // its negation give the same sequence.
        int subtraction = (seed == Int32.MinValue) ? Int32.MaxValue : Math.Abs(seed);
        mj = MSEED - subtraction;

        SeedArray[55] = mj;
        mk = 1;
        for (int i = 1; i < 55; i++)
        {
            // Since 21 and 55 are coprime, ii reaches each slot 1..54 exactly once.
            ii = (21 * i) % 55;
            SeedArray[ii] = mk;
            mk = mj - mk;
            if (mk < 0)
            {
                mk += MBIG;
            }
            mj = SeedArray[ii];
        }

        for (int k = 1; k < 5; k++)
        {
            for (int i = 1; i < 56; i++)
            {
                SeedArray[i] -= SeedArray[1 + (i + 30) % 55];
                if (SeedArray[i] < 0)
                {
                    SeedArray[i] += MBIG;
                }
            }
        }
        inext = 0;
        inextp = 21;
    }

    protected override Double Sample()
    {
        return (InternalSample() * (1.0 / MBIG));
    }

    private int InternalSample()
    {
        int retVal;
        int locINext = inext;
        int locINextp = inextp;

        if (++locINext >= 56)
        {
            locINext = 1;
        }

        if (++locINextp >= 56)
        {
            locINextp = 1;
        }

        retVal = SeedArray[locINext] - SeedArray[locINextp];

        if (retVal == MBIG)
        {
            retVal--;
        }

        if (retVal < 0)
        {
            retVal += MBIG;
        }

        SeedArray[locINext] = retVal;

        inext = locINext;
        inextp = locINextp;

        return retVal;
    }

    // Reurns an int value in the range [0, Int32.MaxValue>
    public override int Next()
    {
        return InternalSample();
    }

    private double GetSampleForLargeRange()
    {
        int result = InternalSample();

        // A second draw sets the sign; result + MBIG - 1 then lies in [0, 2*MBIG - 2], so dividing
        // by 2*MBIG - 1 keeps d in [0, 1).
        bool negative = (InternalSample() % 2 == 0);
        if (negative)
        {
            result = -result;
        }

        double d = result;
        d += (Int32.MaxValue - 1);
        d /= 2 * (uint)Int32.MaxValue - 1;
        return d;
    }

    // Reurns an int value in the range [minValue, maxValue>
    public override int Next(int minValue, int maxValue)
    {
        if (minValue > maxValue)
        {
            throw new ArgumentOutOfRangeException("minValue");
        }

        // Example: Next(2, 43252) has range 43250 and returns 2 plus Sample() * 43250 truncated,
        // i.e. 2..43251; ranges above Int32.MaxValue take the two-draw path.
        long range = (long)maxValue - minValue;
        if (range <= (long)Int32.MaxValue)
        {
            return ((int)(Sample() * range) + minValue);
        }
        else
        {
            return (int)((long)(GetSampleForLargeRange() * range) + minValue);
        }
    }

    public override void NextBytes(byte[] buffer)
    {
        if (buffer == null)
        {
            throw new ArgumentNullException("buffer");
        }

        for (int i = 0; i < buffer.Length; i++)
        {
            // Keeps the low 8 bits of one draw per byte.
            buffer[i] = (byte)(InternalSample() % (Byte.MaxValue + 1));
        }
    }
}
