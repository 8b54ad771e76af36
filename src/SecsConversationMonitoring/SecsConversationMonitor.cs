/*
 * Watches SECS message traffic to send S9 error messages and to time out unanswered multi-message
 * conversations. HandleEvent receives each message event and first attaches a library reply
 * template to received primaries that ask for a reply. Then, only on the equipment side with S9
 * checking on, it validates device ID, stream, function and data format, sending an S9 message and
 * raising an error on the first failure. When a monitored secondary is sent with the expected
 * status, a copy of its queryMap template is queued with a 45-second deadline. A later received
 * primary that maps back to that query through replyToQuery removes the entry, while DoWork
 * expires leftovers, sending a notice and raising ConversationTimeout.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using BackgroundWorkers;
using Ralvelix.RenraTec;
using SecsErrors;
using ResourceCrypto;
namespace SecsConversationMonitoring
{
    /// <summary>
    /// Runs as a background task through DoWork, while HandleEvent and the methods it calls run on
    /// the caller's thread; the two sides share only pendingQueries.
    /// </summary>
    internal class SecsConversationMonitor : BackgroundTaskBase
    {
        // dictionary for query sxfx and their sub list-sxfx
        private readonly Dictionary<string, PendingTransaction> queryMap;

        // dictionary for list-sxfx and their main sxfx
        private readonly Dictionary<string, string> replyToQuery;

        /// <summary>
        /// Source of device ID, port type, message library, Send and RaiseEvent; the constructor
        /// guarantees it is non-null.
        /// </summary>
        private readonly SECSPort port;
        /// <summary>
        /// Live queued entries in insertion order; HandleEvent paths add and remove them, and the
        /// worker expires them.
        /// </summary>
        private readonly List<PendingTransaction> pendingQueries;
        /// <summary>
        /// Guards pendingQueries only; the two maps are filled once in the constructor and
        /// afterwards only read.
        /// </summary>
        private readonly object syncRoot; // for thread safety

        public SecsConversationMonitor(SECSPort s)
        {
            // The collections are created before the null check, so they exist even if the
            // constructor then throws.
            queryMap = new Dictionary<string, PendingTransaction>();
            replyToQuery = new Dictionary<string, string>();
            pendingQueries = new List<PendingTransaction>();
            syncRoot = new object();

            if (s == null)
            {
                throw new ArgumentNullException(ResourceDecryptor.GetResourceString(21058), ResourceDecryptor.GetResourceString(21070));
            }
            port = s;
            // Must follow the assignment of port and run before any event, since TrackQueryReply
            // and ResolvePending only act on keys present in the maps.
            BuildMaps();
        }

        public override string Name
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                // The task name is read from the resource table rather than written inline.
                return ResourceDecryptor.GetResourceString(21828);
            }
        }

        /// <summary>
        /// Returns false only when the device ID or stream/function checks reject a received
        /// message; every other path, including host side, returns true.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool HandleEvent(SECSEventType eventType, SECSTransaction transaction, SECSErrors error)
        {
            // Runs before the host-side test, so received primaries get their reply template on
            // host and equipment alike.
            BindSecondary(eventType, transaction);

            // On the host side nothing beyond BindSecondary happens: no S9 messages are sent and
            // no conversations are tracked.
            if (IsHostSide() == false)
            {
                // The branches are ordered: a device ID failure stops processing before the stream
                // and function are examined, so a message failing both yields only S9F1.
                if (port.IsS9FxCheck == true && CheckDeviceId(eventType, transaction) == false)
                {
                    return false;
                }
                else if (port.IsS9FxCheck == true && CheckStreamFunction(eventType, transaction) == false)
                {
                    return false;
                }
                else if (port.IsS9FxCheck == true && eventType == SECSEventType.Error
                    && error == SECSErrors.T3TimeOut)
                {
                    // A T3 timeout sends S9F9 carrying the primary's header and returns without
                    // tracking or resolving anything for this event.
                    SendS9(9, transaction.Primary.GetHeaderBytes());
                    return true;
                }
                else
                {
                    // Only reached when both checks passed and the event is not a T3 timeout; each
                    // helper filters on its own event type, so at most one of the two acts on a
                    // given event.
                    if (port.IsS9FxCheck == true) { TrackQueryReply(eventType, transaction, error); }
                    if (port.IsS9FxCheck == true) { ResolvePending(eventType, transaction, error); }
                    return true;
                }
            }
            return true;
        }

        /// <summary>
        /// Compares the incoming message's device ID with the port's; only received primaries and
        /// received secondaries are examined, and other event types always pass.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool CheckDeviceId(SECSEventType eventType, SECSTransaction transaction)
        {
            // On a mismatch an S9F1 echoing the offending header is sent before the error event is
            // raised.
            if (eventType == SECSEventType.PrimaryRcvd && transaction != null && transaction.Primary != null
                && transaction.Primary.GetDeviceId() != port.DeviceID)
            {
                SendS9(1, transaction.Primary.GetHeaderBytes());
                port.RaiseEvent(SECSEventType.Error, transaction, SECSErrors
                    .UnrecognizedDeviceID,
                    SecsErrorMessages.GetMessage(SECSErrors.UnrecognizedDeviceID));
                return false;
            }
            else if (eventType == SECSEventType.SecondaryRcvd && transaction != null && transaction.Secondary != null
                && transaction.Secondary.GetDeviceId() != port.DeviceID)
            {
                SendS9(1, transaction.Secondary.GetHeaderBytes());
                port.RaiseEvent(SECSEventType.Error, transaction, SECSErrors
                    .UnrecognizedDeviceID,
                    SecsErrorMessages.GetMessage(SECSErrors.UnrecognizedDeviceID));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Picks the received message by event type; for any other event type message stays null
        /// and the method returns true without checking.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool CheckStreamFunction(SECSEventType eventType, SECSTransaction transaction)
        {
            SECSMessage message = null;
            if (eventType == SECSEventType.PrimaryRcvd)
            {
                message = transaction.Primary;
            }
            else if (eventType == SECSEventType.SecondaryRcvd)
            {
                message = transaction.Secondary;
            }

            
            // With no library loaded nothing can be validated, so every message passes.
            if (port.Library != null && message != null)
            {
                // Checked from broadest to narrowest: an unknown stream yields S9F3 even if the
                // function would also be unknown, and a message whose stream exists but whose
                // function does not yields S9F5.
                if (port.Library.HasTransaction(message.Stream) == false)
                {
                    SendS9(3, message.GetHeaderBytes());
                    port.RaiseEvent(SECSEventType.Error, transaction, SECSErrors.UnrecognizedStreamType,
                        SecsErrorMessages.GetMessage(SECSErrors.UnrecognizedStreamType));
                    return false;
                }
                else if (port.Library.HasTransactionRange(message.Stream, message.Function) == false)
                {
                    SendS9(5, message.GetHeaderBytes());
                    port.RaiseEvent(SECSEventType.Error, transaction, SECSErrors
                        .UnrecognizedFunctionType, SecsErrorMessages.GetMessage(SECSErrors.UnrecognizedFunctionType));
                    return false;
                }
                else if (message.FormatOK == false)
                {
                    SendS9(7, message.GetHeaderBytes());
                    port.RaiseEvent(SECSEventType.Error, transaction, SECSErrors
                        .IllegalData, SecsErrorMessages.GetMessage(SECSErrors.IllegalData));
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Queues a timeout entry when a reply listed in queryMap is sent successfully and its
        /// status value matches what this code expects.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void TrackQueryReply(SECSEventType eventType, SECSTransaction transaction, SECSErrors error)
        {
            // Only successfully sent secondaries start tracking; failed sends and other events are
            // ignored.
            if (eventType == SECSEventType.SecondarySent && error == SECSErrors.None && transaction?.Secondary != null)
            {
                // The key is built from the sent secondary's stream and function with the shared
                // format string, the same format BindSecondary and ResolvePending use, so keys
                // from all three line up.
                string key = string.Format(ResourceDecryptor.GetResourceString(18600), transaction.Secondary.Stream, transaction.Secondary
                    .Function);
                if (queryMap.ContainsKey(key))
                {
                    // One query key keeps its status in item 2 of the root, and tracking starts
                    // only when that byte equals 2.
                    if (key == ResourceDecryptor.GetResourceString(21128))
                    {
                        if (transaction.Secondary.Root.Item(2).IsEmpty)
                        {
                            return;
                        }
                        if ((byte) transaction.Secondary.Root.Item(2).Value != 2)
                        {
                            return;
                        }
                    }
                    else
                    {
                        // For every other query key the root itself holds the status, and tracking
                        // starts only when it equals 0; an empty root stops tracking in both
                        // cases.
                        if (transaction.Secondary.Root.IsEmpty)
                        {
                            return;
                        }
                        if ((byte) transaction.Secondary.Root.Value != 0)
                        {
                            return;
                        }
                    }

                    // A fresh entry is built rather than queuing the template itself, so several
                    // conversations for the same query can be pending at once; the reply-name list
                    // is the template's own list reference.
                    PendingTransaction pending = new PendingTransaction();
                    pending.SetKey(queryMap[key].GetKey());
                    pending.SetReplyNames(queryMap[key].GetReplyNames());
                    pending.Transaction = transaction;
                    try
                    {
                        // The first call stores the primary's item 1 text, and the second prepends
                        // the template tag and a separator to it, so the two calls must stay in
                        // this order.
                        pending.SetReplyTag(transaction.Primary.Root.Item(1).Value.ToString());
                        pending.SetReplyTag(queryMap[key].GetReplyTag() + ResourceDecryptor
                            .GetResourceString(6380) + pending.GetReplyTag());
                    }
                    catch (Exception)
                    {
                        // If the primary, its item 1 or its value is missing, any exception leaves
                        // the template tag alone as the reply tag.
                        pending.SetReplyTag(queryMap[key].GetReplyTag());
                    }

                    lock (syncRoot)
                    {
                        // The deadline is 45 seconds from now in local time, the same clock
                        // CheckTimeouts compares against.
                        pending.SetExpiresAt(DateTime.Now.AddSeconds(45));
                        pendingQueries.Add(pending);
                    }
                }
            }
        }

        /// <summary>
        /// Clears a pending conversation when a received primary is one of the follow-up messages
        /// listed for its query.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ResolvePending(SECSEventType eventType, SECSTransaction transaction, SECSErrors error)
        {
            if (eventType == SECSEventType.PrimaryRcvd && error == SECSErrors.None && transaction?.Primary != null)
            {
                string key = string.Format(ResourceDecryptor.GetResourceString(18600), transaction.Primary.Stream,
                    transaction.Primary.Function);
                // replyToQuery maps each follow-up key to its query key, so any one of a query's
                // listed follow-ups resolves it.
                if (replyToQuery.ContainsKey(key))
                {
                    lock (syncRoot)
                    {
                        // Scans from the front and removes only the first match, so with two
                        // entries pending for the same query one follow-up clears the older one
                        // and the newer stays queued.
                        int found = -1;
                        for (int index = 0; index < pendingQueries.Count; index += 1)
                        {
                            if (pendingQueries[index].GetKey() == replyToQuery[key])
                            {
                                found = index;
                                break;
                            }
                        }

                        if (found != -1)
                        {
                            // remove query sxfx from list timeout
                            pendingQueries.RemoveAt(found);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Expects the caller to hold syncRoot, which DoWork does, since it indexes and removes
        /// from pendingQueries.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CheckTimeouts()
        {
            // Expired indexes are collected first and removed afterwards, because removing while
            // scanning forward would skip entries.
            List<int> expired = new List<int>();
            for (int index = 0; index < pendingQueries.Count; index += 1)
            {
                if (pendingQueries[index].GetExpiresAt() < DateTime.Now)
                {
                    expired.Add(index);
                }
            }
            // Removing from the highest index down keeps the lower indexes valid; with expired
            // indexes 1 and 3, removing 1 first would shift the old index 3 to 2.
            expired.Reverse();

            // Each entry is removed before its notice is built, so an exception while building or
            // sending does not leave it queued; DoWork catches such exceptions.
            foreach (int index in expired)
            {
                PendingTransaction pending = pendingQueries[index];
                pendingQueries.RemoveAt(index);

                // The notice is parsed from a library transaction, then item 1 gets the joined
                // reply names and item 2 the reply tag.
                SECSTransaction notice = port.Library.ParseTransaction(ResourceDecryptor.GetResourceString(21142));
                notice.Primary.Root.Item(1).Value = pending.JoinReplyNames();
                notice.Primary.Root.Item(2).Value = pending.GetReplyTag();
                // Send and RaiseEvent run while the caller still holds syncRoot, so
                // TrackQueryReply and ResolvePending on other threads wait until this scan
                // finishes.
                port.Send(notice);
                // notification for timeout
                port.RaiseEvent(SECSEventType.Error, pending.Transaction, SECSErrors.ConversationTimeout,
                    SecsErrorMessages.GetMessage(SECSErrors.ConversationTimeout));
            }
        }

        // this method is for look up the association table automatically
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void BindSecondary(SECSEventType eventType, SECSTransaction transaction)
        {
            // Only received primaries with the W-bit set get a reply attached; the library
            // transaction with the same stream/function key supplies its secondary, and when none
            // is found the transaction is left unchanged.
            if (eventType == SECSEventType.PrimaryRcvd && transaction?.Primary != null &&
                port.Library != null && transaction.Primary.WBit == true)
            {
                SECSTransaction template = port.Library.ParseTransaction(string
                    .Format(ResourceDecryptor.GetResourceString(18600), transaction.Primary.Stream, transaction.Primary.Function));
                if (template != null)
                {
                    transaction.Secondary = template.Secondary;
                }
            }
        }

        /// <summary>
        /// An HSMS port takes the host flag from its HSMS parameters; every other port type uses
        /// the SECS-I parameters.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool IsHostSide()
        {
            if (port.PortType != eSECS_PORT_TYPE.HSMS)
            {
                return port.Secs1Parameters.IsHost;
            }

            return port.HsmsParameters.IsHost;
        }

        /// <summary>
        /// Builds a one-way stream 9 primary with the port's device ID and the given function, and
        /// sends the offending header bytes as its binary body.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SendS9(int function, byte[] header)
        {
            // The message and transaction point at each other so the port can reach one from the
            // other.
            SECSTransaction transaction = new SECSTransaction();
            SECSMessage message = new SECSMessage
            {
                Transaction = transaction
            };
            transaction.Primary = message;
            message.SetDeviceId(port.DeviceID);
            message.Stream = 9;
            message.Function = function;
            message.WBit = false;
            // W-bit false means ExpectReply is false, so no reply is awaited for the S9 message.
            transaction.DeviceID = message.GetDeviceId();
            transaction.ExpectReply = message.WBit;

            // Function 9 uses a different item template from the other functions, but the value is
            // replaced by the header bytes either way.
            SECSItem item = function == 9 ? new SECSItem(eSECS_FORMAT.BINARY, ResourceDecryptor
                .GetResourceString(21170)) : new SECSItem(eSECS_FORMAT.BINARY, ResourceDecryptor
                .GetResourceString(21156));
            item.Value = header;
            message.Root = item;

            port.Send(transaction);
        }

        /// <summary>
        /// Fills both maps: each queryMap entry is a template holding a query key, the follow-up
        /// keys that answer it, and a reply tag, and replyToQuery points each follow-up key back to
        /// its query key.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void BuildMaps()
        {
            // Every follow-up key listed in a template must also get a replyToQuery entry naming
            // that template's key; ResolvePending depends on this pairing.
            queryMap[ResourceDecryptor.GetResourceString(21184)] = new PendingTransaction(ResourceDecryptor
                .GetResourceString(21184), new List<string>
                {
                    ResourceDecryptor.GetResourceString(21196)
                }, ResourceDecryptor.GetResourceString(21208));
            replyToQuery[ResourceDecryptor.GetResourceString(21196)] = ResourceDecryptor.GetResourceString(21184);
            queryMap[ResourceDecryptor.GetResourceString(21220)] = new PendingTransaction(ResourceDecryptor
                .GetResourceString(21220), new List<string>
                {
                    ResourceDecryptor.GetResourceString(21234), ResourceDecryptor.GetResourceString(21248),
                    ResourceDecryptor.GetResourceString(21262), ResourceDecryptor.GetResourceString(21276)
                }, ResourceDecryptor.GetResourceString(21290));
            replyToQuery[ResourceDecryptor.GetResourceString(21234)] = ResourceDecryptor
                .GetResourceString(21220);
            replyToQuery[ResourceDecryptor.GetResourceString(21248)] = ResourceDecryptor
                .GetResourceString(21220);
            replyToQuery[ResourceDecryptor.GetResourceString(21262)] = ResourceDecryptor
                .GetResourceString(21220);
            replyToQuery[ResourceDecryptor.GetResourceString(21276)] = ResourceDecryptor
                .GetResourceString(21220);
            // This query key is the one TrackQueryReply checks through item 2 of the root instead
            // of the root itself.
            queryMap[ResourceDecryptor.GetResourceString(21128)] = new PendingTransaction(ResourceDecryptor
                .GetResourceString(21128), new List<string>
                {
                    ResourceDecryptor.GetResourceString(21306),
                    ResourceDecryptor.GetResourceString(21320)
                }, ResourceDecryptor.GetResourceString(21334));
            replyToQuery[ResourceDecryptor.GetResourceString(21306)] = ResourceDecryptor
                .GetResourceString(21128);
            replyToQuery[ResourceDecryptor.GetResourceString(21320)] = ResourceDecryptor
                .GetResourceString(21128);
            queryMap[ResourceDecryptor.GetResourceString(21344)] = new PendingTransaction(ResourceDecryptor
                .GetResourceString(21344), new List<string>
                {
                    ResourceDecryptor.GetResourceString(21358)
                }, ResourceDecryptor.GetResourceString(21290));
            replyToQuery[ResourceDecryptor.GetResourceString(21358)] = ResourceDecryptor
                .GetResourceString(21344);
            queryMap[ResourceDecryptor.GetResourceString(21372)] = new PendingTransaction(ResourceDecryptor
                .GetResourceString(21372), new List<string>
                {
                    ResourceDecryptor.GetResourceString(21384)
                }, ResourceDecryptor.GetResourceString(21290));
            replyToQuery[ResourceDecryptor.GetResourceString(21384)] = ResourceDecryptor
                .GetResourceString(21372);
            queryMap[ResourceDecryptor.GetResourceString(21398)] = new PendingTransaction(ResourceDecryptor
                .GetResourceString(21398), new List<string>
                {
                    ResourceDecryptor.GetResourceString(21410),
                    ResourceDecryptor.GetResourceString(21422)
                }, ResourceDecryptor.GetResourceString(21436));
            replyToQuery[ResourceDecryptor.GetResourceString(21410)] = ResourceDecryptor
                .GetResourceString(21398);
            replyToQuery[ResourceDecryptor.GetResourceString(21422)] = ResourceDecryptor
                .GetResourceString(21398);
            queryMap[ResourceDecryptor.GetResourceString(21448)] = new PendingTransaction(ResourceDecryptor
                .GetResourceString(21448), new List<string>
                {
                    ResourceDecryptor.GetResourceString(21464),
                    ResourceDecryptor.GetResourceString(21480)
                }, ResourceDecryptor.GetResourceString(21290));
            replyToQuery[ResourceDecryptor.GetResourceString(21464)] = ResourceDecryptor
                .GetResourceString(21448);
            replyToQuery[ResourceDecryptor.GetResourceString(21480)] = ResourceDecryptor
                .GetResourceString(21448);
            queryMap[ResourceDecryptor.GetResourceString(21496)] = new PendingTransaction(ResourceDecryptor
                .GetResourceString(21496), new List<string>
                {
                    ResourceDecryptor.GetResourceString(21512)
                }, ResourceDecryptor.GetResourceString(21290));
            replyToQuery[ResourceDecryptor.GetResourceString(21512)] = ResourceDecryptor
                .GetResourceString(21496);
            // The largest group has 14 follow-up keys, all mapped back to the same query key; if a
            // follow-up key were assigned under two queries, the later assignment would win.
            queryMap[ResourceDecryptor.GetResourceString(21528)] = new PendingTransaction(ResourceDecryptor
                .GetResourceString(21528), new List<string>
                {
                    ResourceDecryptor.GetResourceString(21542), ResourceDecryptor.GetResourceString(21558),
                    ResourceDecryptor.GetResourceString(21574), ResourceDecryptor.GetResourceString(21590),
                    ResourceDecryptor.GetResourceString(21606), ResourceDecryptor.GetResourceString(21622),
                    ResourceDecryptor.GetResourceString(21638), ResourceDecryptor.GetResourceString(21654),
                    ResourceDecryptor.GetResourceString(21670), ResourceDecryptor.GetResourceString(21686),
                    ResourceDecryptor.GetResourceString(21702), ResourceDecryptor.GetResourceString(21718),
                    ResourceDecryptor.GetResourceString(21734), ResourceDecryptor.GetResourceString(21750)
                }, ResourceDecryptor.GetResourceString(21290));
            replyToQuery[ResourceDecryptor.GetResourceString(21542)] = ResourceDecryptor
                .GetResourceString(21528);
            replyToQuery[ResourceDecryptor.GetResourceString(21558)] = ResourceDecryptor
                .GetResourceString(21528);
            replyToQuery[ResourceDecryptor.GetResourceString(21574)] = ResourceDecryptor
                .GetResourceString(21528);
            replyToQuery[ResourceDecryptor.GetResourceString(21590)] = ResourceDecryptor
                .GetResourceString(21528);
            replyToQuery[ResourceDecryptor.GetResourceString(21606)] = ResourceDecryptor
                .GetResourceString(21528);
            replyToQuery[ResourceDecryptor.GetResourceString(21622)] = ResourceDecryptor
                .GetResourceString(21528);
            replyToQuery[ResourceDecryptor.GetResourceString(21638)] = ResourceDecryptor
                .GetResourceString(21528);
            replyToQuery[ResourceDecryptor.GetResourceString(21654)] = ResourceDecryptor
                .GetResourceString(21528);
            replyToQuery[ResourceDecryptor.GetResourceString(21670)] = ResourceDecryptor
                .GetResourceString(21528);
            replyToQuery[ResourceDecryptor.GetResourceString(21686)] = ResourceDecryptor
                .GetResourceString(21528);
            replyToQuery[ResourceDecryptor.GetResourceString(21702)] = ResourceDecryptor
                .GetResourceString(21528);
            replyToQuery[ResourceDecryptor.GetResourceString(21718)] = ResourceDecryptor
                .GetResourceString(21528);
            replyToQuery[ResourceDecryptor.GetResourceString(21734)] = ResourceDecryptor
                .GetResourceString(21528);
            replyToQuery[ResourceDecryptor.GetResourceString(21750)] = ResourceDecryptor
                .GetResourceString(21528);
            queryMap[ResourceDecryptor.GetResourceString(21766)] = new PendingTransaction(ResourceDecryptor
                .GetResourceString(21766), new List<string>
                {
                    ResourceDecryptor.GetResourceString(21780), ResourceDecryptor.GetResourceString(21796),
                    ResourceDecryptor.GetResourceString(21812)
                }, ResourceDecryptor.GetResourceString(21290));
            replyToQuery[ResourceDecryptor.GetResourceString(21780)] = ResourceDecryptor
                .GetResourceString(21766);
            replyToQuery[ResourceDecryptor.GetResourceString(21796)] = ResourceDecryptor
                .GetResourceString(21766);
            replyToQuery[ResourceDecryptor.GetResourceString(21812)] = ResourceDecryptor
                .GetResourceString(21766);
        }

        /// <summary>
        /// Loops until the base task stops, checking timeouts under syncRoot whenever anything is
        /// queued.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void DoWork()
        {
            while (IsRunning)
            {
                try
                {
                    // Count is read before the lock is taken; while entries remain, scans repeat
                    // with no pause between them.
                    if (pendingQueries.Count > 0)
                    {
                        lock (syncRoot)
                        {
                            CheckTimeouts();
                        }
                        
                    }
                    else
                    {
                        // An empty queue waits 200 ms before looking again.
                        Thread.Sleep(200);
                    }
                }
                catch (Exception)
                {
                    // Any exception is swallowed and followed by a 200 ms pause, so a failing
                    // notice does not end the worker.
                    Thread.Sleep(200);
                }
            }
        }

        /// <summary>
        /// Serves two roles: the fixed template in queryMap, holding key, reply names and tag, and
        /// the live queued entry, which also holds the transaction and deadline.
        /// </summary>
        private class PendingTransaction
        {
            private string key;

            /// <summary>
            /// Set only on live entries; it is the transaction reported in the ConversationTimeout
            /// event.
            /// </summary>
            private SECSTransaction transaction;

            /// <summary>
            /// Follow-up keys that can resolve the conversation; live entries share this list with
            /// their template.
            /// </summary>
            private List<string> replyNames;

            private string replyTag;

            /// <summary>
            /// Compared against DateTime.Now by CheckTimeouts; it is only set when the entry is
            /// queued.
            /// </summary>
            private DateTime expiresAt;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public PendingTransaction()
            {
            }

            /// <summary>
            /// Builds a template entry; live entries use the parameterless constructor and copy
            /// these values in.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public PendingTransaction(string key, List<string> replyNames, string replyTag)
            {
                SetKey(key);
                SetReplyNames(replyNames);
                SetReplyTag(replyTag);
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public string GetKey()
            {
                return key;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void SetKey(string value)
            {
                key = value;
            }

            public SECSTransaction Transaction
            {
                [MethodImpl(MethodImplOptions.NoInlining)]
                get
                {
                    return transaction;
                }

                [MethodImpl(MethodImplOptions.NoInlining)]
                set
                {
                    transaction = value;
                }
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public List<string> GetReplyNames()
            {
                return replyNames;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void SetReplyNames(List<string> value)
            {
                replyNames = value;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public string GetReplyTag()
            {
                return replyTag;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void SetReplyTag(string value)
            {
                replyTag = value;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public DateTime GetExpiresAt()
            {
                return expiresAt;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void SetExpiresAt(DateTime value)
            {
                expiresAt = value;
            }

            /// <summary>
            /// Produces the text written into the timeout notice's item 1.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public string JoinReplyNames()
            {
                // A null list yields a fixed resource string instead of an exception.
                if (GetReplyNames() == null)
                {
                    return ResourceDecryptor.GetResourceString(20790);
                }
                // An empty list yields an empty string, since nothing is appended.
                StringBuilder builder = new StringBuilder();
                foreach (string name in GetReplyNames())
                {
                    builder.Append(name);
                    builder.Append(ResourceDecryptor.GetResourceString(22906));
                }
                // TrimEnd removes only trailing comma characters, so it affects just the part of
                // the final separator that consists of commas.
                return builder.ToString().TrimEnd(',');
            }
        }
    }
}
