/*
 * Turns arrays of booleans, integers and floating-point numbers into flat byte arrays. Each
 * element is written most significant byte first and packed back to back, starting at element size
 * times its position. The integer methods split values with masks and shifts. The 64-bit and
 * floating-point methods take BitConverter's bytes and reverse them with
 * ByteConverter.ReverseBytes. Every method allocates a fresh output array, keeps no state, returns
 * an empty array for empty input and throws on a null array when it reads its Length.
 */
using ByteConversion;
using System;
namespace ArrayEncoding
{
    internal class ArrayToBytesEncoder
    {
        #region bytes
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static byte[] CloneBytes(byte[] s)
        {
            // Array.Clone gives a new array with the same bytes, so later writes to either array
            // do not reach the other.
            return (byte[])s.Clone();
        }
        #endregion

        #region Bools
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static byte[] BoolsToBytes(bool[] s)
        {
            // There is one output byte per flag: true becomes 1 and false becomes 0, so {true,
            // false} gives {1, 0}.
            byte[] t = new byte[s.Length];
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i])
                {
                    t[i] = 1;
                }
                else
                {
                    t[i] = 0;
                }
            }
            return t;
        }
        #endregion

        #region signed 8-bit integers
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static byte[] SBytesToBytes(sbyte[] s)
        {
            byte[] t = new byte[s.Length];
            for (int i = 0; i < s.Length; i++)
            {
                // The cast keeps the two's-complement bit pattern in the default unchecked
                // context, so -1 becomes 255 and -128 becomes 128.
                t[i] = (byte)s[i];
            }
            return t;
        }
        #endregion

        #region integers-16 bits
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static byte[] Int16sToBytes(short[] s)
        {
            // Each element takes two bytes, high byte first: 0x1234 gives 0x12 then 0x34, and -2
            // (0xFFFE) gives 0xFF then 0xFE.
            byte[] t = new byte[s.Length * 2];
            for (int i = 0; i < s.Length; i++)
            {
                t[2 * i] = (byte)((s[i] & 0xff00) >> 8);
                t[(2 * i) + 1] = (byte)(s[i] & 0xff);
            }
            return t;
        }
        #endregion

        #region integers 32 bits
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static byte[] Int32sToBytes(int[] s)
        {
            byte[] t = new byte[s.Length * 4];
            for (int i = 0; i < s.Length; i++)
            {
                // The uint mask makes the expression long, so the sign-extended value is masked
                // down to its top byte before the shift. As a result, -1 yields 0xFF in all four
                // positions, and 0x12345678 yields 0x12, 0x34, 0x56, 0x78.
                t[4 * i] = (byte)((s[i] & 0xff000000) >> 24);
                t[4 * i + 1] = (byte)((s[i] & 0xff0000) >> 16);
                t[4 * i + 2] = (byte)((s[i] & 0xff00) >> 8);
                t[4 * i + 3] = (byte)(s[i] & 0xff);
            }
            return t;
        }
        #endregion

        #region Bytes3
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static byte[] IntToBigEndianBytes(int s, int t)
        {
            // A size of 2 keeps only the low 16 bits, so 0x12345 gives 0x23, 0x45. Any other size,
            // not just 4, returns all four bytes of s.
            if (t == 2)
            {
                return new byte[]
                {
                    (byte)((s & 0xff00) >> 8), (byte)(s & 0xff)
                };
            }
            else
            {
                return new byte[]
                {
                    (byte)((s & 0xff000000) >> 24), (byte)((s & 0xff0000) >> 16), (byte)((s & 0xff00) >> 8), (byte)(s & 0xff)
                };
            }
        }
        #endregion

        #region Integers 64bits
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static byte[] Int64sToBytes(long[] s)
        {
            byte[] t = new byte[s.Length * 8];
            for (int i = 0; i < s.Length; i++)
            {
                // BitConverter returns the bytes in host order. Reversing them gives
                // most-significant-first output when BitConverter.IsLittleEndian is true, and each
                // element's eight bytes then land at offset 8 * i.
                byte[] ap = new byte[8];
                Array.Copy(BitConverter.GetBytes(s[i]), ap, 8);
                ap = ByteConverter.ReverseBytes(ap);
                Array.Copy(ap, 0, t, 8 * i, 8);
            }
            return t;
        }
        #endregion integers 64bits

        #region Integers 16 bits
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static byte[] UInt16sToBytes(ushort[] s)
        {
            byte[] t = new byte[s.Length * 2];
            for (int i = 0; i < s.Length; i++)
            {
                // Same layout as Int16sToBytes: 0xABCD gives 0xAB then 0xCD.
                t[2 * i] = (byte)((s[i] & 0xff00) >> 8);
                t[2 * i + 1] = (byte)(s[i] & 0xff);
            }
            return t;
        }
        #endregion Integers 16 bits


        #region Integers 32 bits
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static byte[] UInt32sToBytes(uint[] s)
        {
            byte[] t = new byte[s.Length * 4];
            for (int i = 0; i < s.Length; i++)
            {
                // Four bytes per value, top byte first: 0x01020304 gives 0x01, 0x02, 0x03, 0x04.
                t[4 * i] = (byte)((s[i] & 0xff000000) >> 24);
                t[4 * i + 1] = (byte)((s[i] & 0xff0000) >> 16);
                t[(4 * i) + 2] = (byte)((s[i] & 0xff00) >> 8); ;
                t[(4 * i) + 3] = (byte)(s[i] & 0xff); ;
            }
            return t;
        }
        #endregion

        #region Integers 64bits
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static byte[] UInt64sToBytes(ulong[] s)
        {
            byte[] t = new byte[s.Length * 8];
            for (int i = 0; i < s.Length; i++)
            {
                // Uses the same reversal of BitConverter bytes as Int64sToBytes, so a ulong and a
                // long with equal bits encode identically.
                byte[] ap = new byte[8];
                Array.Copy(BitConverter.GetBytes(s[i]), ap, 8);
                ap = ByteConverter.ReverseBytes(ap);
                Array.Copy(ap, 0, t, 8 * i, 8);
            }
            return t;
        }
        #endregion Integers 64bits

        #region Floats
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static byte[] SinglesToBytes(float[] s)
        {
            byte[] t = new byte[s.Length * 4];
            for (int i = 0; i < s.Length; i++)
            {
                // The IEEE 754 single-precision bits from BitConverter are reversed as in the
                // 64-bit methods. So 1.0f, whose bits are 0x3F800000, gives 0x3F, 0x80, 0x00, 0x00
                // on a little-endian host.
                byte[] ap = new byte[4];
                Array.Copy(BitConverter.GetBytes(s[i]), ap, 4);
                ap = ByteConverter.ReverseBytes(ap);
                Array.Copy(ap, 0, t, 4 * i, 4);
            }
            return t;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static byte[] DoublesToBytes(double[] s)
        {
            byte[] t = new byte[s.Length * 8];
            for (int i = 0; i < s.Length; i++)
            {
                // Eight IEEE 754 bytes per element are reversed the same way, so 1.0 gives 0x3F,
                // 0xF0 and then six zero bytes on a little-endian host.
                byte[] ap = new byte[8];
                Array.Copy(BitConverter.GetBytes(s[i]), ap, 8);
                ap = ByteConverter.ReverseBytes(ap);
                Array.Copy(ap, 0, t, 8 * i, 8);
            }
            return t;
        }
        #endregion
    }
}
