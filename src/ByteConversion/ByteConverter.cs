/*
 * Reads most-significant-first byte spans back into arrays of booleans, signed and unsigned
 * integers and floating-point numbers, matching the layout ArrayToBytesEncoder writes. It also has
 * helpers for NUL-terminated text, byte reversal and single-value reads. The array decoders size
 * their result as span length divided by element size and step through the span by that size, so
 * they need a length that is a whole multiple of it. BytesToLong dispatches on array length to
 * those decoders, and FlipInt16SignBit round-trips a value through the encoder and BytesToLong.
 * The floating-point readers reverse slices in place, which changes the caller's bytes.
 */
using ArrayEncoding;
using System;
using System.Text;
namespace ByteConversion
{
    internal class ByteConverter
    {
        #region BoolStuffs
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static bool IsNonZero(byte s)
        {
            // Masking a byte with 0xff leaves it unchanged, so only 0 gives false.
            return ((s & 0xff) != 0);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static bool[] ToBoolArray(Span<byte> s)
        {
            bool[] ap = new bool[s.Length];
            bool[] t = ap;
            for (int i = 0; i < s.Length; i++)
            {
                // Any nonzero byte, not just 1, becomes true: {0, 2, 1} gives {false, true, true}.
                t[i] = ((s[i] & 0xFF) != 0);
            }
            return t;
        }
        #endregion

        #region StringStuffs
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static string ReadNullTerminatedString(Span<byte> s)
        {
            char t = '\0';
            // The whole span is decoded with Encoding.Default, whose code page depends on the
            // runtime, and the text is cut at the first NUL character. With no NUL the full string
            // is returned, and an empty span gives an empty string.
            string ap = Encoding.Default.GetString(s.ToArray());
            int i = ap.IndexOf(t);
            if (i >= 0)
            {
                return ap.Substring(0, i);
            }
            else
            {
                return ap;
            }
        }
        #endregion

        #region UintegersS8
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static sbyte[] ToSByteArray(Span<byte> s)
        {
            int i = 0;
            sbyte[] ap = new sbyte[s.Length];
            sbyte[] t = ap;
            for (; i < s.Length; i++)
            {
                int i1 = s[i] & 0xff;
                // Bytes from 128 to 255 are shifted down by 256 into the negative range, so 200
                // becomes -56 and 255 becomes -1; lower values pass through unchanged.
                if (i1 >= 128)
                {
                    i1 = i1 - 255 - 1;
                }

                t[i] = (sbyte)i1;
            }

            return t;
        }
        #endregion

        #region Integerss16
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static short[] ToInt16Array(Span<byte> s)
        {
            short[] t = new short[s.Length / 2];
            // Each pair is read high byte first and cast to short, so {0xFF, 0xFE} gives -2. An
            // odd-length span makes the last pass read s[i + 1] past the end and throw
            // IndexOutOfRangeException.
            for (int i = 0; i < s.Length; i += 2)
            {
                short i0 = (short)((s[i] << 8) | s[i + 1]);
                t[i / 2] = i0;
            }
            return t;
        }
        #endregion

        #region int32stuffs
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static int[] ToInt32Array(Span<byte> s)
        {
            int[] t = new int[s.Length / 4];
            for (int i = 0; i < s.Length; i += 4)
            {
                // Shifting the first byte into the top eight bits can set the sign bit, so {0x80,
                // 0, 0, 0} gives int.MinValue. A length that is not a multiple of 4 throws on the
                // last, partial group.
                int i0 = (s[i] << 24) | (s[i + 1] << 16) | (s[i + 2] << 8) | (s[i + 3]);
                t[i / 4] = i0;
            }
            return t;
        }
        #endregion

        #region int64stuffs
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static long[] ToInt64Array(Span<byte> s)
        {
            long[] t = new long[s.Length / 8];
            for (int i = 0; i < s.Length; i += 8)
            {
                // Each byte is widened to long before shifting, because a shift of an int takes
                // its count modulo 32, and s[i] << 56 on an int would act as << 24.
                long i0 = ((long)s[i] << 56) | ((long)s[i + 1] << 48) | ((long)s[i + 2] << 40) | ((long)s[i + 3] << 32) |
                    ((long)s[i + 4] << 24) | ((long)s[i + 5] << 16) | ((long)s[i + 6] << 8) | (s[i + 7]);
                t[i / 8] = i0;
            }
            return t;
        }
        #endregion

        #region Bytestuffs
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static byte[] SpanToByteCopy(Span<byte> s)
        {
            // ToArray copies the span into a new array, so later writes to either side do not
            // affect the other.
            return s.ToArray();
        }
        #endregion

        #region uint16stuffs
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static ushort[] ToUInt16Array(Span<byte> s)
        {
            int i = 0;
            ushort[] ap = new ushort[s.Length / 2];
            ushort[] t = ap;
            for (; i < s.Length; i += 2)
            {
                // Compound assignment on a ushort narrows the result back at each step: {0x12,
                // 0x34} builds 0x12, then 0x1200, then 0x1234.
                ushort i1 = s[i];
                i1 <<= 8;
                i1 |= s[i + 1];
                t[i / 2] = i1;
            }

            return t;
        }
        #endregion

        #region uint32stuffs
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static uint[] ToUInt32Array(Span<byte> s)
        {
            uint[] t = new uint[s.Length / 4];
            for (int i = 0; i < s.Length; i += 4)
            {
                // The bytes are combined as an int, which goes negative when the top bit is set,
                // and the unchecked cast to uint restores the bit pattern: {0xFF, 0xFF, 0xFF,
                // 0xFF} gives 4294967295.
                uint i0 = (uint)(s[i] << 24 | (s[i + 1] << 16) | (s[i + 2] << 8) | (s[i + 3]));
                t[i / 4] = i0;
            }
            return t;
        }
        #endregion

        #region uint64stuffs
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static ulong[] ToUInt64Array(Span<byte> s)
        {
            ulong[] t = new ulong[s.Length / 8];
            for (int i = 0; i < s.Length; i += 8)
            {
                ulong i0 = ((ulong)s[i] << 56) | ((ulong)s[i + 1] << 48) | ((ulong)s[i + 2] << 40) | ((ulong)s[i + 3] << 32) |
                    ((ulong)s[i + 4] << 24) | ((ulong)s[i + 5] << 16) | ((ulong)s[i + 6] << 8) | (s[i + 7]);
                t[i / 8] = i0;
            }
            return t;
        }
        #endregion

        #region LittleEndian
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static Span<byte> ReverseSpan(Span<byte> s)
        {
            // Span.Reverse works in place, so the caller's memory under s is reversed, and the
            // returned span is the same view rather than a copy.
            s.Reverse();
            return s;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static byte[] ReverseBytes(byte[] s)
        {
            // Unlike ReverseSpan, this writes into a new array and leaves s untouched: {1, 2, 3}
            // gives {3, 2, 1}.
            byte[] t = new byte[s.Length];
            for (int i = 0; i < s.Length; i++)
            {
                t[s.Length - 1 - i] = s[i];
            }
            return t;
        }
        #endregion

        #region Convert
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static int ToUnsignedInt(byte s)
        {
            return (s & 0xff);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static byte[] SpanToBytes(Span<byte> s)
        {
            return s.ToArray();
        }
        #endregion

        #region Integers
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static long BytesToLong(byte[] s)
        {
            long r = 0;
            int i = s.Length;
            // The length picks the width. One byte gives 0 to 255, two bytes a signed 16-bit value
            // ({0xFF, 0xFF} gives -1), and four or eight bytes signed values. Any other length,
            // including 0, returns 0.
            switch (i)
            {
                case 1:
                    return (s[0] & 0xff);
                case 2:
                    return ToInt16Array(s)[0];
                case 3:
                    // Three bytes are padded with a leading zero before the 32-bit read, so the
                    // result is never negative: {0xFF, 0xFF, 0xFF} gives 16777215.
                    return ToInt32Array(new byte[] { 0x0, s[0], s[1], s[2] })[0];
                case 4:
                    return ToInt32Array(s)[0];
                case 8:
                    return ToInt64Array(s)[0];
                default:
                    return r;
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static long ReadFirstUInt32(Span<byte> s)
        {
            // The whole span is decoded before the first element is taken, so its length must be a
            // non-zero multiple of 4, and an empty span throws on [0]. Widening to long keeps
            // values above int.MaxValue positive.
            return ToUInt32Array(s)[0];
        }
        #endregion

        #region Floats
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static double[] ToDoubleArray(Span<byte> s)
        {
            double[] t = new double[s.Length / 8];
            for (int i = 0; i < s.Length; i += 8)
            {
                // Each 8-byte slice is reversed inside the caller's span before BitConverter reads
                // it. On a little-endian host the input is therefore read as
                // most-significant-first, and it is left byte-swapped per group after the call.
                Span<byte> span = ReverseSpan(s.Slice(i, 8));
                double i0 = BitConverter.ToDouble(span.ToArray(), 0);
                t[i / 8] = i0;
            }
            return t;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static float[] ToSingleArray(Span<byte> s)
        {
            float[] t = new float[s.Length / 4];
            for (int i = 0; i < s.Length; i += 4)
            {
                Span<byte> span = s.Slice(i, 4);
                Span<byte> span0 = span;
                span.Reverse();
                float i0 = BitConverter.ToSingle(span0.ToArray(), 0);
                t[i / 4] = i0;
            }
            return t;
        }
        #endregion

        #region FixedPoint
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static short FlipInt16SignBit(short s)
        {
            // Non-negative values already have bit 15 clear and come back unchanged.
            if (s >= 0)
            {
                return s;
            }

            // For a negative value the high byte is at least 0x80, so subtracting 128 clears bit
            // 15, and BytesToLong then reads the two bytes as a non-negative short. For example,
            // -1 ({0xFF, 0xFF}) becomes 32767 and -32768 becomes 0.
            byte[] @as = ArrayToBytesEncoder.IntToBigEndianBytes(s, 2);
            int t = @as[0] & 0xFF;
            t -= 128;
            @as[0] = (byte)t;
            return (short)BytesToLong(@as);
        }
        #endregion
    }
}
