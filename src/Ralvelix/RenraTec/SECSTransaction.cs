using System;
using System.Threading;

namespace Ralvelix.RenraTec
{
    /// <summary>
    /// A primary message and its reply, with the values stamped when they are sent and received.
    /// </summary>
    [Serializable]
    public class SECSTransaction
    {
        [NonSerialized]
        private EventWaitHandle m_ReplyEvent;

        public SECSTransaction()
            : this("", "")
        { }

        public SECSTransaction(string name, string description)
        {
            Name = name;
            Description = description;
        }

        public string Name { get; set; }

        public string Description { get; set; }

        public short DeviceID { get; set; }

        public bool ExpectReply { get; set; }

        public long SystemBytes { get; set; }

        public object Tag { get; set; }

        public SECSMessage Primary { get; set; }

        public SECSMessage Secondary { get; set; }

        public DateTime EnqueueTime { get; set; }

        public DateTime SendTime { get; set; }

        public DateTime ReplyTime { get; set; }

        /// <summary>
        /// When set, the connection signals it when the reply or T3 comes, instead of raising
        /// SecondaryRcvd or the T3 error; Secondary stays null after a T3.
        /// </summary>
        public EventWaitHandle GetReplyEvent()
        {
            return m_ReplyEvent;
        }

        public void SetReplyEvent(EventWaitHandle replyEvent)
        {
            m_ReplyEvent = replyEvent;
        }
    }
}
