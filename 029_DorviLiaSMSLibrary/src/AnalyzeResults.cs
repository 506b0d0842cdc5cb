/*
 * Converts between the AnalyzeResult enum and its lowercase string form, with one constant per
 * value so that both switches use the same text.
 */
using System;

namespace DorviLia.SMS.Library
{
    public static class AnalyzeResults
    {
        public const string Inconclusive = "inconclusive";
        public const string PresenceDetected = "presencedetected";
        public const string EmptyRoomDetected = "emptyroomdetected";

        /// <summary>
        /// Matching is exact and case-sensitive, so "PresenceDetected" or null throws
        /// ArgumentException instead of mapping to a value.
        /// </summary>
        public static AnalyzeResult ToEnum(string value)
        {
            switch(value)
            {
                case Inconclusive:
                    return AnalyzeResult.Inconclusive;
                case PresenceDetected:
                    return AnalyzeResult.PresenceDetected;
                case EmptyRoomDetected:
                    return AnalyzeResult.EmptyRoomDetected;
                default:
                    throw new ArgumentException();
            }
        }

        /// <summary>
        /// Any value outside the three named members, such as a cast integer, throws
        /// ArgumentException.
        /// </summary>
        public static string FromEnum(AnalyzeResult value)
        {
            switch (value)
            {
                case AnalyzeResult.Inconclusive:
                    return Inconclusive;
                case AnalyzeResult.PresenceDetected:
                    return PresenceDetected;
                case AnalyzeResult.EmptyRoomDetected:
                    return EmptyRoomDetected;
                default:
                    throw new ArgumentException();
            }
        }
    }
}
