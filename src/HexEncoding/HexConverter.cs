/*
 * Turns byte sequences into text by looking up each byte's value in one of two 256-entry string
 * tables and joining the results in input order. Both tables are filled once, in the static
 * constructor, with strings fetched from ResourceDecryptor.GetResourceString, and the conversion
 * methods only read them. The single-byte lookups ByteToText and ByteToCompactText feed the
 * sequence builders. SpanToWrappedHex uses the first table and inserts a separator string after
 * every 80 input bytes, while SpanToCompactHex uses the second table and adds no separator.
 * MemoryToHex and ArrayToWrappedHex only turn their input into a span and call SpanToWrappedHex,
 * so the wrapping rule lives in one method.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text;
using ResourceCrypto;


#pragma warning disable 1591

namespace HexEncoding
{
    /// <summary>
    /// Holds only static state and static methods, so an instance carries no data of its own and
    /// offers nothing the type itself does not.
    /// </summary>
    internal class HexConverter
    {
        /// <summary>
        /// Lookup table behind ByteToText and so behind every wrapped conversion: entry i is the
        /// text written for a byte of value i. The static constructor fills it with exactly 256
        /// entries, one per possible byte value, so any byte indexes within range. It is a public,
        /// writable static field, so replacing or editing it changes the output of every later
        /// wrapped conversion in the process. A replacement array shorter than 256 would make high
        /// byte values throw IndexOutOfRangeException.
        /// </summary>
        public static string[] ByteTextTable;
        /// <summary>
        /// Second lookup table, read only through ByteToCompactText and so only by
        /// SpanToCompactHex. Entry i is the compact text for a byte of value i, and the static
        /// constructor also gives it exactly 256 entries. It is public and writable like
        /// ByteTextTable, with the same effect on later conversions if it is replaced or shortened.
        /// Wrapped output never reads it.
        /// </summary>
        public static string[] ByteTextAltTable;

        /// <summary>
        /// Returns the text for one byte by indexing ByteTextTable with the byte's value, 0 to 255.
        /// No new string is built here: the caller gets the string stored in the table, so repeated
        /// calls with the same byte return the same entry unless the table itself has been
        /// replaced.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string ByteToText(byte s)
        {
            // The cast widens the byte to a non-negative int index. For example, byte 0xFF reads
            // entry 255, the last of the 256 entries, so no byte value can fall outside the table
            // the static constructor builds.
            return ByteTextTable[(int)s];
        }

        /// <summary>
        /// Wrapped conversion for a Memory&lt;byte&gt;. It reads the span view over the same bytes
        /// and passes it to SpanToWrappedHex, so the output matches what converting the equivalent
        /// span or array would give. A default or empty Memory gives an empty span and therefore an
        /// empty string.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string MemoryToHex(Memory<byte> s)
        {
            // The bytes are only viewed through the span, not copied, and SpanToWrappedHex only
            // reads them, so the caller's memory is left unchanged.
            return SpanToWrappedHex(s.Span);
        }

        /// <summary>
        /// Builds wrapped text by appending ByteToText for each byte in order and adding the
        /// separator from resource string 134 after each full group of 80 bytes. The separator
        /// follows a byte rather than coming before one, so the output never starts with a
        /// separator. It ends with one only when the length is a non-zero multiple of 80. An empty
        /// span yields an empty string.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string SpanToWrappedHex(Span<byte> s)
        {
            // The initial capacity assumes two characters per byte. It is only a sizing hint: the
            // builder grows if table entries or separators make the text longer. For an empty span
            // the capacity is 0 and the loop never runs, so the result is the empty string.
            StringBuilder stringBuilder = new StringBuilder(s.Length * 2);
            // Counts bytes appended since the last separator or since the start. It goes from 0 up
            // to 80 and is set back to 0 right after each separator, so it never exceeds 80.
            int num = 0;
            // Bytes are visited from index 0 upward, so the text for each byte appears in the same
            // order as the input bytes.
            foreach (byte s2 in s)
            {
                // The count is raised before the check, so it reaches 80 on the 80th byte of a
                // group and the separator follows that byte, not the 81st.
                num++;
                // Each byte adds exactly one ByteTextTable entry, and that entry is appended
                // before any separator decision for the same byte.
                stringBuilder.Append(ByteToText(s2));
                // Worked example: with 200 bytes, separators follow bytes 80 and 160, and the last
                // 40 entries end the string with no separator. With exactly 160 bytes the string
                // ends in a separator, because the check also fires on the final byte. With 79
                // bytes no separator appears at all.
                if (num >= 80)
                {
                    // The separator is whatever resource string 134 returns. It is not kept in a
                    // field, so each group break calls ResourceDecryptor.GetResourceString again.
                    // Its length adds to the output beyond the initial capacity estimate.
                    stringBuilder.Append(ResourceDecryptor.GetResourceString(134));
                    // Resetting starts the next group of 80. Without it the count would stay at 80
                    // or more, and a separator would follow every byte after the 80th.
                    num = 0;
                }
            }
            // Returns a new string built from table entries and separators. The input span is only
            // read, never written.
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Wrapped conversion for a byte array. It views the whole array as a span and reuses
        /// SpanToWrappedHex, so its output matches MemoryToHex for the same bytes. A null array
        /// becomes an empty span under AsSpan, so it yields an empty string rather than an
        /// exception.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string ArrayToWrappedHex(byte[] s)
        {
            // AsSpan covers the array from index 0 to its end. No copy is made, and the array is
            // not modified by the conversion.
            return SpanToWrappedHex(s.AsSpan<byte>());
        }

        /// <summary>
        /// Compact conversion. It appends ByteToCompactText for each byte in order with no counter
        /// and no separator, so the result is the selected ByteTextAltTable entries joined end to
        /// end. For example, the bytes 0x00, 0x01, 0xFF give ByteTextAltTable[0] followed by
        /// ByteTextAltTable[1] and ByteTextAltTable[255]. An empty span gives an empty string.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string SpanToCompactHex(Span<byte> s)
        {
            // Same two-characters-per-byte capacity hint as in the wrapped form. The builder grows
            // if the entries are longer, and an empty span leaves it empty.
            StringBuilder stringBuilder = new StringBuilder(s.Length * 2);
            // Bytes are visited from index 0 upward, so the output keeps the input's byte order.
            foreach (byte s2 in s)
            {
                // Each byte contributes exactly one ByteTextAltTable entry, with nothing placed
                // between entries. Input length therefore has no effect other than how many
                // entries are joined.
                stringBuilder.Append(ByteToCompactText(s2));
            }
            // For the same bytes this differs from SpanToWrappedHex output in two ways: it reads
            // the other table and it never inserts separators.
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Returns the ByteTextAltTable entry at the byte's value. Like ByteToText, it cannot go
        /// out of range while the table keeps its 256 entries, and it returns the stored string
        /// rather than building a new one.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string ByteToCompactText(byte s)
        {
            // The cast gives an index from 0 to 255, which matches the entry count set by the
            // static constructor.
            return ByteTextAltTable[(int)s];
        }

        /// <summary>
        /// Public parameterless constructor with an empty body. Every member is static, so any
        /// instance works with the same shared tables as the type itself.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public HexConverter()
        {
        }

        /// <summary>
        /// Runs once, before the first use of any static member, and the runtime lets only one
        /// thread run it. It fills both tables by calling ResourceDecryptor.GetResourceString 512
        /// times, 256 per table, so callers need no separate setup step. If any of those calls
        /// throws, the runtime raises TypeInitializationException, and the constructor is not
        /// retried. Every later use of HexConverter then fails the same way.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static HexConverter()
        {
            // Entry i comes from resource index 140 + 10*i, running from 140 for byte 0 to 2690
            // for byte 255, which gives exactly 256 entries. ByteToText uses the position in this
            // list, not the resource index. For example, byte 3 reads entry 3, which was loaded
            // from index 170.
            HexConverter.ByteTextTable = new string[]
            {
                ResourceDecryptor.GetResourceString(140),
                ResourceDecryptor.GetResourceString(150),
                ResourceDecryptor.GetResourceString(160),
                ResourceDecryptor.GetResourceString(170),
                ResourceDecryptor.GetResourceString(180),
                ResourceDecryptor.GetResourceString(190),
                ResourceDecryptor.GetResourceString(200),
                ResourceDecryptor.GetResourceString(210),
                ResourceDecryptor.GetResourceString(220),
                ResourceDecryptor.GetResourceString(230),
                ResourceDecryptor.GetResourceString(240),
                ResourceDecryptor.GetResourceString(250),
                ResourceDecryptor.GetResourceString(260),
                ResourceDecryptor.GetResourceString(270),
                ResourceDecryptor.GetResourceString(280),
                ResourceDecryptor.GetResourceString(290),
                ResourceDecryptor.GetResourceString(300),
                ResourceDecryptor.GetResourceString(310),
                ResourceDecryptor.GetResourceString(320),
                ResourceDecryptor.GetResourceString(330),
                ResourceDecryptor.GetResourceString(340),
                ResourceDecryptor.GetResourceString(350),
                ResourceDecryptor.GetResourceString(360),
                ResourceDecryptor.GetResourceString(370),
                ResourceDecryptor.GetResourceString(380),
                ResourceDecryptor.GetResourceString(390),
                ResourceDecryptor.GetResourceString(400),
                ResourceDecryptor.GetResourceString(410),
                ResourceDecryptor.GetResourceString(420),
                ResourceDecryptor.GetResourceString(430),
                ResourceDecryptor.GetResourceString(440),
                ResourceDecryptor.GetResourceString(450),
                ResourceDecryptor.GetResourceString(460),
                ResourceDecryptor.GetResourceString(470),
                ResourceDecryptor.GetResourceString(480),
                ResourceDecryptor.GetResourceString(490),
                ResourceDecryptor.GetResourceString(500),
                ResourceDecryptor.GetResourceString(510),
                ResourceDecryptor.GetResourceString(520),
                ResourceDecryptor.GetResourceString(530),
                ResourceDecryptor.GetResourceString(540),
                ResourceDecryptor.GetResourceString(550),
                ResourceDecryptor.GetResourceString(560),
                ResourceDecryptor.GetResourceString(570),
                ResourceDecryptor.GetResourceString(580),
                ResourceDecryptor.GetResourceString(590),
                ResourceDecryptor.GetResourceString(600),
                ResourceDecryptor.GetResourceString(610),
                ResourceDecryptor.GetResourceString(620),
                ResourceDecryptor.GetResourceString(630),
                ResourceDecryptor.GetResourceString(640),
                ResourceDecryptor.GetResourceString(650),
                ResourceDecryptor.GetResourceString(660),
                ResourceDecryptor.GetResourceString(670),
                ResourceDecryptor.GetResourceString(680),
                ResourceDecryptor.GetResourceString(690),
                ResourceDecryptor.GetResourceString(700),
                ResourceDecryptor.GetResourceString(710),
                ResourceDecryptor.GetResourceString(720),
                ResourceDecryptor.GetResourceString(730),
                ResourceDecryptor.GetResourceString(740),
                ResourceDecryptor.GetResourceString(750),
                ResourceDecryptor.GetResourceString(760),
                ResourceDecryptor.GetResourceString(770),
                ResourceDecryptor.GetResourceString(780),
                ResourceDecryptor.GetResourceString(790),
                ResourceDecryptor.GetResourceString(800),
                ResourceDecryptor.GetResourceString(810),
                ResourceDecryptor.GetResourceString(820),
                ResourceDecryptor.GetResourceString(830),
                ResourceDecryptor.GetResourceString(840),
                ResourceDecryptor.GetResourceString(850),
                ResourceDecryptor.GetResourceString(860),
                ResourceDecryptor.GetResourceString(870),
                ResourceDecryptor.GetResourceString(880),
                ResourceDecryptor.GetResourceString(890),
                ResourceDecryptor.GetResourceString(900),
                ResourceDecryptor.GetResourceString(910),
                ResourceDecryptor.GetResourceString(920),
                ResourceDecryptor.GetResourceString(930),
                ResourceDecryptor.GetResourceString(940),
                ResourceDecryptor.GetResourceString(950),
                ResourceDecryptor.GetResourceString(960),
                ResourceDecryptor.GetResourceString(970),
                ResourceDecryptor.GetResourceString(980),
                ResourceDecryptor.GetResourceString(990),
                ResourceDecryptor.GetResourceString(1000),
                ResourceDecryptor.GetResourceString(1010),
                ResourceDecryptor.GetResourceString(1020),
                ResourceDecryptor.GetResourceString(1030),
                ResourceDecryptor.GetResourceString(1040),
                ResourceDecryptor.GetResourceString(1050),
                ResourceDecryptor.GetResourceString(1060),
                ResourceDecryptor.GetResourceString(1070),
                ResourceDecryptor.GetResourceString(1080),
                ResourceDecryptor.GetResourceString(1090),
                ResourceDecryptor.GetResourceString(1100),
                ResourceDecryptor.GetResourceString(1110),
                ResourceDecryptor.GetResourceString(1120),
                ResourceDecryptor.GetResourceString(1130),
                ResourceDecryptor.GetResourceString(1140),
                ResourceDecryptor.GetResourceString(1150),
                ResourceDecryptor.GetResourceString(1160),
                ResourceDecryptor.GetResourceString(1170),
                ResourceDecryptor.GetResourceString(1180),
                ResourceDecryptor.GetResourceString(1190),
                ResourceDecryptor.GetResourceString(1200),
                ResourceDecryptor.GetResourceString(1210),
                ResourceDecryptor.GetResourceString(1220),
                ResourceDecryptor.GetResourceString(1230),
                ResourceDecryptor.GetResourceString(1240),
                ResourceDecryptor.GetResourceString(1250),
                ResourceDecryptor.GetResourceString(1260),
                ResourceDecryptor.GetResourceString(1270),
                ResourceDecryptor.GetResourceString(1280),
                ResourceDecryptor.GetResourceString(1290),
                ResourceDecryptor.GetResourceString(1300),
                ResourceDecryptor.GetResourceString(1310),
                ResourceDecryptor.GetResourceString(1320),
                ResourceDecryptor.GetResourceString(1330),
                ResourceDecryptor.GetResourceString(1340),
                ResourceDecryptor.GetResourceString(1350),
                ResourceDecryptor.GetResourceString(1360),
                ResourceDecryptor.GetResourceString(1370),
                ResourceDecryptor.GetResourceString(1380),
                ResourceDecryptor.GetResourceString(1390),
                ResourceDecryptor.GetResourceString(1400),
                ResourceDecryptor.GetResourceString(1410),
                ResourceDecryptor.GetResourceString(1420),
                ResourceDecryptor.GetResourceString(1430),
                ResourceDecryptor.GetResourceString(1440),
                ResourceDecryptor.GetResourceString(1450),
                ResourceDecryptor.GetResourceString(1460),
                ResourceDecryptor.GetResourceString(1470),
                ResourceDecryptor.GetResourceString(1480),
                ResourceDecryptor.GetResourceString(1490),
                ResourceDecryptor.GetResourceString(1500),
                ResourceDecryptor.GetResourceString(1510),
                ResourceDecryptor.GetResourceString(1520),
                ResourceDecryptor.GetResourceString(1530),
                ResourceDecryptor.GetResourceString(1540),
                ResourceDecryptor.GetResourceString(1550),
                ResourceDecryptor.GetResourceString(1560),
                ResourceDecryptor.GetResourceString(1570),
                ResourceDecryptor.GetResourceString(1580),
                ResourceDecryptor.GetResourceString(1590),
                ResourceDecryptor.GetResourceString(1600),
                ResourceDecryptor.GetResourceString(1610),
                ResourceDecryptor.GetResourceString(1620),
                ResourceDecryptor.GetResourceString(1630),
                ResourceDecryptor.GetResourceString(1640),
                ResourceDecryptor.GetResourceString(1650),
                ResourceDecryptor.GetResourceString(1660),
                ResourceDecryptor.GetResourceString(1670),
                ResourceDecryptor.GetResourceString(1680),
                ResourceDecryptor.GetResourceString(1690),
                ResourceDecryptor.GetResourceString(1700),
                ResourceDecryptor.GetResourceString(1710),
                ResourceDecryptor.GetResourceString(1720),
                ResourceDecryptor.GetResourceString(1730),
                ResourceDecryptor.GetResourceString(1740),
                ResourceDecryptor.GetResourceString(1750),
                ResourceDecryptor.GetResourceString(1760),
                ResourceDecryptor.GetResourceString(1770),
                ResourceDecryptor.GetResourceString(1780),
                ResourceDecryptor.GetResourceString(1790),
                ResourceDecryptor.GetResourceString(1800),
                ResourceDecryptor.GetResourceString(1810),
                ResourceDecryptor.GetResourceString(1820),
                ResourceDecryptor.GetResourceString(1830),
                ResourceDecryptor.GetResourceString(1840),
                ResourceDecryptor.GetResourceString(1850),
                ResourceDecryptor.GetResourceString(1860),
                ResourceDecryptor.GetResourceString(1870),
                ResourceDecryptor.GetResourceString(1880),
                ResourceDecryptor.GetResourceString(1890),
                ResourceDecryptor.GetResourceString(1900),
                ResourceDecryptor.GetResourceString(1910),
                ResourceDecryptor.GetResourceString(1920),
                ResourceDecryptor.GetResourceString(1930),
                ResourceDecryptor.GetResourceString(1940),
                ResourceDecryptor.GetResourceString(1950),
                ResourceDecryptor.GetResourceString(1960),
                ResourceDecryptor.GetResourceString(1970),
                ResourceDecryptor.GetResourceString(1980),
                ResourceDecryptor.GetResourceString(1990),
                ResourceDecryptor.GetResourceString(2000),
                ResourceDecryptor.GetResourceString(2010),
                ResourceDecryptor.GetResourceString(2020),
                ResourceDecryptor.GetResourceString(2030),
                ResourceDecryptor.GetResourceString(2040),
                ResourceDecryptor.GetResourceString(2050),
                ResourceDecryptor.GetResourceString(2060),
                ResourceDecryptor.GetResourceString(2070),
                ResourceDecryptor.GetResourceString(2080),
                ResourceDecryptor.GetResourceString(2090),
                ResourceDecryptor.GetResourceString(2100),
                ResourceDecryptor.GetResourceString(2110),
                ResourceDecryptor.GetResourceString(2120),
                ResourceDecryptor.GetResourceString(2130),
                ResourceDecryptor.GetResourceString(2140),
                ResourceDecryptor.GetResourceString(2150),
                ResourceDecryptor.GetResourceString(2160),
                ResourceDecryptor.GetResourceString(2170),
                ResourceDecryptor.GetResourceString(2180),
                ResourceDecryptor.GetResourceString(2190),
                ResourceDecryptor.GetResourceString(2200),
                ResourceDecryptor.GetResourceString(2210),
                ResourceDecryptor.GetResourceString(2220),
                ResourceDecryptor.GetResourceString(2230),
                ResourceDecryptor.GetResourceString(2240),
                ResourceDecryptor.GetResourceString(2250),
                ResourceDecryptor.GetResourceString(2260),
                ResourceDecryptor.GetResourceString(2270),
                ResourceDecryptor.GetResourceString(2280),
                ResourceDecryptor.GetResourceString(2290),
                ResourceDecryptor.GetResourceString(2300),
                ResourceDecryptor.GetResourceString(2310),
                ResourceDecryptor.GetResourceString(2320),
                ResourceDecryptor.GetResourceString(2330),
                ResourceDecryptor.GetResourceString(2340),
                ResourceDecryptor.GetResourceString(2350),
                ResourceDecryptor.GetResourceString(2360),
                ResourceDecryptor.GetResourceString(2370),
                ResourceDecryptor.GetResourceString(2380),
                ResourceDecryptor.GetResourceString(2390),
                ResourceDecryptor.GetResourceString(2400),
                ResourceDecryptor.GetResourceString(2410),
                ResourceDecryptor.GetResourceString(2420),
                ResourceDecryptor.GetResourceString(2430),
                ResourceDecryptor.GetResourceString(2440),
                ResourceDecryptor.GetResourceString(2450),
                ResourceDecryptor.GetResourceString(2460),
                ResourceDecryptor.GetResourceString(2470),
                ResourceDecryptor.GetResourceString(2480),
                ResourceDecryptor.GetResourceString(2490),
                ResourceDecryptor.GetResourceString(2500),
                ResourceDecryptor.GetResourceString(2510),
                ResourceDecryptor.GetResourceString(2520),
                ResourceDecryptor.GetResourceString(2530),
                ResourceDecryptor.GetResourceString(2540),
                ResourceDecryptor.GetResourceString(2550),
                ResourceDecryptor.GetResourceString(2560),
                ResourceDecryptor.GetResourceString(2570),
                ResourceDecryptor.GetResourceString(2580),
                ResourceDecryptor.GetResourceString(2590),
                ResourceDecryptor.GetResourceString(2600),
                ResourceDecryptor.GetResourceString(2610),
                ResourceDecryptor.GetResourceString(2620),
                ResourceDecryptor.GetResourceString(2630),
                ResourceDecryptor.GetResourceString(2640),
                ResourceDecryptor.GetResourceString(2650),
                ResourceDecryptor.GetResourceString(2660),
                ResourceDecryptor.GetResourceString(2670),
                ResourceDecryptor.GetResourceString(2680),
                ResourceDecryptor.GetResourceString(2690)
            };
            // Entry i comes from resource index 2700 + 8*i, running from 2700 for byte 0 to 4740
            // for byte 255, again exactly 256 entries. This table is filled after ByteTextTable,
            // and both are complete before the constructor returns. For example, byte 255 reads
            // entry 255, which was loaded from index 4740.
            HexConverter.ByteTextAltTable = new string[]
            {
                ResourceDecryptor.GetResourceString(2700),
                ResourceDecryptor.GetResourceString(2708),
                ResourceDecryptor.GetResourceString(2716),
                ResourceDecryptor.GetResourceString(2724),
                ResourceDecryptor.GetResourceString(2732),
                ResourceDecryptor.GetResourceString(2740),
                ResourceDecryptor.GetResourceString(2748),
                ResourceDecryptor.GetResourceString(2756),
                ResourceDecryptor.GetResourceString(2764),
                ResourceDecryptor.GetResourceString(2772),
                ResourceDecryptor.GetResourceString(2780),
                ResourceDecryptor.GetResourceString(2788),
                ResourceDecryptor.GetResourceString(2796),
                ResourceDecryptor.GetResourceString(2804),
                ResourceDecryptor.GetResourceString(2812),
                ResourceDecryptor.GetResourceString(2820),
                ResourceDecryptor.GetResourceString(2828),
                ResourceDecryptor.GetResourceString(2836),
                ResourceDecryptor.GetResourceString(2844),
                ResourceDecryptor.GetResourceString(2852),
                ResourceDecryptor.GetResourceString(2860),
                ResourceDecryptor.GetResourceString(2868),
                ResourceDecryptor.GetResourceString(2876),
                ResourceDecryptor.GetResourceString(2884),
                ResourceDecryptor.GetResourceString(2892),
                ResourceDecryptor.GetResourceString(2900),
                ResourceDecryptor.GetResourceString(2908),
                ResourceDecryptor.GetResourceString(2916),
                ResourceDecryptor.GetResourceString(2924),
                ResourceDecryptor.GetResourceString(2932),
                ResourceDecryptor.GetResourceString(2940),
                ResourceDecryptor.GetResourceString(2948),
                ResourceDecryptor.GetResourceString(2956),
                ResourceDecryptor.GetResourceString(2964),
                ResourceDecryptor.GetResourceString(2972),
                ResourceDecryptor.GetResourceString(2980),
                ResourceDecryptor.GetResourceString(2988),
                ResourceDecryptor.GetResourceString(2996),
                ResourceDecryptor.GetResourceString(3004),
                ResourceDecryptor.GetResourceString(3012),
                ResourceDecryptor.GetResourceString(3020),
                ResourceDecryptor.GetResourceString(3028),
                ResourceDecryptor.GetResourceString(3036),
                ResourceDecryptor.GetResourceString(3044),
                ResourceDecryptor.GetResourceString(3052),
                ResourceDecryptor.GetResourceString(3060),
                ResourceDecryptor.GetResourceString(3068),
                ResourceDecryptor.GetResourceString(3076),
                ResourceDecryptor.GetResourceString(3084),
                ResourceDecryptor.GetResourceString(3092),
                ResourceDecryptor.GetResourceString(3100),
                ResourceDecryptor.GetResourceString(3108),
                ResourceDecryptor.GetResourceString(3116),
                ResourceDecryptor.GetResourceString(3124),
                ResourceDecryptor.GetResourceString(3132),
                ResourceDecryptor.GetResourceString(3140),
                ResourceDecryptor.GetResourceString(3148),
                ResourceDecryptor.GetResourceString(3156),
                ResourceDecryptor.GetResourceString(3164),
                ResourceDecryptor.GetResourceString(3172),
                ResourceDecryptor.GetResourceString(3180),
                ResourceDecryptor.GetResourceString(3188),
                ResourceDecryptor.GetResourceString(3196),
                ResourceDecryptor.GetResourceString(3204),
                ResourceDecryptor.GetResourceString(3212),
                ResourceDecryptor.GetResourceString(3220),
                ResourceDecryptor.GetResourceString(3228),
                ResourceDecryptor.GetResourceString(3236),
                ResourceDecryptor.GetResourceString(3244),
                ResourceDecryptor.GetResourceString(3252),
                ResourceDecryptor.GetResourceString(3260),
                ResourceDecryptor.GetResourceString(3268),
                ResourceDecryptor.GetResourceString(3276),
                ResourceDecryptor.GetResourceString(3284),
                ResourceDecryptor.GetResourceString(3292),
                ResourceDecryptor.GetResourceString(3300),
                ResourceDecryptor.GetResourceString(3308),
                ResourceDecryptor.GetResourceString(3316),
                ResourceDecryptor.GetResourceString(3324),
                ResourceDecryptor.GetResourceString(3332),
                ResourceDecryptor.GetResourceString(3340),
                ResourceDecryptor.GetResourceString(3348),
                ResourceDecryptor.GetResourceString(3356),
                ResourceDecryptor.GetResourceString(3364),
                ResourceDecryptor.GetResourceString(3372),
                ResourceDecryptor.GetResourceString(3380),
                ResourceDecryptor.GetResourceString(3388),
                ResourceDecryptor.GetResourceString(3396),
                ResourceDecryptor.GetResourceString(3404),
                ResourceDecryptor.GetResourceString(3412),
                ResourceDecryptor.GetResourceString(3420),
                ResourceDecryptor.GetResourceString(3428),
                ResourceDecryptor.GetResourceString(3436),
                ResourceDecryptor.GetResourceString(3444),
                ResourceDecryptor.GetResourceString(3452),
                ResourceDecryptor.GetResourceString(3460),
                ResourceDecryptor.GetResourceString(3468),
                ResourceDecryptor.GetResourceString(3476),
                ResourceDecryptor.GetResourceString(3484),
                ResourceDecryptor.GetResourceString(3492),
                ResourceDecryptor.GetResourceString(3500),
                ResourceDecryptor.GetResourceString(3508),
                ResourceDecryptor.GetResourceString(3516),
                ResourceDecryptor.GetResourceString(3524),
                ResourceDecryptor.GetResourceString(3532),
                ResourceDecryptor.GetResourceString(3540),
                ResourceDecryptor.GetResourceString(3548),
                ResourceDecryptor.GetResourceString(3556),
                ResourceDecryptor.GetResourceString(3564),
                ResourceDecryptor.GetResourceString(3572),
                ResourceDecryptor.GetResourceString(3580),
                ResourceDecryptor.GetResourceString(3588),
                ResourceDecryptor.GetResourceString(3596),
                ResourceDecryptor.GetResourceString(3604),
                ResourceDecryptor.GetResourceString(3612),
                ResourceDecryptor.GetResourceString(3620),
                ResourceDecryptor.GetResourceString(3628),
                ResourceDecryptor.GetResourceString(3636),
                ResourceDecryptor.GetResourceString(3644),
                ResourceDecryptor.GetResourceString(3652),
                ResourceDecryptor.GetResourceString(3660),
                ResourceDecryptor.GetResourceString(3668),
                ResourceDecryptor.GetResourceString(3676),
                ResourceDecryptor.GetResourceString(3684),
                ResourceDecryptor.GetResourceString(3692),
                ResourceDecryptor.GetResourceString(3700),
                ResourceDecryptor.GetResourceString(3708),
                ResourceDecryptor.GetResourceString(3716),
                ResourceDecryptor.GetResourceString(3724),
                ResourceDecryptor.GetResourceString(3732),
                ResourceDecryptor.GetResourceString(3740),
                ResourceDecryptor.GetResourceString(3748),
                ResourceDecryptor.GetResourceString(3756),
                ResourceDecryptor.GetResourceString(3764),
                ResourceDecryptor.GetResourceString(3772),
                ResourceDecryptor.GetResourceString(3780),
                ResourceDecryptor.GetResourceString(3788),
                ResourceDecryptor.GetResourceString(3796),
                ResourceDecryptor.GetResourceString(3804),
                ResourceDecryptor.GetResourceString(3812),
                ResourceDecryptor.GetResourceString(3820),
                ResourceDecryptor.GetResourceString(3828),
                ResourceDecryptor.GetResourceString(3836),
                ResourceDecryptor.GetResourceString(3844),
                ResourceDecryptor.GetResourceString(3852),
                ResourceDecryptor.GetResourceString(3860),
                ResourceDecryptor.GetResourceString(3868),
                ResourceDecryptor.GetResourceString(3876),
                ResourceDecryptor.GetResourceString(3884),
                ResourceDecryptor.GetResourceString(3892),
                ResourceDecryptor.GetResourceString(3900),
                ResourceDecryptor.GetResourceString(3908),
                ResourceDecryptor.GetResourceString(3916),
                ResourceDecryptor.GetResourceString(3924),
                ResourceDecryptor.GetResourceString(3932),
                ResourceDecryptor.GetResourceString(3940),
                ResourceDecryptor.GetResourceString(3948),
                ResourceDecryptor.GetResourceString(3956),
                ResourceDecryptor.GetResourceString(3964),
                ResourceDecryptor.GetResourceString(3972),
                ResourceDecryptor.GetResourceString(3980),
                ResourceDecryptor.GetResourceString(3988),
                ResourceDecryptor.GetResourceString(3996),
                ResourceDecryptor.GetResourceString(4004),
                ResourceDecryptor.GetResourceString(4012),
                ResourceDecryptor.GetResourceString(4020),
                ResourceDecryptor.GetResourceString(4028),
                ResourceDecryptor.GetResourceString(4036),
                ResourceDecryptor.GetResourceString(4044),
                ResourceDecryptor.GetResourceString(4052),
                ResourceDecryptor.GetResourceString(4060),
                ResourceDecryptor.GetResourceString(4068),
                ResourceDecryptor.GetResourceString(4076),
                ResourceDecryptor.GetResourceString(4084),
                ResourceDecryptor.GetResourceString(4092),
                ResourceDecryptor.GetResourceString(4100),
                ResourceDecryptor.GetResourceString(4108),
                ResourceDecryptor.GetResourceString(4116),
                ResourceDecryptor.GetResourceString(4124),
                ResourceDecryptor.GetResourceString(4132),
                ResourceDecryptor.GetResourceString(4140),
                ResourceDecryptor.GetResourceString(4148),
                ResourceDecryptor.GetResourceString(4156),
                ResourceDecryptor.GetResourceString(4164),
                ResourceDecryptor.GetResourceString(4172),
                ResourceDecryptor.GetResourceString(4180),
                ResourceDecryptor.GetResourceString(4188),
                ResourceDecryptor.GetResourceString(4196),
                ResourceDecryptor.GetResourceString(4204),
                ResourceDecryptor.GetResourceString(4212),
                ResourceDecryptor.GetResourceString(4220),
                ResourceDecryptor.GetResourceString(4228),
                ResourceDecryptor.GetResourceString(4236),
                ResourceDecryptor.GetResourceString(4244),
                ResourceDecryptor.GetResourceString(4252),
                ResourceDecryptor.GetResourceString(4260),
                ResourceDecryptor.GetResourceString(4268),
                ResourceDecryptor.GetResourceString(4276),
                ResourceDecryptor.GetResourceString(4284),
                ResourceDecryptor.GetResourceString(4292),
                ResourceDecryptor.GetResourceString(4300),
                ResourceDecryptor.GetResourceString(4308),
                ResourceDecryptor.GetResourceString(4316),
                ResourceDecryptor.GetResourceString(4324),
                ResourceDecryptor.GetResourceString(4332),
                ResourceDecryptor.GetResourceString(4340),
                ResourceDecryptor.GetResourceString(4348),
                ResourceDecryptor.GetResourceString(4356),
                ResourceDecryptor.GetResourceString(4364),
                ResourceDecryptor.GetResourceString(4372),
                ResourceDecryptor.GetResourceString(4380),
                ResourceDecryptor.GetResourceString(4388),
                ResourceDecryptor.GetResourceString(4396),
                ResourceDecryptor.GetResourceString(4404),
                ResourceDecryptor.GetResourceString(4412),
                ResourceDecryptor.GetResourceString(4420),
                ResourceDecryptor.GetResourceString(4428),
                ResourceDecryptor.GetResourceString(4436),
                ResourceDecryptor.GetResourceString(4444),
                ResourceDecryptor.GetResourceString(4452),
                ResourceDecryptor.GetResourceString(4460),
                ResourceDecryptor.GetResourceString(4468),
                ResourceDecryptor.GetResourceString(4476),
                ResourceDecryptor.GetResourceString(4484),
                ResourceDecryptor.GetResourceString(4492),
                ResourceDecryptor.GetResourceString(4500),
                ResourceDecryptor.GetResourceString(4508),
                ResourceDecryptor.GetResourceString(4516),
                ResourceDecryptor.GetResourceString(4524),
                ResourceDecryptor.GetResourceString(4532),
                ResourceDecryptor.GetResourceString(4540),
                ResourceDecryptor.GetResourceString(4548),
                ResourceDecryptor.GetResourceString(4556),
                ResourceDecryptor.GetResourceString(4564),
                ResourceDecryptor.GetResourceString(4572),
                ResourceDecryptor.GetResourceString(4580),
                ResourceDecryptor.GetResourceString(4588),
                ResourceDecryptor.GetResourceString(4596),
                ResourceDecryptor.GetResourceString(4604),
                ResourceDecryptor.GetResourceString(4612),
                ResourceDecryptor.GetResourceString(4620),
                ResourceDecryptor.GetResourceString(4628),
                ResourceDecryptor.GetResourceString(4636),
                ResourceDecryptor.GetResourceString(4644),
                ResourceDecryptor.GetResourceString(4652),
                ResourceDecryptor.GetResourceString(4660),
                ResourceDecryptor.GetResourceString(4668),
                ResourceDecryptor.GetResourceString(4676),
                ResourceDecryptor.GetResourceString(4684),
                ResourceDecryptor.GetResourceString(4692),
                ResourceDecryptor.GetResourceString(4700),
                ResourceDecryptor.GetResourceString(4708),
                ResourceDecryptor.GetResourceString(4716),
                ResourceDecryptor.GetResourceString(4724),
                ResourceDecryptor.GetResourceString(4732),
                ResourceDecryptor.GetResourceString(4740)
            };
        }
    }
}

#pragma warning restore 1591
