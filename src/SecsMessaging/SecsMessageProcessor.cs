/*
 * Producers call EnqueueMessage to add raw frame buffers to a concurrent queue, and the DoWork
 * loop, running while IsRunning, takes them out one at a time and passes each to ProcessMessage.
 * ProcessMessage decodes the header and the item body into a SECSMessage, attaches the raw header
 * bytes and raises the received-message event. Decode failures are logged and reported through the
 * error event rather than thrown, so one bad frame does not end the loop.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using BackgroundWorkers;
using Buffering;
using Callbacks;
using Ralvelix.RenraTec;
using ResourceCrypto;
using Secs;
using SecsErrors;

namespace SecsMessaging
{
    /// <summary>
    /// Queues received SECS frames and decodes them into messages on a background thread.
    /// </summary>
    internal class SecsMessageProcessor : BackgroundTaskBase
    {
        /// <summary>
        /// Written by EnqueueMessage callers and read by the worker thread, which the concurrent
        /// queue allows without extra locking.
        /// </summary>
        private readonly ConcurrentQueue<DataBuffer> pkQueue;
        private readonly string configName;

        private event CallbackDelegates.MessageHandler OnReceivedMessage;
        private event CallbackDelegates.LogTextHandler Error;

        public SecsMessageProcessor(string s)
        {
            pkQueue = new ConcurrentQueue<DataBuffer>();
            configName = s;
        }

        public void SubscribeMessageReceived(CallbackDelegates.MessageHandler s)
        {
            OnReceivedMessage += s;
        }

        public void UnsubscribeMessageReceived(CallbackDelegates.MessageHandler s)
        {
            OnReceivedMessage -= s;
        }

        public void SubscribeErrorOccurred(CallbackDelegates.LogTextHandler s)
        {
            Error += s;
        }

        public void UnsubscribeErrorOccurred(CallbackDelegates.LogTextHandler s)
        {
            Error -= s;
        }

        public void EnqueueMessage(DataBuffer s)
        {
            pkQueue.Enqueue(s);
        }

        public void ProcessMessage(DataBuffer s)
        {
            try
            {
                // The header is decoded first because it creates the message object that the
                // decoded body is then attached to as Root.
                SECSMessage message = SecsDecoder.DecodeHeader(s.GetHeader().Span);
                message.Root = SecsDecoder.DecodeItem(s.DataItem.Span);
                message.SetHeaderBytes(s.GetHeader().ToArray());
                // Handlers run on the calling thread, and an exception from a handler lands in the
                // catch below and is reported as a parse error.
                OnReceivedMessage?.Invoke(message);
            }
            catch (Exception ex)
            {
                Logger.Error(ResourceDecryptor.GetResourceString(6352), ex);
                Error?.Invoke(SecsErrorMessages.GetMessage(SECSErrors.ParseError) + ResourceDecryptor.GetResourceString(6380) + ex.Message);
            }
        }

        /// <summary>
        /// Appends a fixed suffix to the configuration name so each instance gets its own label.
        /// </summary>
        public override string Name => configName + ResourceDecryptor.GetResourceString(6388);

        protected override void DoWork()
        {
            while (IsRunning)
            {
                try
                {
                    if (!pkQueue.IsEmpty)
                    {
                        if (pkQueue.TryDequeue(out DataBuffer dataBuffer))
                        {
                            ProcessMessage(dataBuffer);
                        }
                        else
                        {
                            Logger.Debug(ResourceDecryptor.GetResourceString(6406));
                        }
                        // Skipping the sleep lets queued buffers be drained back to back.
                        continue;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ResourceDecryptor.GetResourceString(6474), ex);
                    Error?.Invoke(SecsErrorMessages.GetMessage(SECSErrors.ParseError) + ResourceDecryptor.GetResourceString(6380) + ex.Message);
                }
                // Reached only when the queue was empty or an exception was caught, so idle
                // polling waits 10 ms per pass.
                Thread.Sleep(10);
            }
        }
    }
}
