using System;

namespace Buffering
{
    /// <summary>
    /// 发送缓存区
    /// </summary>
    class DataBuffer
    {
        /// <summary>
        /// Memory&lt;byte&gt; is a view, so each setter stores the caller's memory rather than a
        /// copy.
        /// </summary>
        private Memory<byte> DataHeader;
        private Memory<byte> DataItemBuffer;
        private Memory<byte> DataChannel;
        private bool IsInsertSTXETX;
        private int ActualLength;

        public Memory<byte> GetHeader()
        {
            return DataHeader;
        }

        public void SetHeader(Memory<byte> s)
        {
            DataHeader = s;
        }

        /// <summary>
        /// Header, data item and trailer are held separately; nothing here joins them or checks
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

        public Memory<byte> GetTrailer()
        {
            return DataChannel;
        }

        public void SetTrailer(Memory<byte> s)
        {
            DataChannel = s;
        }

        public bool GetIsFinal()
        {
            return IsInsertSTXETX;
        }

        public void SetIsFinal(bool s)
        {
            IsInsertSTXETX = s;
        }

        public int GetSequenceNumber()
        {
            return ActualLength;
        }

        public void SetSequenceNumber(int s)
        {
            ActualLength = s;
        }
    }
}
