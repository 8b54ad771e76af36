/*
 * Maps integer item format codes to display names and back. GetFormatName turns a code into a name
 * fetched through ResourceDecryptor, and every code without its own case gets one shared fallback
 * name. GetFormatCode walks the fixed lookupOrder array and calls GetFormatName for each entry, so
 * the reverse lookup agrees with the forward one and needs no second table.
 */
using System.IO.Ports;
using Serilog;
using ResourceCrypto;
using Ralvelix.RenraTec;

namespace FormatNameLookup
{
    /// <summary>
    /// 바이트 타입
    /// </summary>
    internal struct ItemFormatCodes
    {
        /// <summary>
        /// These are the codes GetFormatCode tries, in this order; if two codes resolved to the
        /// same name, the earlier one here would win.
        /// </summary>
        static readonly int[] lookupOrder = { 16, 0, 8, 9, 36, 32, 41, 42, 44, 40, 25, 26, 28, 24, 18, 17 };

        /// <summary>
        /// Calls ResourceDecryptor on every lookup, and this struct stores no result.
        /// </summary>
        public static string GetFormatName(int s)
        {
            switch (s)
            {
                case (int)eSECS_FORMAT.ASCII:
                    return ResourceDecryptor.GetResourceString(4974);
                case (int)eSECS_FORMAT.LIST:
                    return ResourceDecryptor.GetResourceString(4980);
                case (int)eSECS_FORMAT.BINARY:
                    return ResourceDecryptor.GetResourceString(4986);
                case (int)eSECS_FORMAT.BOOLEAN:
                    return ResourceDecryptor.GetResourceString(4992);
                case (int)eSECS_FORMAT.CHAR2:
                    return ResourceDecryptor.GetResourceString(5010);
                case (int)eSECS_FORMAT.F4:
                    return ResourceDecryptor.GetResourceString(4652);
                case (int)eSECS_FORMAT.F8:
                    return ResourceDecryptor.GetResourceString(4684);
                case (int)eSECS_FORMAT.I1:
                    return ResourceDecryptor.GetResourceString(5024);
                case (int)eSECS_FORMAT.I2:
                    return ResourceDecryptor.GetResourceString(5032);
                case (int)eSECS_FORMAT.I4:
                    return ResourceDecryptor.GetResourceString(5040);
                case (int)eSECS_FORMAT.I8:
                    return ResourceDecryptor.GetResourceString(5048);
                case (int)eSECS_FORMAT.U1:
                    return ResourceDecryptor.GetResourceString(5056);
                case (int)eSECS_FORMAT.U2:
                    return ResourceDecryptor.GetResourceString(5064);
                case (int)eSECS_FORMAT.U4:
                    return ResourceDecryptor.GetResourceString(5072);
                case (int)eSECS_FORMAT.U8:
                    return ResourceDecryptor.GetResourceString(5080);
                case (int)eSECS_FORMAT.JIS8:
                    return ResourceDecryptor.GetResourceString(5088);
                default:
                    return ResourceDecryptor.GetResourceString(5100);
            }
        }

        /// <summary>
        /// Uses string ==, which is ordinal and case-sensitive, so a name that differs only in case
        /// returns -1. Null also returns -1, as does any name not produced for a code in
        /// lookupOrder.
        /// </summary>
        public static int GetFormatCode(string s)
        {
            foreach (int code in lookupOrder)
            {
                if (s == GetFormatName(code))
                {
                    return code;
                }
            }
            return -1;
        }
    }
}
