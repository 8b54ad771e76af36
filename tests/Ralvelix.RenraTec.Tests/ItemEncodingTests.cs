/*
 * Checks the SECS-II item codec through SECSItem.EncodeToBytes and SecsDecoder.DecodeItem, the
 * number parsing and formatting helpers under a comma-decimal culture, and SECSItem's behaviour
 * when a value cannot be converted. The expected bytes follow the format codes of eSECS_FORMAT. A
 * format byte is the code times four plus the count of length bytes, followed by those length
 * bytes and then the payload.
 */
using System;
using System.Globalization;
using Parsing;
using Ralvelix.RenraTec;
using SecsFormatting;
using Secs;
using Xunit;

namespace Ralvelix.RenraTec.Tests
{
    public class ItemEncodingTests
    {
        /// <summary>
        /// Encodes and then decodes once, so a value survives only if both directions agree.
        /// </summary>
        private static SECSItem RoundTrip(SECSItem item)
        {
            return SecsDecoder.DecodeItem(item.EncodeToBytes());
        }

        [Fact]
        public void EveryFormatEncodesAndDecodesBack()
        {
            var values = new (eSECS_FORMAT format, object value)[]
            {
                (eSECS_FORMAT.BINARY, new byte[] { 0x00, 0xA5, 0xFF }),
                (eSECS_FORMAT.BOOLEAN, new[] { true, false }),
                (eSECS_FORMAT.ASCII, "EQP-01"),
                (eSECS_FORMAT.JIS8, "ab"),
                (eSECS_FORMAT.CHAR2, "wafer"),
                (eSECS_FORMAT.I1, new sbyte[] { -128, 127 }),
                (eSECS_FORMAT.I2, new short[] { -2, 300 }),
                (eSECS_FORMAT.I4, new[] { int.MinValue, 7 }),
                (eSECS_FORMAT.I8, new[] { long.MinValue, 1L }),
                (eSECS_FORMAT.U1, new byte[] { 1, 255 }),
                (eSECS_FORMAT.U2, new ushort[] { 65535, 2 }),
                (eSECS_FORMAT.U4, new uint[] { 4294967295, 3 }),
                (eSECS_FORMAT.U8, new ulong[] { ulong.MaxValue, 4 }),
                (eSECS_FORMAT.F4, new[] { 1.5f, -0.25f }),
                (eSECS_FORMAT.F8, new[] { 1.0, -2.5e10 }),
            };
            // Each value must come back with its format and an equal value; Assert.Equal compares
            // arrays element by element.
            foreach (var (format, value) in values)
            {
                SECSItem decoded = RoundTrip(new SECSItem(format) { Value = value });
                Assert.Equal(format, decoded.Format);
                Assert.Equal(value, decoded.Value);
            }

            // A scalar comes back as a scalar.
            Assert.Equal((ushort)513, RoundTrip(new SECSItem(eSECS_FORMAT.U2) { Value = 513 }).Value);

            // A list's length is its child count, and the children follow in order.
            SECSItem list = new SECSItem(eSECS_FORMAT.LIST);
            list.Add(new SECSItem(eSECS_FORMAT.ASCII) { Value = "AB" });
            SECSItem inner = new SECSItem(eSECS_FORMAT.LIST);
            inner.Add(new SECSItem(eSECS_FORMAT.U4) { Value = new uint[] { 1, 2, 3 } });
            list.Add(inner);
            byte[] bytes = list.EncodeToBytes();
            // 0x01 is LIST (0) times four plus one length byte, and 0x02 is its two children. 0x41
            // is ASCII (16) times four plus one, with length 2, then 'A' and 'B'. 0x01 0x01 opens
            // the inner list of one child. 0xB1 is U4 (44) times four plus one, and 0x0C is 12
            // bytes for three four-byte values.
            Assert.Equal(new byte[] { 0x01, 0x02, 0x41, 0x02, (byte)'A', (byte)'B', 0x01, 0x01, 0xB1, 0x0C }, bytes[0..10]);
            SECSItem decodedList = SecsDecoder.DecodeItem(bytes);
            Assert.Equal("AB", decodedList.Item(1).Value);
            // Item positions are 1-based at every level.
            Assert.Equal(new uint[] { 1, 2, 3 }, decodedList.Item(2).Item(1).Value);

            // A name is found inside any nested list, not only the first.
            SECSItem outer = new SECSItem(eSECS_FORMAT.LIST);
            outer.Add(new SECSItem(eSECS_FORMAT.LIST));
            SECSItem second = new SECSItem(eSECS_FORMAT.LIST);
            SECSItem named = new SECSItem(eSECS_FORMAT.U1, "CEID");
            second.Add(named);
            outer.Add(second);
            // Item with a name searches nested lists; here the match is in outer's second child,
            // after an empty first one.
            Assert.Same(named, outer.Item("CEID"));

            // JIS8 text takes one byte a character, half-width katakana included.
            Assert.Equal(new byte[] { 0x45, 0x03, (byte)'a', 0xB1, 0xB2 }, new SECSItem(eSECS_FORMAT.JIS8) { Value = "aｱｲ" }.EncodeToBytes());
            Assert.Equal("aｱｲ", SecsDecoder.DecodeItem(new byte[] { 0x45, 0x03, (byte)'a', 0xB1, 0xB2 }).Value);

            // A payload of 256 bytes or more takes two length bytes.
            byte[] big = RoundTrip(new SECSItem(eSECS_FORMAT.BINARY) { Value = new byte[300] }).Value as byte[];
            Assert.Equal(300, big.Length);
            // A length of 300 needs two length bytes, so the format byte is BINARY (8) times four
            // plus two, 0x22, followed by 0x01 0x2C, that is 256 + 44.
            Assert.Equal(new byte[] { 0x22, 0x01, 0x2C }, new SECSItem(eSECS_FORMAT.BINARY) { Value = new byte[300] }.EncodeToBytes()[0..3]);
        }

        [Fact]
        public void NumberArraysReadDotDecimalsUnderAnyCulture()
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            try
            {
                // de-DE writes decimals with a comma, so these asserts show that the parsers and
                // formatters use the dot anyway; finally puts the previous culture back.
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                Assert.Equal(new[] { 1.5f, -2.25f }, ArrayParser.ParseFloatArray("1.5 -2.25"));
                Assert.Equal(new[] { 0.125, 3.0 }, ArrayParser.ParseDoubleArray("0.125 3"));
                Assert.StartsWith("1.5", SecsFormatter.FormatSingles(new[] { 1.5f }));
                Assert.StartsWith("0.125", SecsFormatter.FormatDoubles(new[] { 0.125 }));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void FailedConversionKeepsTheOldValue()
        {
            SECSItem item = new SECSItem(eSECS_FORMAT.U1) { Value = new byte[] { 5, 6 } };
            // 300 is outside U1's range of 0 to 255, so the assignment throws OverflowException
            // and the item keeps {5, 6} as an array.
            Assert.Throws<OverflowException>(() => item.Value = new[] { 7, 300 });
            Assert.Equal(new byte[] { 5, 6 }, item.Value);
            Assert.True(item.IsArray);
            // 0xA5 is U1 (41) times four plus one, followed by length 2 and the kept values.
            Assert.Equal(new byte[] { 0xA5, 0x02, 5, 6 }, item.EncodeToBytes());

            SECSItem text = new SECSItem(eSECS_FORMAT.JIS8) { Value = "ok" };
            // "x" cannot be read as I4, so SetValue throws FormatException and leaves both the
            // value and the JIS8 format unchanged.
            Assert.Throws<FormatException>(() => text.SetValue(eSECS_FORMAT.I4, "x"));
            Assert.Equal("ok", text.Value);
            Assert.Equal(eSECS_FORMAT.JIS8, text.Format);
        }
    }
}
