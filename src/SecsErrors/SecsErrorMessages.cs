/*
 * Turns SECSErrors values into message text through a dictionary built once in the static
 * constructor, with entries fetched through ResourceDecryptor. GetMessage only reads that table
 * and returns an empty string for any value it lacks.
 */
using System.Collections.Generic;
using System.IO.Ports;
using Serilog;
using Ralvelix.RenraTec;
using ResourceCrypto;

namespace SecsErrors
{
    internal class SecsErrorMessages
    {
        /// <summary>
        /// Only the static constructor writes this field; GetMessage only reads it.
        /// </summary>
        static Dictionary<SECSErrors, string> messages;
        /// <summary>
        /// None also maps to an empty string, so the result alone does not tell a caller whether it
        /// passed None or an unmapped value.
        /// </summary>
        public static string GetMessage(SECSErrors s)
        {
            if (messages.ContainsKey(s))
            {
                return messages[s];
            }
            return "";
        }

        /// <summary>
        /// The runtime runs this before the class is first used. If any GetResourceString call
        /// throws, the type fails to initialize, and later uses throw TypeInitializationException.
        /// </summary>
        static SecsErrorMessages()
        {
            messages = new Dictionary<SECSErrors, string>()
            {
                { SECSErrors.None, "" },
                { SECSErrors.T1TimeOut, ResourceDecryptor.GetResourceString(5118) },
                { SECSErrors.T2TimeOut, ResourceDecryptor.GetResourceString(5144) },
                { SECSErrors.T3TimeOut, ResourceDecryptor.GetResourceString(5170) },
                { SECSErrors.T4TimeOut, ResourceDecryptor.GetResourceString(5226) },
                { SECSErrors.T5TimeOut, ResourceDecryptor.GetResourceString(5252) },
                { SECSErrors.T6TimeOut, ResourceDecryptor.GetResourceString(5334) },
                { SECSErrors.T7TimeOut, ResourceDecryptor.GetResourceString(5394) },
                { SECSErrors.T8TimeOut, ResourceDecryptor.GetResourceString(5470) },
                { SECSErrors.RcvdNAK, ResourceDecryptor.GetResourceString(5496) },
                { SECSErrors.RcvdAbortMessage, ResourceDecryptor.GetResourceString(5518) },
                { SECSErrors.RcvdUnknownMessage, ResourceDecryptor.GetResourceString(5568) },
                { SECSErrors.PortNotConnected, ResourceDecryptor.GetResourceString(5624) },
                { SECSErrors.PortNotOpen, ResourceDecryptor.GetResourceString(5694) },
                { SECSErrors.WriteError, ResourceDecryptor.GetResourceString(5758) },
                { SECSErrors.ReadError, ResourceDecryptor.GetResourceString(5782) },
                { SECSErrors.ParseError, ResourceDecryptor.GetResourceString(5806) },
                { SECSErrors.UnrecognizedDeviceID, ResourceDecryptor.GetResourceString(5832) },
                { SECSErrors.UnrecognizedStreamType, ResourceDecryptor.GetResourceString(5936) },
                { SECSErrors.UnrecognizedFunctionType, ResourceDecryptor.GetResourceString(6042) },
                { SECSErrors.IllegalData, ResourceDecryptor.GetResourceString(6152) },
                { SECSErrors.ConversationTimeout, ResourceDecryptor.GetResourceString(6234) }
            };
        }
    }
}
