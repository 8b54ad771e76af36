/*
 * Tracks outstanding SECS replies by SystemBytes and the T1, T2 and T4 timers by kind, each with
 * the time tracking began, and turns expired entries into MessageContext events on a background
 * loop. Callers on other threads add and clear entries through the start, stop, track and untrack
 * methods, all of which take syncRoot. Each pass of DoWork, under the same lock, scans both
 * dictionaries, queues one context per expiry, then drains the queue into the subscribed TimedOut
 * handlers. Handlers therefore run on the monitor's thread while syncRoot is held, so every
 * tracking call waits until they return.
 */
using BackgroundWorkers;
using Ralvelix.RenraTec;
using Messages;
using ResourceCrypto;
using Serilog;
using System;
using System.Collections.Generic;
using System.Threading;
using SecsTimers;

namespace Secs.Monitoring
{
    /// <summary>
    /// Background task that polls every 100 ms for expired replies and timers and hands each expiry
    /// to the TimedOut handlers on this task's thread.
    /// </summary>
    internal class TransactionMonitor : BackgroundTaskBase
    {
        /// <summary>
        /// Receives one expiry: timer says which limit ran out, and message is set only for a T3
        /// reply timeout.
        /// </summary>
        public delegate void TimedOutHandler(MessageContext mPara);

        /// <summary>
        /// One tracked entry: a reply's SystemBytes and message, or for a timer the kind as a
        /// number and no message, plus the time tracking began, which the checks compare against
        /// DateTime.Now.
        /// </summary>
        private struct PendingMessage
        {
            public long SystemBytes;
            public SECSMessage Message;
            public DateTime Timestamp;
        }

        /// <summary>
        /// T1 and T2 limits are doubles and T3 is whole seconds; all are compared against elapsed
        /// seconds measured to the millisecond.
        /// </summary>
        private double t1TimeoutSeconds;
        private double t2TimeoutSeconds;
        private long t3TimeoutSeconds;
        private long t4TimeoutSeconds;
        private string name;
        private bool enabled;
        /// <summary>
        /// Guards eventQueue, pendingMessages and activeTimers, none of which is thread-safe on its
        /// own.
        /// </summary>
        private object syncRoot;
        /// <summary>
        /// Filled by the two check methods and emptied in the same locked pass of DoWork, so events
        /// carry over to a later pass only when a handler throws.
        /// </summary>
        private Queue<MessageContext> eventQueue;
        /// <summary>
        /// Keyed by SystemBytes, so at most one reply is tracked per value.
        /// </summary>
        private Dictionary<long, PendingMessage> pendingMessages;
        /// <summary>
        /// Keyed by kind, so restarting a timer replaces its start time instead of adding a second
        /// entry.
        /// </summary>
        private Dictionary<TimerKind, PendingMessage> activeTimers;
        private TimedOutHandler timedOutHandler;

        /// <summary>
        /// Lock-free subscribe: the handler is combined with a snapshot and published only if no
        /// other thread changed the field meanwhile; otherwise the loop retries with the newer
        /// value.
        /// </summary>
        public void AddTimedOutHandler(TimedOutHandler handler)
        {
            TimedOutHandler current = timedOutHandler;
            TimedOutHandler previous;
            do
            {
                previous = current;
                TimedOutHandler combined = (TimedOutHandler)Delegate.Combine(previous, handler);
                // CompareExchange returns the field's value from before the call, which equals
                // previous only when the swap took effect.
                current = Interlocked.CompareExchange(ref timedOutHandler, combined, previous);
            }
            while ((object)current != previous);
        }

        /// <summary>
        /// Lock-free unsubscribe, retried the same way as AddTimedOutHandler so a concurrent add or
        /// remove is not overwritten.
        /// </summary>
        public void RemoveTimedOutHandler(TimedOutHandler handler)
        {
            TimedOutHandler current = timedOutHandler;
            TimedOutHandler previous;
            do
            {
                previous = current;
                TimedOutHandler remaining = (TimedOutHandler)Delegate.Remove(previous, handler);
                current = Interlocked.CompareExchange(ref timedOutHandler, remaining, previous);
            }
            while ((object)current != previous);
        }

        /// <summary>
        /// Only stores the limits and creates empty collections; nothing is tracked and no handler
        /// is attached until a caller does so.
        /// </summary>
        public TransactionMonitor(double t1Timeout, double t2Timeout, long t3Timeout, long t4Timeout, string name)
        {
            syncRoot = new object();
            eventQueue = new Queue<MessageContext>();
            pendingMessages = new Dictionary<long, PendingMessage>();
            activeTimers = new Dictionary<TimerKind, PendingMessage>();
            t1TimeoutSeconds = t1Timeout;
            t2TimeoutSeconds = t2Timeout;
            t3TimeoutSeconds = t3Timeout;
            t4TimeoutSeconds = t4Timeout;
            enabled = true;
            this.name = name;
        }

        public override string Name
        {
            get
            {
                return name + ResourceDecryptor.GetResourceString(15450);
            }
        }

        /// <summary>
        /// Syncroot is held for the checks and the handler calls together, and the 100 ms sleep
        /// happens outside it so tracking calls can get in; an expiry is noticed up to about 100 ms
        /// after its limit.
        /// </summary>
        protected override void DoWork()
        {
            while (IsRunning)
            {
                try
                {
                    lock (syncRoot)
                    {
                        CheckPendingMessages();
                        CheckTimers();
                        while (eventQueue.Count > 0)
                        {
                            MessageContext context = eventQueue.Dequeue();
                            if (context.timer == TimerKind.T3 && context.message != null)
                            {
                                Logger.Debug(string.Format(ResourceDecryptor.GetResourceString(15476), context.message.SystemBytes));
                            }
                            // A handler that throws ends this pass; the outer catch logs it and
                            // any events still queued are delivered on the next pass.
                            timedOutHandler?.Invoke(context);
                        }
                    }
                }
                catch (Exception exception)
                {
                    Logger.Error(ResourceDecryptor.GetResourceString(15576), exception);
                }
                Thread.Sleep(100);
            }
        }

        private void CheckPendingMessages()
        {
            try
            {
                // The keys are copied first because entries are removed inside the loop, and
                // removing from a Dictionary while enumerating its Keys throws.
                List<long> list = new List<long>();
                ICollection<long> keys = pendingMessages.Keys;
                foreach (long key in keys)
                {
                    list.Add(key);
                }
                for (int i = 0; i < list.Count; i++)
                {
                    PendingMessage entry = pendingMessages[list[i]];
                    TimeSpan timeSpan = DateTime.Now - entry.Timestamp;
                    double elapsedSeconds = timeSpan.TotalMilliseconds / 1000.0;
                    // Pending replies use the T3 limit, not the T1 or T2 one. With
                    // a limit of 10 s, an entry tracked 10.05 s ago expires, while one tracked
                    // exactly 10 s ago waits for the next pass.
                    if (elapsedSeconds > t3TimeoutSeconds)
                    {
                        Logger.Debug(string.Format(ResourceDecryptor.GetResourceString(15610), elapsedSeconds, entry.SystemBytes));
                        Logger.Warning(string.Format(ResourceDecryptor.GetResourceString(15686), elapsedSeconds, entry.SystemBytes));
                        // The entry is removed before its event is queued, so each SystemBytes
                        // value reports at most one T3 expiry per tracking.
                        pendingMessages.Remove(list[i]);
                        MessageContext context = new MessageContext();
                        context.timer = TimerKind.T3;
                        context.message = entry.Message;
                        eventQueue.Enqueue(context);
                    }
                }
            }
            catch (Exception exception)
            {
                // Catching here means a failure in the reply scan is only logged, and CheckTimers
                // still runs in the same pass.
                Logger.Error(ResourceDecryptor.GetResourceString(9876), exception);
            }
        }

        private void CheckTimers()
        {
            try
            {
                // Same key copy as in CheckPendingMessages, so expired timers can be removed while
                // iterating.
                List<TimerKind> list = new List<TimerKind>();
                ICollection<TimerKind> keys = activeTimers.Keys;
                foreach (TimerKind key in keys)
                {
                    list.Add(key);
                }
                for (int i = 0; i < list.Count; i++)
                {
                    // Now is read per timer, so each one is measured against the moment it is
                    // examined.
                    DateTime now = DateTime.Now;
                    TimerKind kind = list[i];
                    PendingMessage entry = activeTimers[kind];
                    TimeSpan timeSpan = now - entry.Timestamp;
                    double elapsedSeconds = timeSpan.TotalMilliseconds / 1000.0;
                    // Only T1, T2 and T4 can expire, T4 against the T3 limit. Any other kind stays
                    // in activeTimers and is only logged on every pass.
                    if ((kind == TimerKind.T1 && elapsedSeconds > t1TimeoutSeconds) || (kind == TimerKind.T2 && elapsedSeconds > t2TimeoutSeconds) || (kind == TimerKind.T4 && elapsedSeconds > t3TimeoutSeconds))
                    {
                        Logger.Debug(string.Format(ResourceDecryptor.GetResourceString(15730), elapsedSeconds, kind));
                        activeTimers.Remove(kind);
                        MessageContext context = new MessageContext();
                        context.timer = kind;
                        // Timer events carry no message; handlers tell them apart from reply
                        // timeouts by timer alone.
                        context.message = null;
                        eventQueue.Enqueue(context);
                    }
                    else if (kind != TimerKind.T1 && kind != TimerKind.T2 && kind != TimerKind.T4)
                    {
                        Logger.Debug(string.Format(ResourceDecryptor.GetResourceString(10106), kind, elapsedSeconds));
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Error(ResourceDecryptor.GetResourceString(10162), exception);
            }
        }

        /// <summary>
        /// Starting a kind that is already running overwrites its entry, restarting its clock from
        /// now.
        /// </summary>
        private void StartTimer(TimerKind kind)
        {
            try
            {
                lock (syncRoot)
                {
                    PendingMessage value = default(PendingMessage);
                    // Timer entries put the kind's numeric value in SystemBytes; CheckTimers looks
                    // entries up by kind and does not read this field.
                    value.SystemBytes = (int)kind;
                    value.Message = null;
                    value.Timestamp = DateTime.Now;
                    activeTimers[kind] = value;
                }
                // T1 starts and stops are not logged; the other kinds are.
                if (kind != TimerKind.T1)
                {
                    Logger.Debug(string.Format(ResourceDecryptor.GetResourceString(15812), kind));
                }
            }
            catch (Exception exception)
            {
                Logger.Error(ResourceDecryptor.GetResourceString(15846), exception);
            }
        }

        /// <summary>
        /// Stopping a kind that is not running leaves activeTimers unchanged, but the stop is still
        /// logged for kinds other than T1.
        /// </summary>
        private void StopTimer(TimerKind kind)
        {
            try
            {
                lock (syncRoot)
                {
                    if (activeTimers.ContainsKey(kind))
                    {
                        activeTimers.Remove(kind);
                    }
                }
                if (kind != TimerKind.T1)
                {
                    Logger.Debug(string.Format(ResourceDecryptor.GetResourceString(15894), kind));
                }
            }
            catch (Exception exception)
            {
                Logger.Error(ResourceDecryptor.GetResourceString(15926), exception);
            }
        }

        /// <summary>
        /// The public start wrappers fix the kind, so outside callers can start only T1, T2 and T4,
        /// the kinds CheckTimers can expire.
        /// </summary>
        public void StartT1Timer()
        {
            StartTimer(TimerKind.T1);
        }

        public void StartT2Timer()
        {
            StartTimer(TimerKind.T2);
        }

        public void StartT4Timer()
        {
            StartTimer(TimerKind.T4);
        }

        public void TrackPendingMessage(SECSMessage message)
        {
            // A null message is ignored without logging.
            if (message == null)
            {
                return;
            }
            try
            {
                lock (syncRoot)
                {
                    PendingMessage value = default(PendingMessage);
                    value.SystemBytes = message.SystemBytes;
                    value.Message = message;
                    value.Timestamp = DateTime.Now;
                    // A second message with the same SystemBytes replaces the first and restarts
                    // the T3 clock, so only the later one can time out.
                    pendingMessages[value.SystemBytes] = value;
                }
                Logger.Debug(string.Format(ResourceDecryptor.GetResourceString(15972), message.SystemBytes));
            }
            catch (Exception exception)
            {
                Logger.Error(ResourceDecryptor.GetResourceString(16038), exception);
            }
        }

        /// <summary>
        /// The stop wrappers likewise cover only T1, T2 and T4.
        /// </summary>
        public void StopT1Timer()
        {
            StopTimer(TimerKind.T1);
        }

        public void StopT2Timer()
        {
            StopTimer(TimerKind.T2);
        }

        public void StopT4Timer()
        {
            StopTimer(TimerKind.T4);
        }

        /// <summary>
        /// Removes the reply's entry so later scans no longer report it; a SystemBytes that is not
        /// tracked, including one that has already expired, changes nothing apart from the debug
        /// log.
        /// </summary>
        public void UntrackPendingMessage(SECSMessage message)
        {
            // A null message is ignored without logging, matching TrackPendingMessage.
            if (message == null)
            {
                return;
            }
            try
            {
                lock (syncRoot)
                {
                    if (pendingMessages.ContainsKey(message.SystemBytes))
                    {
                        pendingMessages.Remove(message.SystemBytes);
                    }
                }
                Logger.Debug(string.Format(ResourceDecryptor.GetResourceString(16092), message.SystemBytes));
            }
            catch (Exception exception)
            {
                Logger.Error(ResourceDecryptor.GetResourceString(16156), exception);
            }
        }
    }
}
