/*
 * Holds the pieces of one outgoing message as separate byte regions (header, data item and
 * checksum), plus a control-message flag and a length, each read and written through plain getters
 * and setters.
 */
using System;

namespace Buffering
{
    /// <summary>
    /// 发送缓存区
    /// </summary>
    class DataBuffer
    {
        /// <summary>
        /// A Memory&lt;byte&gt; field keeps only a reference to the caller's memory, so later
        /// writes to that memory show up here.
        /// </summary>
        private Memory<byte> ChecksumBuffer;
        private Memory<byte> DataItemBuffer;
        private Memory<byte> HeaderBuffer;
        /// <summary>
        /// Set through SetIsControlMessage; false until set.
        /// </summary>
        private bool IsControlMessage;
        /// <summary>
        /// Stored as given to SetLength; it is not derived from or checked against the sizes of the
        /// buffers.
        /// </summary>
        private int ActualLength;

        public Memory<byte> GetChecksum()
        {
            return ChecksumBuffer;
        }

        public void SetChecksum(Memory<byte> s)
        {
            ChecksumBuffer = s;
        }

        /// <summary>
        /// Header, data item and checksum are held separately; nothing here joins them or checks
        /// their lengths.
        /// </summary>
        public Memory<byte> DataItem
        {
            get
            {
                return DataItemBuffer;
            }
            set
            {
                DataItemBuffer = value;
            }
        }

        public Memory<byte> GetHeader()
        {
            return HeaderBuffer;
        }

        public void SetHeader(Memory<byte> s)
        {
            HeaderBuffer = s;
        }

        public bool GetIsControlMessage()
        {
            return IsControlMessage;
        }

        public void SetIsControlMessage(bool s)
        {
            IsControlMessage = s;
        }

        public int GetLength()
        {
            return ActualLength;
        }

        public void SetLength(int s)
        {
            ActualLength = s;
        }
    }
}
