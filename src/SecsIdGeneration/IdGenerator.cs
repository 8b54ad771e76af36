using System.IO.Ports;
using System.Net.Sockets;

namespace SecsIdGeneration
{
    /// <summary>
    /// Separate locks let system bytes and transaction IDs be drawn at the same time without
    /// blocking each other.
    /// </summary>
    class IdGenerator
    {
        object systemBytesLock;
        object transactionLock;
        long systemBytes;
        long transactionId;
        // System Byte는 Request 메시지의 값을 1에서부터 순차적으로 Increment 합니다.
        public long NextSystemBytes()
        {
            lock (systemBytesLock)
            {
                // Wraps to 1 so IDs stay in the unsigned 32-bit range and 0 is never issued.
                if (systemBytes >= 4294967295)
                {
                    systemBytes = 2;
                    return 1;
                }
                return systemBytes++;
            }
        }

        public long NextTransactionId()
        {
            lock (transactionLock)
            {
                // The check is strict, so 4294967295 is still issued before the counter returns to
                // 0x7F000000 (2130706432).
                if (transactionId > 4294967295)
                {
                    transactionId = 0x7F000000;
                }
                return transactionId++;
            }
        }

        public IdGenerator()
        {
            systemBytesLock = new object();
            transactionLock = new object();
            systemBytes = 1;
            transactionId = 0x7F000000;
        }
    }
}
