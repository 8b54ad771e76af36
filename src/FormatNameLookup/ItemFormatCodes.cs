using System.IO.Ports;
using Serilog;
using ResourceCrypto;

namespace FormatNameLookup
{
    /// <summary>
    /// 바이트 타입
    /// </summary>
    internal struct ItemFormatCodes
    {
        /// <summary>
        /// Must list every code that has its own case in GetFormatName, because GetFormatCode
        /// searches only these; the first matching entry wins.
        /// </summary>
        static readonly int[] lookupOrder = { 16, 0, 8, 9, 36, 32, 41, 42, 44, 40, 25, 26, 28, 24, 18, 17 };

        /// <summary>
        /// Any code without its own case gets the default text.
        /// </summary>
        public static string GetFormatName(int s)
        {
            switch (s)
            {
                case 16:
                    return ResourceDecryptor.GetResourceString(4974);
                case 0:
                    return ResourceDecryptor.GetResourceString(4980);
                case 8:
                    return ResourceDecryptor.GetResourceString(4986);
                case 9:
                    return ResourceDecryptor.GetResourceString(4992);
                case 18:
                    return ResourceDecryptor.GetResourceString(5010);
                case 36:
                    return ResourceDecryptor.GetResourceString(4652);
                case 32:
                    return ResourceDecryptor.GetResourceString(4684);
                case 25:
                    return ResourceDecryptor.GetResourceString(5024);
                case 26:
                    return ResourceDecryptor.GetResourceString(5032);
                case 28:
                    return ResourceDecryptor.GetResourceString(5040);
                case 24:
                    return ResourceDecryptor.GetResourceString(5048);
                case 41:
                    return ResourceDecryptor.GetResourceString(5056);
                case 42:
                    return ResourceDecryptor.GetResourceString(5064);
                case 44:
                    return ResourceDecryptor.GetResourceString(5072);
                case 40:
                    return ResourceDecryptor.GetResourceString(5080);
                case 17:
                    return ResourceDecryptor.GetResourceString(5088);
                default:
                    return ResourceDecryptor.GetResourceString(5100);
            }
        }

        /// <summary>
        /// Looks up each name again on every call. Returns -1 when no listed name matches,
        /// including for the default text.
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
