/*
 * Serializes SECS messages onto a shared binary stream, both from one background worker and from
 * direct calls. Callers queue primaries with EnqueueSend and replies with EnqueueReply. DoWork
 * drains both queues, encoding each message with SecsEncoder and writing it under a lock on the
 * writer. WriteControlMessage builds HSMS control frames by hand and writes them at once on the
 * caller's thread. Primaries that expect a reply, and select or linktest requests, are handed to
 * the timeout monitor; handlers are attached through lock-free add and remove methods, and a
 * failed write calls ReportError.
 */
namespace SecsTransport
{
    using BackgroundWorkers;
    using SecsTransactionTimeouts;
    using System;
    using System.Collections.Concurrent;
    using System.IO;
    using System.Runtime.CompilerServices;
    using Ralvelix.RenraTec;
    using System.Threading;
    using SecsHsmsClient;
    using ResourceCrypto;
    using ArrayEncoding;
    using HexEncoding;
    using Messaging;
    using SecsFormatting;
    using SecsErrors;

    /// <summary>
    /// Runs as a background task whose DoWork loop is the single consumer of both queues; the write
    /// methods are also public and can run on other threads, which is why every write takes the
    /// writer's lock.
    /// </summary>
    internal sealed class MessageWriter : BackgroundTaskBase
    {
        /// <summary>
        /// Receives StartControlTimer for each select or linktest request and TrackMessage for each
        /// encoded primary with WBit set, in both cases before the bytes are written.
        /// </summary>
        private readonly SecsTransactionTimeouts.TransactionTimeoutMonitor timeoutMonitor;

        /// <summary>
        /// Primary messages waiting for DoWork; filled by EnqueueSend from any thread.
        /// </summary>
        private readonly ConcurrentQueue<SECSMessage> sendQueue;

        /// <summary>
        /// Reply messages waiting for DoWork, which takes from this queue before the send queue on
        /// every pass.
        /// </summary>
        private readonly ConcurrentQueue<SECSMessage> replyQueue;

        /// <summary>
        /// Also serves as the lock object for every write in this class, data frames as well as
        /// control frames.
        /// </summary>
        private readonly BinaryWriter writer;

        /// <summary>
        /// Prepended to a fixed resource suffix to form Name.
        /// </summary>
        private readonly string namePrefix;

        /// <summary>
        /// These three multicast delegates stay null until a handler is added, which is why every
        /// call site invokes them with the null-conditional operator.
        /// </summary>
        private Callbacks.CallbackDelegates.LogHandler logHandler;

        /// <summary>
        /// Called after each successful data write, with true for replies and false for primaries.
        /// </summary>
        private Callbacks.CallbackDelegates.MessageSentHandler messageSentHandler;

        /// <summary>
        /// Raised with Error for control-frame and loop failures, and with SecondarySent or
        /// PrimarySent when encoding or writing a reply or primary fails.
        /// </summary>
        private Callbacks.CallbackDelegates.SecsEventHandler eventHandler;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddLogHandler(Callbacks.CallbackDelegates.LogHandler value)
        {
            // Lock-free add: read the field, build a combined delegate, and swap it in with
            // CompareExchange only if the field still holds what was read; if another thread
            // changed it meanwhile, CompareExchange returns the newer value and the loop retries
            // from it, so no concurrent add or remove is lost.
            Callbacks.CallbackDelegates.LogHandler current = logHandler;
            Callbacks.CallbackDelegates.LogHandler previous;
            do
            {
                previous = current;
                // Delegate.Combine with a null current value returns value itself, so the first
                // add needs no special case.
                Callbacks.CallbackDelegates.LogHandler combined = (Callbacks.CallbackDelegates.LogHandler)Delegate.Combine(previous, value);
                current = Interlocked.CompareExchange(ref logHandler, combined, previous);
            }
            while ((object)current != previous);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RemoveLogHandler(Callbacks.CallbackDelegates.LogHandler value)
        {
            // Same compare-and-swap loop as the add method, using Delegate.Remove instead: it
            // drops the last occurrence of value from the invocation list, returns the list
            // unchanged if value is absent, and yields null once the last handler is gone.
            Callbacks.CallbackDelegates.LogHandler current = logHandler;
            Callbacks.CallbackDelegates.LogHandler previous;
            do
            {
                previous = current;
                Callbacks.CallbackDelegates.LogHandler combined = (Callbacks.CallbackDelegates.LogHandler)Delegate.Remove(previous, value);
                current = Interlocked.CompareExchange(ref logHandler, combined, previous);
            }
            while ((object)current != previous);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddMessageSentHandler(Callbacks.CallbackDelegates.MessageSentHandler value)
        {
            // Same CompareExchange retry loop as AddLogHandler, applied to the sent-message
            // handler.
            Callbacks.CallbackDelegates.MessageSentHandler current = messageSentHandler;
            Callbacks.CallbackDelegates.MessageSentHandler previous;
            do
            {
                previous = current;
                Callbacks.CallbackDelegates.MessageSentHandler combined = (Callbacks.CallbackDelegates.MessageSentHandler)Delegate.Combine(previous, value);
                current = Interlocked.CompareExchange(ref messageSentHandler, combined, previous);
            }
            while ((object)current != previous);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RemoveMessageSentHandler(Callbacks.CallbackDelegates.MessageSentHandler value)
        {
            // Mirror of RemoveLogHandler for the sent-message handler.
            Callbacks.CallbackDelegates.MessageSentHandler current = messageSentHandler;
            Callbacks.CallbackDelegates.MessageSentHandler previous;
            do
            {
                previous = current;
                Callbacks.CallbackDelegates.MessageSentHandler combined = (Callbacks.CallbackDelegates.MessageSentHandler)Delegate.Remove(previous, value);
                current = Interlocked.CompareExchange(ref messageSentHandler, combined, previous);
            }
            while ((object)current != previous);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddEventHandler(Callbacks.CallbackDelegates.SecsEventHandler value)
        {
            // Same retry loop, applied to the event handler.
            Callbacks.CallbackDelegates.SecsEventHandler current = eventHandler;
            Callbacks.CallbackDelegates.SecsEventHandler previous;
            do
            {
                previous = current;
                Callbacks.CallbackDelegates.SecsEventHandler combined = (Callbacks.CallbackDelegates.SecsEventHandler)Delegate.Combine(previous, value);
                current = Interlocked.CompareExchange(ref eventHandler, combined, previous);
            }
            while ((object)current != previous);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RemoveEventHandler(Callbacks.CallbackDelegates.SecsEventHandler value)
        {
            // Mirror of RemoveLogHandler for the event handler.
            Callbacks.CallbackDelegates.SecsEventHandler current = eventHandler;
            Callbacks.CallbackDelegates.SecsEventHandler previous;
            do
            {
                previous = current;
                Callbacks.CallbackDelegates.SecsEventHandler combined = (Callbacks.CallbackDelegates.SecsEventHandler)Delegate.Remove(previous, value);
                current = Interlocked.CompareExchange(ref eventHandler, combined, previous);
            }
            while ((object)current != previous);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public MessageWriter(SecsTransactionTimeouts.TransactionTimeoutMonitor monitor, BinaryWriter streamWriter, string name)
        {
            // Only sets up state; nothing is written here and the worker is not started.
            sendQueue = new ConcurrentQueue<SECSMessage>();
            replyQueue = new ConcurrentQueue<SECSMessage>();
            timeoutMonitor = monitor;
            writer = streamWriter;
            namePrefix = name;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EnqueueReply(SECSMessage msg)
        {
            // Only queues the message; encoding and writing happen later on the DoWork thread, so
            // failures surface through eventHandler rather than to the caller.
            replyQueue.Enqueue(msg);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EnqueueSend(SECSMessage msg)
        {
            sendQueue.Enqueue(msg);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReportError(string message)
        {
            // Stop is called first, so log handlers are told only after the worker has been asked
            // to end; the error text goes to log handlers and a fixed resource message goes to the
            // debug log.
            Stop();
            logHandler?.Invoke(message);
            Logger.Debug(ResourceDecryptor.GetResourceString(10204));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void WriteControlMessage(long mSystemBytes, byte rspCode, ControlMessageType sType, byte high, byte low)
        {
            try
            {
                // HSMS control frame: a 4-byte length of 10, which counts the header only because
                // there is no body, then session id high and low, header byte 2 as zero, rspCode
                // in header byte 3, PType 0, the SType, and four placeholder bytes for the system
                // bytes filled in below.
                byte[] header = new byte[14] { 0, 0, 0, 10, high, low, 0, rspCode, 0, (byte)sType, 0, 0, 0, 0 };
                // The long is cast to int, so only its low 32 bits are encoded; the four returned
                // bytes are copied into positions 10 to 13 in order.
                byte[] systemBytes = ArrayToBytesEncoder.IntToBigEndianBytes((int)mSystemBytes, 4);
                header[10] = systemBytes[0];
                header[11] = systemBytes[1];
                header[12] = systemBytes[2];
                header[13] = systemBytes[3];
                try
                {
                    // Only select and linktest requests start the control timer, and it starts
                    // before the write; responses, deselects, rejects and separates are sent
                    // untimed.
                    if (sType == ControlMessageType.SELECT_REQ)
                    {
                        timeoutMonitor.StartControlTimer();
                    }
                    else if (sType == ControlMessageType.LINKTEST_REQ)
                    {
                        timeoutMonitor.StartControlTimer();
                    }
                    Logger.Debug(string.Format(ResourceDecryptor.GetResourceString(10272), mSystemBytes, HexConverter.ArrayToWrappedHex(header), sType));
                    // Control frames come from other threads than the worker, so every frame is
                    // written whole under the writer's lock.
                    lock (writer)
                    {
                        writer.Write(header);
                        writer.Flush();
                    }
                    // Logged only after the write and flush succeed; an exception skips it.
                    LogControlMessage(sType, header);
                }
                catch (Exception ex)
                {
                    // A failed write raises an Error event and then calls ReportError, so Stop is
                    // also called.
                    Logger.Error(ResourceDecryptor.GetResourceString(10326), ex);
                    eventHandler?.Invoke(Ralvelix.RenraTec.SECSEventType.Error, null, SecsErrorMessages.GetMessage(SECSErrors.WriteError) + ResourceDecryptor.GetResourceString(10368));
                    ReportError(ex.Message);
                }
            }
            catch (Exception ex)
            {
                // Reached only by failures outside the inner try, such as building the header; it
                // raises the same Error event but does not call ReportError.
                Logger.Error(ResourceDecryptor.GetResourceString(10326), ex);
                eventHandler?.Invoke(Ralvelix.RenraTec.SECSEventType.Error, null, SecsErrorMessages.GetMessage(SECSErrors.WriteError) + ResourceDecryptor.GetResourceString(10368));
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void LogControlMessage(ControlMessageType sType, byte[] data)
        {
            // Logs one Information line for each listed control type, with the same prefix and hex
            // dump plus a type-specific suffix; any other type logs nothing, and placing default
            // first does not change that.
            switch (sType)
            {
                default:
                    break;
                case ControlMessageType.DESELECT_REQ:
                    Logger.Information(ResourceDecryptor.GetResourceString(10402) + HexConverter.ArrayToWrappedHex(data) + ResourceDecryptor.GetResourceString(10420));
                    break;
                case ControlMessageType.DESELECT_RSP:
                    Logger.Information(ResourceDecryptor.GetResourceString(10402) + HexConverter.ArrayToWrappedHex(data) + ResourceDecryptor.GetResourceString(10452));
                    break;
                case ControlMessageType.LINKTEST_REQ:
                    Logger.Information(ResourceDecryptor.GetResourceString(10402) + HexConverter.ArrayToWrappedHex(data) + ResourceDecryptor.GetResourceString(10484));
                    break;
                case ControlMessageType.LINKTEST_RSP:
                    Logger.Information(ResourceDecryptor.GetResourceString(10402) + HexConverter.ArrayToWrappedHex(data) + ResourceDecryptor.GetResourceString(10516));
                    break;
                case ControlMessageType.REJECT_REQ:
                    Logger.Information(ResourceDecryptor.GetResourceString(10402) + HexConverter.ArrayToWrappedHex(data) + ResourceDecryptor.GetResourceString(10548));
                    break;
                case ControlMessageType.SELECT_REQ:
                    Logger.Information(ResourceDecryptor.GetResourceString(10402) + HexConverter.ArrayToWrappedHex(data) + ResourceDecryptor.GetResourceString(10576));
                    break;
                case ControlMessageType.SELECT_RSP:
                    Logger.Information(ResourceDecryptor.GetResourceString(10402) + HexConverter.ArrayToWrappedHex(data) + ResourceDecryptor.GetResourceString(10604));
                    break;
                case ControlMessageType.SEPARATE_REQ:
                    Logger.Information(ResourceDecryptor.GetResourceString(10402) + HexConverter.ArrayToWrappedHex(data) + ResourceDecryptor.GetResourceString(10632));
                    break;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void WriteReplyMessage(SECSMessage msg)
        {
            // A null reply is logged at debug level and dropped; nothing is raised to handlers.
            if (msg == null)
            {
                Logger.Debug(ResourceDecryptor.GetResourceString(10664));
                return;
            }
            byte[] data = null;
            try
            {
                SecsEncoder encoder = new SecsEncoder(msg);
                // WBit and SystemBytes are taken from the message itself, so a reply keeps
                // whatever system bytes were set on it.
                data = encoder.Encode(msg.GetDeviceId(), msg.WBit, msg.SystemBytes);
            }
            catch (Exception ex)
            {
                // An encoding failure raises SecondarySent with the write-error text but does not
                // call ReportError; data stays null, and the else branch below logs it.
                Logger.Error(ResourceDecryptor.GetResourceString(10724), ex);
                SECSTransaction transaction = msg.Transaction;
                eventHandler?.Invoke(Ralvelix.RenraTec.SECSEventType.SecondarySent, transaction, SecsErrorMessages.GetMessage(SECSErrors.WriteError) + ResourceDecryptor.GetResourceString(10780));
            }
            try
            {
                // Null or empty output is never written, so messageSentHandler fires only for
                // bytes that reached the stream.
                if (data != null && data.Length != 0)
                {
                    lock (writer)
                    {
                        writer.Write(data);
                        writer.Flush();
                    }
                    Logger.Information(string.Format(ResourceDecryptor.GetResourceString(10860), msg.Stream, msg.Function, msg.WBit ? ResourceDecryptor.GetResourceString(10956) : "", msg.SystemBytes, data.Length));
                    string formatted = SecsFormatter.FormatMessage(msg);
                    // The full formatted message goes out at Warning level after the Information
                    // summary.
                    Logger.Warning(ResourceDecryptor.GetResourceString(10402) + formatted);
                    // true marks this as a reply for messageSentHandler.
                    messageSentHandler?.Invoke(true, msg);
                }
                else
                {
                    Logger.Error(ResourceDecryptor.GetResourceString(10962));
                }
            }
            catch (Exception ex)
            {
                // Write failures raise SecondarySent and then ReportError; an exception thrown by
                // messageSentHandler lands here too.
                Logger.Error(ResourceDecryptor.GetResourceString(11058), ex);
                SECSTransaction transaction = msg.Transaction;
                eventHandler?.Invoke(Ralvelix.RenraTec.SECSEventType.SecondarySent, transaction, SecsErrorMessages.GetMessage(SECSErrors.WriteError) + ResourceDecryptor.GetResourceString(10368));
                ReportError(ex.Message);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void WriteSendMessage(SECSMessage msg)
        {
            if (msg == null)
            {
                // Unlike a null reply, a null primary is logged at error level; it is still
                // dropped.
                Logger.Error(ResourceDecryptor.GetResourceString(11096));
                return;
            }
            byte[] data = null;
            try
            {
                SecsEncoder encoder = new SecsEncoder(msg);
                data = encoder.Encode(msg.GetDeviceId(), msg.WBit, msg.SystemBytes);
                // Only primaries that expect a reply are tracked, and tracking happens before the
                // write, so the monitor holds the message by the time its reply could arrive.
                if (data.Length != 0 && msg.WBit)
                {
                    timeoutMonitor.TrackMessage(msg);
                    Logger.Debug(string.Format(ResourceDecryptor.GetResourceString(11156), msg.SystemBytes));
                }
            }
            catch (Exception ex)
            {
                // Encoding or tracking failures raise PrimarySent with the write-error text;
                // nothing is written and ReportError is not called.
                Logger.Error(ResourceDecryptor.GetResourceString(11228), ex);
                SECSTransaction transaction = msg.Transaction;
                eventHandler?.Invoke(Ralvelix.RenraTec.SECSEventType.PrimarySent, transaction, SecsErrorMessages.GetMessage(SECSErrors.WriteError) + ResourceDecryptor.GetResourceString(10780));
            }
            if (data != null && data.Length != 0)
            {
                try
                {
                    // SendTime is stamped in local time just before the write, so it marks when
                    // writing began, not when the flush finished.
                    if (msg.Transaction != null)
                    {
                        msg.Transaction.SendTime = DateTime.Now;
                    }
                    lock (writer)
                    {
                        writer.Write(data);
                        writer.Flush();
                    }
                    Logger.Information(string.Format(ResourceDecryptor.GetResourceString(10860), msg.Stream, msg.Function, msg.WBit ? ResourceDecryptor.GetResourceString(10956) : "", msg.SystemBytes, data.Length));
                    Logger.Warning(ResourceDecryptor.GetResourceString(10402) + SecsFormatter.FormatMessage(msg));
                    // false marks a primary for messageSentHandler.
                    messageSentHandler?.Invoke(false, msg);
                }
                catch (Exception ex)
                {
                    // Write failures, and exceptions thrown by messageSentHandler, raise
                    // PrimarySent and then ReportError.
                    Logger.Error(ResourceDecryptor.GetResourceString(11282), ex);
                    SECSTransaction transaction = msg.Transaction;
                    eventHandler?.Invoke(Ralvelix.RenraTec.SECSEventType.PrimarySent, transaction, SecsErrorMessages.GetMessage(SECSErrors.WriteError) + ResourceDecryptor.GetResourceString(10368));
                    ReportError(ex.Message);
                }
            }
        }

        public override string Name
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                // Name is namePrefix followed by a fixed resource suffix, so writers built with
                // different prefixes get different names.
                return namePrefix + ResourceDecryptor.GetResourceString(11318);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void DoWork()
        {
            // Each pass writes at most one reply, then at most one primary, so replies never wait
            // behind a backlog of primaries; for example, with three replies and two primaries
            // queued, the order is reply, primary, reply, primary, reply.
            while (IsRunning)
            {
                try
                {
                    if (replyQueue.Count > 0 && replyQueue.TryDequeue(out SECSMessage reply))
                    {
                        Logger.Debug(string.Format(ResourceDecryptor.GetResourceString(11336), reply.Stream, reply.Function, reply.SystemBytes));
                        WriteReplyMessage(reply);
                    }
                    if (sendQueue.Count > 0 && sendQueue.TryDequeue(out SECSMessage primary))
                    {
                        Logger.Debug(string.Format(ResourceDecryptor.GetResourceString(11336), primary.Stream, primary.Function, primary.SystemBytes));
                        WriteSendMessage(primary);
                    }
                    // The 10 ms sleep happens only when both queues are empty after the pass, so a
                    // busy writer loops without pausing.
                    if (sendQueue.Count <= 0 && replyQueue.Count <= 0)
                    {
                        Thread.Sleep(10);
                    }
                }
                catch (Exception ex)
                {
                    // Any other exception raises an Error event carrying its message and calls
                    // ReportError; the loop then checks IsRunning again.
                    Logger.Error(ResourceDecryptor.GetResourceString(11396), ex);
                    eventHandler?.Invoke(Ralvelix.RenraTec.SECSEventType.Error, null, SecsErrorMessages.GetMessage(SECSErrors.WriteError) + ResourceDecryptor.GetResourceString(6380) + ex.Message);
                    ReportError(ex.Message);
                }
            }
        }
    }
}
