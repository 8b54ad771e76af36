using Ralvelix.RenraTec;
using SecsTimers;

namespace Messages
{
    /// <summary>
    /// Pairs the kind of an expired timer with its message, if any; both fields stay unset until
    /// assigned.
    /// </summary>
    class MessageContext
    {
        public TimerKind timer;
        public SECSMessage message;
    }
}
