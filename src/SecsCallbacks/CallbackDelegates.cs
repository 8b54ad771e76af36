/*
 * Declares the delegate signatures for send, receive, error, warning, socket-connected and
 * error-text callbacks; the class only nests these types and holds no state.
 */
using System.IO.Ports;
using System.Net.Sockets;

namespace SecsCallbacks
{
    class CallbackDelegates
    {
        public delegate void SendDataHandler(object sendObj, byte[] sendbytes);
        public delegate void ReceiveDataHandler(byte[] readbytes);
        public delegate void ErrorMessageHandler(string errmsg);
        public delegate void WarningMessageHandler(string errmsg);
        public delegate void SocketConnectedHandler(TcpClient socket);
        public delegate void ErrorTextHandler(string errmsg);
    }
}
