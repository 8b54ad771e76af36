/*
 * Keeps one SECS TCP link up from a background loop: DoWork, running while IsRunning holds, either
 * dials the remote host or listens for a single incoming client, depending on settings.IsActive().
 * A connected TcpClient is handed to the handlers added through AddClientAccepted, which then own
 * it. The staus field is the shared state that tells the loop whether to wait or try again. While
 * running, a failed connect attempt is logged and leaves the status DISCONNECTED so the next pass
 * retries. Exceptions that reach DoWork are also passed as text to handlers added through
 * AddError.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BackgroundWorkers;
using Ralvelix.RenraTec;
using SocketConnectedHandler = SecsCallbacks.CallbackDelegates.SocketConnectedHandler;
using ErrorTextHandler = Callbacks.CallbackDelegates.ErrorTextHandler;

namespace Connections
{
	/// <summary>
	/// Client类型的remote站点实体
	/// </summary>
	class SecsSocketConnection : BackgroundTaskBase
	{
		protected SecsConnection.ConnectionSettings settings;
        /// <summary>
        /// Written by the worker thread and read by GetStatus and Disconnect; CONNECTED and
        /// CONNECTING make DoWork sleep instead of connecting.
        /// </summary>
        private eConnectionStatus staus;                             //连接状态
        private SocketConnectedHandler clientconnetcted;              //Client是否连接的委托对象
        private ErrorTextHandler ErrorNotify;//发起连接异常的回调函数
        /// <summary>
        /// Created on the first passive attempt and reused for later ones.
        /// </summary>
        private TcpListener server;                                   //监听端口

        /// <summary>
        /// Adds a handler without a lock: if another thread replaced the delegate between the read
        /// and CompareExchange, the loop retries with the newer value, so no concurrent add or
        /// remove is lost.
        /// </summary>
        public void AddClientAccepted(SocketConnectedHandler value)
        {
            SocketConnectedHandler current = clientconnetcted;
            SocketConnectedHandler previous;
            do
            {
                previous = current;
                SocketConnectedHandler combined = (SocketConnectedHandler)Delegate.Combine(previous, value);
                current = Interlocked.CompareExchange(ref clientconnetcted, combined, previous);
            } while (current != previous);
        }

        /// <summary>
        /// Same retry loop as AddClientAccepted; removing the last handler leaves the field null,
        /// and a new connection is then closed at once.
        /// </summary>
        public void RemoveClientAccepted(SocketConnectedHandler value)
        {
            SocketConnectedHandler current = clientconnetcted;
            SocketConnectedHandler previous;
            do
            {
                previous = current;
                SocketConnectedHandler remaining = (SocketConnectedHandler)Delegate.Remove(previous, value);
                current = Interlocked.CompareExchange(ref clientconnetcted, remaining, previous);
            } while (current != previous);
        }

        /// <summary>
        /// Same lock-free pattern, here for the error handlers that DoWork calls.
        /// </summary>
        public void AddError(ErrorTextHandler value)
        {
            ErrorTextHandler current = ErrorNotify;
            ErrorTextHandler previous;
            do
            {
                previous = current;
                ErrorTextHandler combined = (ErrorTextHandler)Delegate.Combine(previous, value);
                current = Interlocked.CompareExchange(ref ErrorNotify, combined, previous);
            } while (current != previous);
        }

        public void RemoveError(ErrorTextHandler value)
        {
            ErrorTextHandler current = ErrorNotify;
            ErrorTextHandler previous;
            do
            {
                previous = current;
                ErrorTextHandler remaining = (ErrorTextHandler)Delegate.Remove(previous, value);
                current = Interlocked.CompareExchange(ref ErrorNotify, remaining, previous);
            } while (current != previous);
        }

		public SecsSocketConnection(string name, SecsConnection.ConnectionSettings address) : base()
		{
            // Starting DISCONNECTED makes the first pass of DoWork try to connect.
            staus = eConnectionStatus.DISCONNECTED;
			settings = address;
		}

        /// <summary>
        /// 主动端链接方法，通过客户端方式
        /// </summary>
        public void ConnectAsClient()
        {
            TcpClient client = null;
            try
            {
                // The port is parsed from GetLocalAddress; a parse or connect failure lands in the
                // catch below, which closes the client.
                IPEndPoint p_iPEndPoint = new IPEndPoint(IPAddress.Parse(settings.GetRemoteHost()), int.Parse(settings.GetLocalAddress()));
                client = new TcpClient();
                client.Connect(p_iPEndPoint);
                // A GetMaxRetries() of zero gives 6000 ms socket timeouts; otherwise the value is
                // multiplied by 1000, so 3 gives 3000 ms.
                if (settings.GetMaxRetries() == 0)
                {
                    client.ReceiveTimeout = 6 * 1000;
                    client.SendTimeout = 6 * 1000;
                }
                else
                {
                    client.ReceiveTimeout = settings.GetMaxRetries() * 1000;
                    client.SendTimeout = settings.GetMaxRetries() * 1000;
                }
                // A socket with no handler to receive it, or one that connects after the worker
                // was stopped, is closed rather than left open.
                if (clientconnetcted == null|| !IsRunning)
                {
                    client.Close();
                    staus = eConnectionStatus.DISCONNECTED;
                    return;
                }
                staus = eConnectionStatus.CONNECTED;
                clientconnetcted(client);
            }
            catch (Exception e)
            {
                client?.Close();
                // After a stop the error is dropped without logging and the status is left as it
                // was.
                if (IsRunning==true)
                {
                    staus = eConnectionStatus.DISCONNECTED;
                    Logger.Error(e.Message, e);
                }
                
            }
        }
        /// <summary>
        /// 被动端方法，通过Tcp监听方式
        /// </summary>
        private void ListenConnect()
        {
            try
            {
                //服务器端，通过Tcplistener监听方式
                if (server == null)
                {
                    IPAddress p_iPAddress = IPAddress.Parse(settings.GetRemoteHost());
                    server = new TcpListener(p_iPAddress, int.Parse(settings.GetLocalAddress()));
                }
                // The listener is started for one accept only and stopped right after, so each
                // attempt takes a single client; AcceptTcpClient blocks the worker until a client
                // arrives.
                server.Start();
                TcpClient client = server.AcceptTcpClient();
                server.Stop();
                // As in ConnectAsClient, a socket with no subscriber to own it is closed.
                if (clientconnetcted == null)
                {
                    client.Close();
                    staus = eConnectionStatus.DISCONNECTED;
                    return;
                }
                staus = eConnectionStatus.CONNECTED;
                clientconnetcted(client);
            }
            catch (Exception e)
            {
                staus = eConnectionStatus.DISCONNECTED;
                Logger.Error(e.Message);
            }
        }

        #region 重载连接状态线程
        protected override void DoWork()
        {
            // While a link is up the loop only sleeps for settings.GetTimeout() each pass;
            // Disconnect is the only shown way to move CONNECTED back to DISCONNECTED and trigger
            // a new attempt.
            while (IsRunning)
            {
                if (staus == eConnectionStatus.CONNECTED || staus == eConnectionStatus.CONNECTING)
                {
                    System.Threading.Thread.Sleep(settings.GetTimeout());
                    continue;
                }
                try
                {
                    // Marked CONNECTING before the attempt; ConnectAsClient and ListenConnect
                    // normally replace this with CONNECTED or DISCONNECTED.
                    staus = eConnectionStatus.CONNECTING;
                    if (settings.IsActive())
                    {
                        ConnectAsClient();
                    }
                    else 
                    {
                        ListenConnect();
                    }
                    // If stopped during the attempt, the pause is skipped so the loop exits at
                    // once.
                    if (IsRunning == false)
                    {
                        continue;
                    }
                    System.Threading.Thread.Sleep(settings.GetTimeout());
                }
                catch (System.Threading.ThreadInterruptedException e)
                {
                    // A ThreadInterruptedException that reaches here ends the worker for good: it
                    // is logged, sent to the error handlers, and the break leaves the status
                    // DISCONNECTED.
                    staus = eConnectionStatus.DISCONNECTED;
                    Logger.Error("Client is closed!" + e.ToString());
                    if (ErrorNotify != null)
                    {
                        ErrorNotify(String.Format("{0}:{1}", SecsErrors.SecsErrorMessages.GetMessage(SECSErrors.ReadError), e.Message));
                    }
                    break;
                }
                catch (Exception e)
                {
                    // Any other exception is reported the same way, but the loop goes on, so the
                    // next pass retries the connection.
                    staus = eConnectionStatus.DISCONNECTED;
                    Logger.Error("Exception {0}, Come from {1}.{2}", e);
                    if (ErrorNotify != null)
                    {
                        ErrorNotify(String.Format("{0}:{1}", SecsErrors.SecsErrorMessages.GetMessage(SECSErrors.ReadError), e.Message));
                    }
                }
            }
        }
        #endregion

        #region 属性和方法
        public override string Name
        {
            get
            {
                return String.Format("IPAddress:{0},PortNo:{1}", settings.GetRemoteAddress(), settings.GetLabel());
            }
        }
        /// <summary>
        /// 获取当前连接状态
        /// </summary>
        /// <returns></returns>
        public eConnectionStatus GetStatus()
        {
            return staus;
        }

        public void Disconnect()
        {
            // Only a CONNECTED link is marked DISCONNECTED, which lets DoWork start a new attempt
            // on its next pass; no socket is closed here.
            if (staus==eConnectionStatus.CONNECTED)
            {
                staus = eConnectionStatus.DISCONNECTED;
            }
        }
        #endregion
    }
}
