/*
 * Builds local-time timestamp strings by passing the current date and time parts to a format
 * string fetched from ResourceDecryptor. The second method also passes milliseconds.
 */
using System;
using System.Runtime.CompilerServices;
using ResourceCrypto;

namespace Diagnostics
{
    internal class DateStamp
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTimestamp()
        {
            // DateTime.Now is read once so every part comes from the same instant. Separate Now
            // calls could straddle a second or day boundary and mix values.
            DateTime now = DateTime.Now;
            return string.Format(ResourceDecryptor.GetResourceString(18774), now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTimestampWithMilliseconds()
        {
            DateTime now = DateTime.Now;
            return string.Format(ResourceDecryptor.GetResourceString(18854), now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second, now.Millisecond);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]

        public static bool CheckTrialPeriod()
        {
            return true;
        }
    }
}
