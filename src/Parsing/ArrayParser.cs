/*
 * Turns a space-separated text list into a typed array, with one method per element type. Each
 * method splits on single spaces and drops empty entries, so runs of spaces are tolerated and an
 * empty string yields an empty array. Tabs or other separators stay inside a token and make its
 * parse throw. Tokens are parsed into a same-size or wider type and then cast, so narrowing casts
 * wrap out-of-range values instead of throwing. Integer parses use the current culture, while
 * float and double use the invariant one.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using ResourceCrypto;

namespace Parsing
{
    class ArrayParser
    {
        /// <summary>
        /// Tokens are hexadecimal without a 0x prefix, which HexNumber rejects. Values above FF
        /// keep only the low byte: "1F FF 100" gives 31, 255, 0.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static byte[] ParseHexBytes(string s)
        {
            var values = s.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            byte[] result = new byte[values.Length];

            for (int i = 0; i < values.Length; i++)
            {
                var value = values[i];
                var parsed = uint.Parse(value, NumberStyles.HexNumber);

                result[i] = unchecked((byte)parsed);
            }

            return result;
        }

        /// <summary>
        /// Decimal tokens are parsed as uint and cut to the low byte: "300" gives 44 (300 - 256). A
        /// minus sign before a nonzero value throws OverflowException from uint.Parse.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static byte[] ParseByteArray(string s)
        {
            var values = s.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            byte[] result = new byte[values.Length];

            for (int i = 0; i < values.Length; i++)
            {
                var value = values[i];
                var parsed = uint.Parse(value);

                result[i] = unchecked ((byte)parsed);
            }

            return result;
        }

        /// <summary>
        /// Uses the same uint-then-narrow scheme at 16 bits: "70000" gives 4464 (70000 - 65536).
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static ushort[] ParseUShortArray(string s)
        {
            var values = s.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            ushort[] result = new ushort[values.Length];

            for (int i = 0; i < values.Length; i++)
            {
                var value = values[i];
                var parsed = uint.Parse(value);

                result[i] = unchecked ((ushort)parsed);
            }

            return result;
        }

        /// <summary>
        /// The cast to uint changes nothing. Values past uint.MaxValue throw in uint.Parse rather
        /// than wrapping.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static uint[] ParseUIntArray(string s)
        {
            var values = s.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            uint[] result = new uint[values.Length];

            for (int i = 0; i < values.Length; i++)
            {
                var value = values[i];
                var parsed = uint.Parse(value);

                result[i] = unchecked ((uint)parsed);
            }

            return result;
        }

        /// <summary>
        /// ulong.Parse already range-checks, so the cast changes nothing and out-of-range tokens
        /// throw.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static ulong[] ParseULongArray(string s)
        {
            var values = s.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            ulong[] result = new ulong[values.Length];

            for (int i = 0; i < values.Length; i++)
            {
                var value = values[i];
                var parsed = ulong.Parse(value);

                result[i] = unchecked ((ulong)parsed);
            }

            return result;
        }

        /// <summary>
        /// Tokens are parsed as int and keep the low byte as signed: "200" gives -56 and "-1" stays
        /// -1. Tokens outside the int range throw.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static sbyte[] ParseSByteArray(string s)
        {
            var values = s.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            sbyte[] result = new sbyte[values.Length];

            for (int i = 0; i < values.Length; i++)
            {
                var value = values[i];
                var parsed = int.Parse(value);

                result[i] = unchecked((sbyte)parsed);
            }

            return result;
        }

        /// <summary>
        /// Narrowing from int wraps: "40000" becomes -25536.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static short[] ParseShortArray(string s)
        {
            var values = s.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            short[] result = new short[values.Length];

            for (int i = 0; i < values.Length; i++)
            {
                var value = values[i];
                var parsed = int.Parse(value);

                result[i] = unchecked((short)parsed);
            }

            return result;
        }

        /// <summary>
        /// The parse type and the element type match, so nothing wraps, and out-of-range tokens
        /// throw OverflowException.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int[] ParseIntArray(string s)
        {
            var values = s.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            int[] result = new int[values.Length];

            for (int i = 0; i < values.Length; i++)
            {
                var value = values[i];
                var parsed = int.Parse(value);

                result[i] = unchecked((int)parsed);
            }

            return result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static long[] ParseLongArray(string s)
        {
            var values = s.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            long[] result = new long[values.Length];

            for (int i = 0; i < values.Length; i++)
            {
                var value = values[i];
                var parsed = long.Parse(value);

                result[i] = unchecked((long)parsed);
            }

            return result;
        }

        /// <summary>
        /// Each token must equal one of two resource strings counted as true or one of two counted
        /// as false. The == comparison is ordinal and case-sensitive. Any other token aborts the
        /// whole parse with an Exception whose message wraps the token between two more resource
        /// strings.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool[] ParseBoolArray(string s)
        {
            var values = s.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            bool[] result = new bool[values.Length];

            for (int i = 0; i < values.Length; i++)
            {
                if (values[i] == ResourceDecryptor.GetResourceString(18668) || values[i] == ResourceDecryptor.GetResourceString(18674))
                {
                    result[i] = true;
                }
                else if (values[i] == ResourceDecryptor.GetResourceString(17494) || values[i] == ResourceDecryptor.GetResourceString(18686))
                {
                    result[i] = false;
                }
                else
                {
                    throw new Exception(ResourceDecryptor.GetResourceString(18700) + values[i] + ResourceDecryptor.GetResourceString(18748));
                }
            }

            return result;
        }

        /// <summary>
        /// With the invariant culture the decimal separator is a period on any machine locale, so
        /// "1.5" reads as 1.5 everywhere. The float cast changes nothing.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static float[] ParseFloatArray(string s)
        {
            var values = s.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            float[] result = new float[values.Length];

            for (int i = 0; i < values.Length; i++)
            {
                var value = values[i];
                var parsed = float.Parse(value, CultureInfo.InvariantCulture);

                result[i] = unchecked((float)parsed);
            }

            return result;
        }

        /// <summary>
        /// Follows the same invariant-culture rule as ParseFloatArray, at double precision.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static double[] ParseDoubleArray(string s)
        {
            var values = s.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            double[] result = new double[values.Length];

            for (int i = 0; i < values.Length; i++)
            {
                var value = values[i];
                var parsed = double.Parse(value, CultureInfo.InvariantCulture);

                result[i] = unchecked((double)parsed);
            }

            return result;
        }

    }
}
