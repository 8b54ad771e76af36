/*
 * Reads length-prefixed SECS messages from a network stream on a background loop and hands each
 * one to subscribers. DoWork reads a 4-byte length, then that many body bytes, and ParseMessage
 * splits the body into a 10-byte header and a data item before MessageReceived fires. Three
 * handler fields back the public events, and each is updated with a lock-free compare-and-swap so
 * subscribers can change while the loop is running. Any read or parse exception is logged and
 * raised through ReadFailed. OnReadFailure then stops the loop and raises ErrorOccurred.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Ralvelix.RenraTec;
using BackgroundWorkers;
using Buffering;
using ByteConversion;
using Callbacks;
using HexEncoding;
using ResourceCrypto;
using SecsErrors;
using SecsTransactionTimeouts;

namespace SecsTransport
{
    /// <summary>
    /// Receives SECS messages from a network stream
    /// </summary>
    internal class SecsReceiver : BackgroundTaskBase
    {
        private readonly TransactionTimeoutMonitor timeoutMonitor;
        private readonly NetworkStream stream;
        private readonly String logName;

        private CallbackDelegates.LogHandler errorOccurred;

        private CallbackDelegates.DataHandler messageReceived;

        private CallbackDelegates.ErrorTextHandler readFailed;

        public event CallbackDelegates.LogHandler ErrorOccurred
        {
            add { AddErrorOccurred(value); }
            remove { RemoveErrorOccurred(value); }
        }

        public event CallbackDelegates.DataHandler MessageReceived
        {
            add { AddMessageReceived(value); }
            remove { RemoveMessageReceived(value); }
        }

        public event CallbackDelegates.ErrorTextHandler ReadFailed
        {
            add { AddReadFailed(value); }
            remove { RemoveReadFailed(value); }
        }

        public void AddErrorOccurred(CallbackDelegates.LogHandler handler)
        {
            UpdateHandler(ref errorOccurred, handler, true);
        }

        public void RemoveErrorOccurred(CallbackDelegates.LogHandler handler)
        {
            UpdateHandler(ref errorOccurred, handler, false);
        }

        public void AddMessageReceived(CallbackDelegates.DataHandler handler)
        {
            UpdateHandler(ref messageReceived, handler, true);
        }

        public void RemoveMessageReceived(CallbackDelegates.DataHandler handler)
        {
            UpdateHandler(ref messageReceived, handler, false);
        }

        public void AddReadFailed(CallbackDelegates.ErrorTextHandler handler)
        {
            UpdateHandler(ref readFailed, handler, true);
        }

        public void RemoveReadFailed(CallbackDelegates.ErrorTextHandler handler)
        {
            UpdateHandler(ref readFailed, handler, false);
        }

        /// <summary>
        /// Lock-free add or remove: it builds a new delegate from a snapshot and publishes it only
        /// if the field still holds that snapshot. Otherwise it retries with the newer value, so no
        /// concurrent subscription is lost. Removing the last handler leaves the field null, which
        /// the ?.Invoke calls tolerate.
        /// </summary>
        private static void UpdateHandler<T>(ref T field, T handler, bool add) where T : class
        {
            T current = field;
            T previous;
            do
            {
                previous = current;
                var combined = add
                    ? Delegate.Combine((Delegate)(object)previous, (Delegate)(object)handler)
                    : Delegate.Remove((Delegate)(object)previous, (Delegate)(object)handler);
                current = Interlocked.CompareExchange(ref field, (T)(object)combined, previous);
            }
            while (!ReferenceEquals(current, previous));
        }

        /// <summary>
        /// Initializes a new instance of the class
        /// </summary>
        public SecsReceiver(NetworkStream s, TransactionTimeoutMonitor t, string name)
        {
            timeoutMonitor = t;
            stream = s;
            logName = name;
        }

        /// <summary>
        /// Builds a message buffer from the received bytes
        /// </summary>
        public DataBuffer ParseMessage(Memory<byte> s)
        {
            var message = new DataBuffer();
            message.SetLength(s.Length);

            // The body is laid out as a 10-byte header followed by the data item. For example, a
            // 14-byte body gives a 4-byte DataItem, and a 10-byte body gives an empty one. A body
            // shorter than 10 bytes makes Slice throw ArgumentOutOfRangeException, which DoWork's
            // general catch handles.
            message.SetHeader(s.Slice(0, 10));
            message.DataItem = s.Slice(10, message.GetLength() - 10);

            var headerHex = HexConverter.MemoryToHex(message.GetHeader());
            Logger.Information(ResourceDecryptor.GetResourceString(8590) + headerHex);
            // The data item's size is logged only when it has bytes. Header-only messages log just
            // the header hex.
            if (message.DataItem.Length > 0)
            {
                Logger.Information(string.Format(ResourceDecryptor.GetResourceString(8648), message.DataItem.Length));
            }

            return message;
        }

        private async Task<byte[]> ReadHeaderAsync(int s)
        {
            var l = 0;
            var byte_Data = new byte[s];

            // A single ReadAsync may return fewer bytes than requested, so it keeps reading at
            // offset l until all s bytes have arrived.
            while (l < s)
            {
                var i = await stream.ReadAsync(byte_Data, l, byte_Data.Length - l);

                // A read of zero bytes means the peer closed the connection.
                if (i == 0)
                {
                    // EndOfStreamException derives from IOException, so DoWork handles a closed
                    // connection in its IOException branch.
                    throw new EndOfStreamException();
                }

                l += i;
            }

            return byte_Data;
        }

        private async Task<byte[]> ReadBodyAsync(int s)
        {
            var l = 0;
            // The read buffer is capped at 81920 bytes, so large bodies are read in pieces. A
            // 200000-byte body takes reads of at most 81920, 81920 and 36160 bytes, which are
            // appended to the MemoryStream.
            var chunk = new byte[Math.Min(s, 81920)];

            using (var body = new MemoryStream())
            {
                while (l < s)
                {
                    // Each request is limited to the bytes still missing, so no bytes belonging to
                    // the next message's length prefix are consumed.
                    var i = await stream.ReadAsync(chunk, 0, Math.Min(chunk.Length, s - l));

                    if (i == 0)
                    {
                        throw new EndOfStreamException();
                    }

                    body.Write(chunk, 0, i);
                    l += i;
                }

                return body.ToArray();
            }
        }

        /// <summary>
        /// Stops receiving and notifies error listeners
        /// </summary>
        private void OnReadFailure(string s)
        {
            // Stop runs before listeners are notified, so the DoWork loop sees IsRunning false and
            // exits after the current catch block.
            Stop();
            Logger.Debug(ResourceDecryptor.GetResourceString(8722));
            errorOccurred?.Invoke(s);
        }

        /// <summary>
        /// Name
        /// </summary>
        public override string Name
        {
            get
            {
                return logName + ResourceDecryptor.GetResourceString(8786);
            }
        }

        /// <summary>
        /// driver simple receiver processor
        /// </summary>
        protected override async void DoWork()
        {
            // Each pass handles exactly one frame: a 4-byte length prefix, then a body of that
            // length.
            while (IsRunning)
            {
                try
                {
                    // The converted value is cast to int. Any result that is zero or negative goes
                    // to the else branch and no body is read.
                    var length = (int)ByteConverter.BytesToLong(await ReadHeaderAsync(4));

                    if (length > 0)
                    {
                        var body = await ReadBodyAsync(length);
                        var message = ParseMessage(body);
                        // Subscribers are invoked on the loop itself, so the next frame is not
                        // read until all handlers return.
                        messageReceived?.Invoke(message);
                    }
                    else
                    {
                        // For an empty frame it pauses 10 ms and then reads the next length
                        // prefix.
                        Thread.Sleep(10);
                    }
                }
                catch (OutOfMemoryException ex)
                {
                    Logger.Error(ResourceDecryptor.GetResourceString(22766), ex);
                    readFailed?.Invoke(SecsErrorMessages.GetMessage(SECSErrors.ReadError) + ResourceDecryptor.GetResourceString(22790));
                    OnReadFailure(ex.Message);
                }
                catch (IOException ex)
                {
                    Logger.Error(ResourceDecryptor.GetResourceString(22766), ex);
                    readFailed?.Invoke(SecsErrorMessages.GetMessage(SECSErrors.ReadError) + ResourceDecryptor.GetResourceString(10368));
                    OnReadFailure(ex.Message);
                }
                catch (Exception ex)
                {
                    Logger.Error(ResourceDecryptor.GetResourceString(22766), ex);
                    readFailed?.Invoke(SecsErrorMessages.GetMessage(SECSErrors.ReadError) + ResourceDecryptor.GetResourceString(6380) + ex.Message + ResourceDecryptor.GetResourceString(22826));
                    OnReadFailure(ex.Message);
                }
            }
        }
    }
}
