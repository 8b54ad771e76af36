/*
 * Decodes SECS-II bytes into SECSMessage headers and SECSItem trees. DecodeHeader reads a 10-byte
 * header. DecodeItem reads a body item's format byte and hands off to DecodeRecursive, which walks
 * the span with one shared ref index, so each nested call resumes where the previous one stopped.
 * GetLength and GetLengthBytes consume length fields and payload bytes and advance that index.
 * Running past the end of the span throws from Span slicing or indexing.
 */
using Ralvelix.RenraTec;
using ByteConversion;
using System;
using System.Runtime.CompilerServices;
using System.Text;
using ResourceCrypto;

namespace Secs
{
    class SecsDecoder
    {
        /// <summary>
        /// This name is given to every LIST item. It is fetched once, when the class is first used.
        /// </summary>
        private static readonly string ItemName = ResourceDecryptor.GetResourceString(4980);

        /// <summary>
        /// Expects the header without the four-byte length prefix, so index 0 is the first
        /// device-id byte. A span shorter than 10 bytes throws IndexOutOfRangeException. Bytes 4
        /// and 5 are not read.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static SECSMessage DecodeHeader(Span<byte> data)
        {
            SECSMessage message = new SECSMessage("", "");

            byte[] deviceId = new byte[] { data[0], data[1] };

            byte[] system = new byte[4]
            {
                data[6],
                data[7],
                data[8],
                data[9]
            };
            message.SystemBytes = ByteConverter.ReadFirstUInt32(system);

            message.SetDeviceId(ByteConverter.FlipInt16SignBit((short)ByteConverter.BytesToLong(deviceId)));

            // The high bit of byte 2 carries the W-bit. Example: 0x81 = 129 gives Stream 1 with
            // WBit true. Because the test is > 128, a byte of exactly 128 stays Stream 128 with
            // WBit unset.
            message.Stream = data[2] & 0xFF;
            int stream = message.Stream;
            if (stream > 128)
            {
                message.Stream = stream - 128;
                message.WBit = true;
            }

            message.Function = data[3] & 0xFF;
            return message;
        }

        /// <summary>
        /// Returns null for an empty span. The first byte packs the item: the upper six bits are
        /// the format code and the lower two bits the count of length bytes that follow. Example:
        /// 0x41 = 65 gives format 16 (65 &gt;&gt; 2) with one length byte (65 &amp; 3).
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static SECSItem DecodeItem(Span<byte> data)
        {
            SECSItem ret;
            int index = 0;
            if (data.Length > 0)
            {
                byte formatByte = data[index++];

                int format = (formatByte >> 2);
                int lengthBytes = (formatByte & 0x03);

                ret = DecodeRecursive((eSECS_FORMAT)format, data, ref index, lengthBytes);
            }
            else
            {
                ret = null;
            }

            return ret;
        }

        /// <summary>
        /// Returns a view into data, not a copy, and moves index past it. Slice throws
        /// ArgumentOutOfRangeException when fewer than count bytes remain. ReadUtf8String and the
        /// JIS8 branch copy the view with ToArray.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Span<byte> GetLengthBytes(Span<byte> data, ref int index, int count)
        {
            Span<byte> slice = data.Slice(index, count);
            index += count;

            return slice;
        }

        /// <summary>
        /// Used for CHAR2 items. The count is in bytes, so multi-byte UTF-8 characters yield fewer
        /// chars than count.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string ReadUtf8String(Span<byte> data, ref int index, int count)
        {
            return Encoding.UTF8.GetString(GetLengthBytes(data, ref index, count).ToArray());
        }

        /// <summary>
        /// Reads the item's length field, then its payload, leaving index at the first byte after
        /// the item. The next sibling's format byte must start there.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static SECSItem DecodeRecursive(eSECS_FORMAT format, Span<byte> data, ref int index, int lengthBytes)
        {
            // Very deep list nesting throws InsufficientExecutionStackException here instead of
            // overflowing the stack and ending the process.
            RuntimeHelpers.EnsureSufficientExecutionStack();
            int length = GetLength(data, ref index, lengthBytes);
            SECSItem item = new SECSItem(format);
            // For LIST, length counts child items, not bytes. Each child reads its own format byte
            // and recurses, and its Parent is pointed at this item. Example: a list with length 2
            // consumes exactly two complete child items, however many bytes they span.
            if (format == eSECS_FORMAT.LIST)
            {
                item.Name = ItemName;
                for (int i = 0; i < length; i++)
                {
                    byte formatByte = data[index++];
                    int childFormat = formatByte >> 2;
                    int childLengthBytes = formatByte & 3;
                    // The child's format byte is split the same way as in DecodeItem. The returned
                    // item is used only to set its Parent.
                    DecodeRecursive((eSECS_FORMAT)childFormat, data, ref index, childLengthBytes).Parent = item;
                }
            }
            else
            {
                // For every other format, length is the payload size in bytes. Numeric and boolean
                // formats store a single element as a scalar and several as an array. They leave
                // Value unset when the converter returns none, so an empty item keeps whatever
                // value SECSItem starts with.
                switch (format)
                {
                    case eSECS_FORMAT.I1:
                        {
                            sbyte[] valueI1 = ByteConverter.ToSByteArray(GetLengthBytes(data, ref index, length));
                            if (valueI1.Length > 1)
                            {
                                item.Value = valueI1;
                            }
                            else
                            {
                                if (valueI1.Length == 1)
                                {
                                    item.Value = valueI1[0];
                                }
                            }
                            break;
                        }
                    case eSECS_FORMAT.I2:
                        {
                            short[] valueI2 = ByteConverter.ToInt16Array(GetLengthBytes(data, ref index, length));
                            if (valueI2.Length > 1)
                            {
                                item.Value = valueI2;
                            }
                            else
                            {
                                if (valueI2.Length == 1)
                                {
                                    item.Value = valueI2[0];
                                }
                            }
                            break;
                        }
                    case eSECS_FORMAT.I4:
                        {
                            int[] valueI4 = ByteConverter.ToInt32Array(GetLengthBytes(data, ref index, length));
                            if (valueI4.Length > 1)
                            {
                                item.Value = valueI4;
                            }
                            else
                            {
                                if (valueI4.Length == 1)
                                {
                                    item.Value = valueI4[0];
                                }
                            }
                            break;
                        }
                    case eSECS_FORMAT.I8:
                        {
                            long[] valueI8 = ByteConverter.ToInt64Array(GetLengthBytes(data, ref index, length));
                            if (valueI8.Length > 1)
                            {
                                item.Value = valueI8;
                            }
                            else
                            {
                                if (valueI8.Length == 1)
                                {
                                    item.Value = valueI8[0];
                                }
                            }
                            break;
                        }
                    // U1 follows the scalar-or-array rule, so a one-byte U1 yields a byte, while
                    // the BINARY branch stores whatever SpanToBytes returns.
                    case eSECS_FORMAT.U1:
                        {
                            byte[] valueU1 = ByteConverter.SpanToByteCopy(GetLengthBytes(data, ref index, length));
                            if (valueU1.Length > 1)
                            {
                                item.Value = valueU1;
                            }
                            else
                            {
                                if (valueU1.Length == 1)
                                {
                                    item.Value = valueU1[0];
                                }
                            }
                            break;
                        }
                    case eSECS_FORMAT.U2:
                        {
                            ushort[] valueU2 = ByteConverter.ToUInt16Array(GetLengthBytes(data, ref index, length));
                            if (valueU2.Length > 1)
                            {
                                item.Value = valueU2;
                            }
                            else
                            {
                                if (valueU2.Length == 1)
                                {
                                    item.Value = valueU2[0];
                                }
                            }
                            break;
                        }
                    case eSECS_FORMAT.U4:
                        {
                            uint[] valueU4 = ByteConverter.ToUInt32Array(GetLengthBytes(data, ref index, length));
                            if (valueU4.Length > 1)
                            {
                                item.Value = valueU4;
                            }
                            else
                            {
                                if (valueU4.Length == 1)
                                {
                                    item.Value = valueU4[0];
                                }
                            }
                            break;
                        }
                    case eSECS_FORMAT.U8:
                        {
                            ulong[] valueU8 = ByteConverter.ToUInt64Array(GetLengthBytes(data, ref index, length));
                            if (valueU8.Length > 1)
                            {
                                item.Value = valueU8;
                            }
                            else
                            {
                                if (valueU8.Length == 1)
                                {
                                    item.Value = valueU8[0];
                                }
                            }
                            break;
                        }
                    case eSECS_FORMAT.F4:
                        {
                            float[] valueF4 = ByteConverter.ToSingleArray(GetLengthBytes(data, ref index, length));
                            if (valueF4.Length > 1)
                            {
                                item.Value = valueF4;
                            }
                            else
                            {
                                if (valueF4.Length == 1)
                                {
                                    item.Value = valueF4[0];
                                }
                            }
                            break;
                        }
                    case eSECS_FORMAT.F8:
                        {
                            double[] valueF8 = ByteConverter.ToDoubleArray(GetLengthBytes(data, ref index, length));
                            if (valueF8.Length > 1)
                            {
                                item.Value = valueF8;
                            }
                            else
                            {
                                if (valueF8.Length == 1)
                                {
                                    item.Value = valueF8[0];
                                }
                            }
                            break;
                        }
                    case eSECS_FORMAT.BOOLEAN:
                        {
                            bool[] valueBool = ByteConverter.ToBoolArray(GetLengthBytes(data, ref index, length));
                            if (valueBool.Length > 1)
                            {
                                item.Value = valueBool;
                            }
                            else
                            {
                                if (valueBool.Length == 1)
                                {
                                    item.Value = valueBool[0];
                                }
                            }
                            break;
                        }
                    case eSECS_FORMAT.ASCII:
                        {
                            // ASCII is the only branch that also records the byte length on the
                            // item. Its text is read by ReadNullTerminatedString.
                            string valueAscii = ByteConverter.ReadNullTerminatedString(GetLengthBytes(data, ref index, length));
                            item.Length = length;
                            item.Value = valueAscii;
                            break;
                        }
                    case eSECS_FORMAT.BINARY:
                        {
                            byte[] valueBinary = ByteConverter.SpanToBytes(GetLengthBytes(data, ref index, length));
                            item.Value = valueBinary;
                            break;
                        }
                    case eSECS_FORMAT.CHAR2:
                        {
                            item.Value = ReadUtf8String(data, ref index, length);
                            break;
                        }
                    case eSECS_FORMAT.JIS8:
                        {
                            // JIS8 is decoded with code page 932 (Shift-JIS) taken directly from
                            // CodePagesEncodingProvider.Instance, so the provider does not need to
                            // be registered globally.
                            item.Value = CodePagesEncodingProvider.Instance.GetEncoding(932).GetString(GetLengthBytes(data, ref index, length).ToArray());
                            break;
                        }
                    // A format code not listed above aborts decoding of the whole tree, including
                    // any enclosing lists.
                    default:
                        throw new Exception(ResourceDecryptor.GetResourceString(18952));
                }
            }

            return item;
        }

        /// <summary>
        /// One or three length bytes go straight to BytesToLong. Any other count is read as two
        /// bytes, padded with two leading zeros to four bytes before conversion. The result is cast
        /// to int and used by callers as a byte or child count.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int GetLength(Span<byte> data, ref int index, int lengthBytes)
        {
            Span<byte> byteLength = GetLengthBytes(data, ref index, lengthBytes);
            if (lengthBytes == 1 || lengthBytes == 3)
            {
                return (int)ByteConverter.BytesToLong(byteLength.ToArray());
            }
            else
            {
                return (int)ByteConverter.BytesToLong(new byte[4] { 0, 0, byteLength[0], byteLength[1] });
            }
        }


    }
}
