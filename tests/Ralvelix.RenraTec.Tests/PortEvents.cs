/*
 * Collects every SECSEvent a port raises in a list guarded by a lock, so test code on another
 * thread can later poll for a matching event with a deadline. The subscription is made in the
 * constructor, so a recorder only sees events raised after it is created. After recording, each
 * event is also passed to an optional OnEvent callback, which ReplyWithS1F2 uses to make a port
 * answer primaries automatically. Static builders supply the S1F1 request and the S1F2 reply the
 * port tests exchange.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Ralvelix.RenraTec;

namespace Ralvelix.RenraTec.Tests
{
    /// <summary>
    /// Records what a port raises, so a test can wait for an event that matches.
    /// </summary>
    public class PortEvents
    {
        public class Event
        {
            public SECSEventType Type;
            public SECSTransaction Transaction;
            public SECSErrors Error;
        }

        private readonly List<Event> m_events = new List<Event>();

        /// <summary>
        /// A single delegate, replaced on each assignment, called on the thread that raised the
        /// event and after the lock is released.
        /// </summary>
        public Action<SECSEventType, SECSTransaction> OnEvent;

        public PortEvents(SECSPort port)
        {
            // The text argument is discarded; only the type, the transaction and the error are
            // kept.
            port.SECSEvent += (type, transaction, error, text) =>
            {
                lock (m_events)
                {
                    m_events.Add(new Event { Type = type, Transaction = transaction, Error = error });
                }
                OnEvent?.Invoke(type, transaction);
            };
        }

        /// <summary>
        /// Searches the whole history, so an event raised before the call still matches, and the
        /// earliest match wins; it returns null once the deadline (15 seconds by default) passes.
        /// The lock is held only during the search, so the port can keep recording while this
        /// sleeps 20 ms between tries.
        /// </summary>
        public Event WaitFor(Func<Event, bool> match, int milliseconds = 15000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            while (DateTime.Now < end)
            {
                lock (m_events)
                {
                    Event found = m_events.Find(e => match(e));
                    if (found != null)
                    {
                        return found;
                    }
                }
                Thread.Sleep(20);
            }
            return null;
        }

        public Event WaitFor(SECSEventType type, int milliseconds = 15000)
        {
            return WaitFor(e => e.Type == type, milliseconds);
        }

        /// <summary>
        /// From now on the port answers every primary it receives with S1F2().
        /// </summary>
        public void ReplyWithS1F2(SECSPort port)
        {
            // Replaces any earlier OnEvent; the reply is sent from inside the port's event
            // callback on the same transaction object, with its Secondary filled in.
            OnEvent = (type, transaction) =>
            {
                if (type == SECSEventType.PrimaryRcvd)
                {
                    transaction.Secondary = S1F2();
                    port.Reply(transaction);
                }
            };
        }

        public static SECSTransaction S1F1()
        {
            SECSTransaction transaction = new SECSTransaction("S1F1", "Are You There");
            // The WBit asks the peer for a reply; the message has no body.
            transaction.Primary = new SECSMessage { Stream = 1, Function = 1, WBit = true };
            return transaction;
        }

        public static SECSMessage S1F2()
        {
            // The values TOOL-7 and 2.1 are what the port tests read back at Item(1) and Item(2).
            SECSItem list = new SECSItem(eSECS_FORMAT.LIST);
            list.Add(new SECSItem(eSECS_FORMAT.ASCII, "MDLN") { Value = "TOOL-7" });
            list.Add(new SECSItem(eSECS_FORMAT.ASCII, "SOFTREV") { Value = "2.1" });
            return new SECSMessage { Stream = 1, Function = 2, Root = list };
        }
    }
}
