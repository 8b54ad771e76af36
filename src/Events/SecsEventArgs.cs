/*
 * Event data carrying an event type, transaction, error code and free-text details.
 */
using System;
using Ralvelix.RenraTec;

namespace Events
{
    class SecsEventArgs : EventArgs
    {
        public SECSEventType EventType;
        public SECSTransaction Transaction;
        public SECSErrors Error;
        public string Details;
    }
}
