using System;

namespace DorviLia.SMS.Library
{
    public static class RandomLong
    {
        /// <summary>
        /// Generates a random long number between the given min and max
        /// </summary>
        /// <param name="min"></param>
        /// <param name="max"></param>
        /// <param name="rnd">new instance is not created for each call.</param>
        /// <returns></returns>
        public static long LongRandom(long min, long max, Random rnd)
        {
            if (min > max)
            {
                throw new ArgumentException("minValue cannot be greater than maxValue");
            }

            if (min == max)
            {
                return min;
            }

            var buf = new byte[8];
            rnd.NextBytes(buf);
            // The remainder's absolute value lies in [0, max - min), so the result is in [min,
            // max) and max itself is never returned. For example, min 10 and max 20 give 10 to 19.
            return(Math.Abs((BitConverter.ToInt64(buf, 0) % (max - min))) + min);
        }
    }
}
