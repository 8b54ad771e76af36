using Ralvelix.RenraTec;
using SecsTimers;

namespace Messages
{
    /// <summary>
    /// Pairs a message with a rootItem value; both fields stay unset until assigned.
    /// </summary>
    class MessageContext
    {
        public TimerKind rootItem;
        public SECSMessage message;
    }
}
