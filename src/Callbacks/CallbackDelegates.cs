/*
 * Declares the delegate types that the program's components use for callbacks: plain text for logs
 * and errors, whole SECS messages, send notices that flag whether a message was a reply, SECS
 * events with their transaction, and raw buffers, sockets and message contexts.
 */
namespace Callbacks
{
    using Ralvelix.RenraTec;
    using Buffering;
    using Messages;

    internal class CallbackDelegates
    {
        public delegate void LogTextHandler(string errmsg);
        public delegate void MessageHandler(SECSMessage msg);
        public delegate void ErrorTextHandler(string errmsg);
        public delegate void SecsEventHandler(SECSEventType type, SECSTransaction t, string errmsg);
        public delegate void LogHandler(string errmsg);
        public delegate void ParameterHandler(MessageContext mPara);
        public delegate void SocketHandler(System.Net.Sockets.TcpClient socket);
        public delegate void MessageSentHandler(bool IsReply, SECSMessage msg);
        public delegate void DataHandler(DataBuffer data);
    }
}
