using Ralvelix.RenraTec;
using tgXrJjPmus85l2yimB;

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
