using ArrayEncoding;
using BackgroundWorkers;
using Buffering;
using Ralvelix.RenraTec;
using SecsSerialDriver;
using Messaging;
using ResourceCrypto;
using Serilog;
using System;
using System.Collections.Generic;
using System.Threading;
using SecsTimers;

namespace SecsSession
{
    /// <summary>
    /// Background task that sends queued messages one at a time. A message is encoded and split
    /// into blocks, and sending starts only after the connection is moved from Idle to Sending.
    /// </summary>
    internal class MessageSender : BackgroundTaskBase
    {
        private string name;
        private SecsSerialConnection connection;
        private object syncRoot;
        private Queue<SECSMessage> messageQueue;
        private int retryCount;
        internal MessageSender(string name, SecsSerialConnection connection)
        {
            syncRoot = new object();
            messageQueue = new Queue<SECSMessage>();
            this.name = name;
            this.connection = connection;
        }

        protected override void DoWork()
        {
            while (IsRunning)
            {
                try
                {
                    // The count is read outside the lock, which is sound only while this loop is
                    // the only place that dequeues. Another message is taken only once the current
                    // one has been cleared.
                    if (GetCurrentMessage() == null && messageQueue.Count > 0)
                    {
                        object obj = syncRoot;
                        bool lockTaken = false;
                        try
                        {
                            Monitor.Enter(obj, ref lockTaken);
                            SetCurrentMessage(messageQueue.Dequeue());
                        }
                        finally
                        {
                            if (lockTaken)
                            {
                                Monitor.Exit(obj);
                            }
                        }
                    }
                    if (GetCurrentMessage() != null && connection.GetConnectionState() == ConnectionState.Idle)
                    {
                        object obj2 = syncRoot;
                        bool lockTaken2 = false;
                        try
                        {
                            Monitor.Enter(obj2, ref lockTaken2);

                            SecsEncoder encoder = new SecsEncoder(GetCurrentMessage());
                            byte[] decPart = encoder.Encode(GetCurrentMessage().GetDeviceId(), GetCurrentMessage().WBit, GetCurrentMessage().SystemBytes);
                            Queue<DataBuffer> blocklist = SplitIntoBlocks(decPart);

                            SetPendingBlocks(blocklist);
                            SetCurrentBlock(GetPendingBlocks().Dequeue());
                            // Waits until this task itself moves the connection from Idle to
                            // Sending. A return of 0 means the swap succeeded, so the send below
                            // never starts from another state.
                            while (connection.CompareAndSetState(ConnectionState.Idle, ConnectionState.Sending) != 0)
                            {
                                Thread.Sleep(50);
                            }
                            // T2 is stopped and the enquiry is sent only
                            // after the state is claimed, and the retry budget is reset from the
                            // connection parameters for each new message.
                            connection.StopTimer(TimerKind.T2);
                            connection.SendEnq();
                            SetRetryCount(connection.GetParameters().RetryCount);

                        }
                        finally
                        {
                            if (lockTaken2)
                            {
                                Monitor.Exit(obj2);
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    Logger.Error(ResourceDecryptor.GetResourceString(16208), exception);
                }
                Thread.Sleep(50);
            }
        }

        public override string Name
        {
            get
            {
                return name + ResourceDecryptor.GetResourceString(16240);
            }
        }

        internal int GetRetryCount()
        {
            return retryCount;
        }

        internal void SetRetryCount(int count)
        {
            retryCount = count;
        }

        private DataBuffer currentBlock;

        private SECSMessage currentMessage;

        private Queue<DataBuffer> pendingBlocks;

        internal DataBuffer GetCurrentBlock()
        {
            return currentBlock;
        }

        internal void SetCurrentBlock(DataBuffer block)
        {
            currentBlock = block;
        }

        internal SECSMessage GetCurrentMessage()
        {
            return currentMessage;
        }

        internal void SetCurrentMessage(SECSMessage message)
        {
            // The lock is skipped when the message is unchanged. Calls from DoWork already hold
            // syncRoot, and re-entering it is allowed.
            if (currentMessage != message)
            {
                lock (syncRoot)
                {
                    currentMessage = message;
                }
            }
        }

        internal Queue<DataBuffer> GetPendingBlocks()
        {
            return pendingBlocks;
        }

        internal void SetPendingBlocks(Queue<DataBuffer> blocks)
        {
            pendingBlocks = blocks;
        }

        internal void QueueMessage(SECSMessage message)
        {
            lock (syncRoot)
            { 
                messageQueue.Enqueue(message); 
            }
        }

        /// <summary>
        /// Blocks are built from the bytes after the first 14. Each carries the 10 bytes at offsets
        /// 4–13 as its header, followed by up to 244 data bytes. For a 500-byte input, (500 − 14 −
        /// 1) / 244 = 1 full block, and the last block gets the remaining 242 bytes.
        /// </summary>
        private Queue<DataBuffer> SplitIntoBlocks(byte[] encoded)
        {
            Queue<DataBuffer> queue = new Queue<DataBuffer>();
            int checksum = 0;
            // The input must hold at least 14 bytes, or the last block's length is negative and
            // its allocation throws. When the bytes after 14 divide evenly by 244, the last block
            // takes the final 244; only a message with no body sends an empty block.
            int fullBlockCount = (encoded.Length - 14 - 1) / 244;
            for (int i = 0; i < fullBlockCount; i++)
            {
                checksum = 0;
                DataBuffer newBlock = new DataBuffer();
                // 254 is the 10 header bytes plus 244 data bytes, matching lastDataLength + 10
                // for the last block.
                newBlock.SetLength(254);
                newBlock.SetIsControlMessage(false);
                DataBuffer block = newBlock;
                byte[] header = new byte[10];
                Array.Copy(encoded, 4, header, 0, 10);
                byte[] data = new byte[244];
                Array.Copy(encoded, 14 + i * 244, data, 0, 244);
                // Byte 5 of each header copy is overwritten with a 1-based block index.
                header[5] = (byte)(i + 1);
                block.SetHeader(header);
                block.DataItem = data;
                for (int j = 0; j < header.Length; j++)
                {
                    checksum += header[j] & 0xFF;
                }
                for (int k = 0; k < data.Length; k++)
                {
                    checksum += data[k] & 0xFF;
                }
                // The checksum is the plain sum of header and data bytes, and only its low 16
                // bits are kept. The largest sum, 254 × 255 = 64770, fits without truncation.
                byte[] checksumBytes = ArrayToBytesEncoder.IntToBigEndianBytes(checksum, 4);
                byte[] checksumField = new byte[2];
                Array.Copy(checksumBytes, 2, checksumField, 0, 2);
                block.SetChecksum(checksumField);
                queue.Enqueue(block);
            }
            checksum = 0;
            int lastDataLength = encoded.Length - 14 - fullBlockCount * 244;
            DataBuffer lastBlock = new DataBuffer();
            byte[] lastHeader = new byte[10];
            Array.Copy(encoded, 4, lastHeader, 0, 10);
            // Only the last block's header has byte 4 set to 128.
            lastHeader[4] = 128;
            lastHeader[5] = (byte)(fullBlockCount + 1);
            byte[] lastData = new byte[encoded.Length - 14 - fullBlockCount * 244];
            Array.Copy(encoded, 14 + fullBlockCount * 244, lastData, 0, lastData.Length);
            lastBlock.SetLength(lastDataLength + 10);
            lastBlock.SetIsControlMessage(false);
            lastBlock.SetHeader(lastHeader);
            lastBlock.DataItem = lastData;
            for (int l = 0; l < lastHeader.Length; l++)
            {
                checksum += lastHeader[l] & 0xFF;
            }
            for (int m = 0; m < lastData.Length; m++)
            {
                checksum += lastData[m] & 0xFF;
            }
            byte[] lastChecksumBytes = ArrayToBytesEncoder.IntToBigEndianBytes(checksum, 4);
            byte[] lastChecksumField = new byte[2];
            Array.Copy(lastChecksumBytes, 2, lastChecksumField, 0, 2);
            lastBlock.SetChecksum(lastChecksumField);
            queue.Enqueue(lastBlock);
            return queue;
        }
    }
}
