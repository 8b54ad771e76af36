/*
 * Runs one SECS-I link over a serial port. Start builds a transaction monitor for the T1 to T4
 * timers, a dispatcher for pending replies and events, and a sender for outgoing blocks. It then
 * opens the port and hands the port's stream to a receiver; Terminate takes these down again. The
 * sender and receiver call back into this object to write ENQ, EOT, ACK, NAK and block frames, and
 * to move the shared link state through CompareAndSetState. Timer expirations from the monitor
 * arrive at OnTimerExpired, which picks a recovery path for each timer kind and reports errors
 * through the dispatcher, whose events reach EventRaised subscribers.
 */
using Ralvelix.RenraTec;
using Events;
using HexEncoding;
using Messages;
using ResourceCrypto;
using Secs.Monitoring;
using SecsDispatching;
using SecsIdGeneration;
using SecsSession;
using Serilog.Core;
using System;
using System.IO;
using System.IO.Ports;
using System.Threading;
using SecsTimers;

namespace SecsSerialDriver
{
    /// <summary>
    /// Parameters and a logger have to be set before Start, since Start reads both.
    /// </summary>
    internal class SecsSerialConnection
    {
        /// <summary>
        /// Shared by EventRaised and the dispatcher's event hook, so dispatcher events pass
        /// straight through RaiseEvent to subscribers.
        /// </summary>
        internal delegate void SecsEventHandler(
            SECSEventType eventtype,
           SECSTransaction trans,
           SECSErrors err,
           string errmsg);

        //声明所使用的事件和回调...
        private event SecsEventHandler EventRaised;

        /// <summary>
        /// Subscribers also receive every event the dispatcher forwards through RaiseEvent.
        /// </summary>
        internal void AddEventHandler(SecsEventHandler handler)
        {
            EventRaised += handler;
        }

        internal void RemoveEventHandler(SecsEventHandler handler)
        {
            EventRaised -= handler;
        }

        #region protective variable
        public SECSLibrary Library { get; set; }
        internal string Name { get; set; }

        /// <summary>
        /// Current link state. After Start sets Idle, only CompareAndSetState writes it, under
        /// m_stateLock.
        /// </summary>
        private ConnectionState m_state;
        private SerialPort m_port;
        /// <summary>
        /// The monitor, dispatcher, sender, receiver and port are built anew by each Start.
        /// Terminate expects the first three to exist.
        /// </summary>
        private TransactionMonitor m_monitor;
        /// <summary>
        /// Created once in the constructor, so system bytes keep advancing across Terminate and
        /// Start cycles.
        /// </summary>
        private IdGenerator m_idGenerator;
        private TransactionDispatcher m_dispatcher;
        private MessageSender m_sender;
        private Secs1Receiver m_receiver;

        private Logger m_logger;

        private SECS1Parameters _SECS1Param;
        private object m_stateLock;
        #endregion

        internal Logger GetLogger()
        {
            return m_logger;
        }

        internal void SetLogger(Logger logger)
        {
            m_logger = logger;
        }

        internal SECS1Parameters GetParameters()
        {
            return _SECS1Param;
        }

        /// <summary>
        /// Start reads these values each time it runs, so a change takes effect on the next Start.
        /// </summary>
        internal void SetParameters(SECS1Parameters parameters)
        {
            _SECS1Param = parameters;
        }

        #region method of constructer
        public SecsSerialConnection()
        {
            m_idGenerator = new IdGenerator();
            m_stateLock = new object();
        }
        #endregion

        /// <summary>
        /// Any message that comes with the expiry is dropped from the dispatcher's pending set
        /// first, whatever the timer. Kinds other than T1, T2 and T3 fall to the T4 handler.
        /// </summary>
        private void OnTimerExpired(MessageContext s)
        {
            if (s.message != null)
            {
                m_dispatcher.RemovePendingMessage(s.message);
            }
            if (s.timer == TimerKind.T2)
            {
                HandleT2Timeout();
            }
            else if (s.timer == TimerKind.T3)
            {
                HandleT3Timeout(s);
            }
            else if (s.timer == TimerKind.T1)
            {
                HandleT1Timeout();
            }
            else
            {
                HandleT4Timeout();
            }
        }

        /// <summary>
        /// Must follow a Start: the monitor, dispatcher and sender are used without checks, so
        /// calling this before any Start throws NullReferenceException.
        /// </summary>
        internal void Terminate()
        {
            // After a failed Start there is no receiver, and no port when it could not be built.
            m_receiver?.Stop();
            // A new delegate over the same method and target compares equal, so this removes the
            // handler added in Start.
            m_monitor.RemoveTimedOutHandler(new TransactionMonitor.TimedOutHandler(OnTimerExpired));
            m_dispatcher.RemoveEventOccurred(new SecsEventHandler(RaiseEvent));

            m_sender.Stop();
            m_monitor.Stop();
            m_dispatcher.Stop();
            // The port is closed last, after the receiver that reads its stream has been stopped.
            m_port?.Close();
        }

        internal void Start()
        {
            // The monitor gets all four timeout values and the port name. The same name goes to
            // the dispatcher, sender and receiver.
            m_monitor = new TransactionMonitor(GetParameters().T1, GetParameters().T2, GetParameters().T3, GetParameters().T4, GetParameters().SerialPort);
            m_monitor.AddTimedOutHandler(new TransactionMonitor.TimedOutHandler(OnTimerExpired));
            m_monitor.SetLogger(GetLogger());

            m_dispatcher = new TransactionDispatcher(GetParameters().SerialPort, this);
            m_dispatcher.AddEventOccurred(new SecsEventHandler(RaiseEvent));
            m_dispatcher.SetLogger(GetLogger());

            m_sender = new MessageSender(GetParameters().SerialPort, this);
            m_sender.SetLogger(GetLogger());

            try
            {
                // 8 data bits, no parity and one stop bit, with DTR and RTS asserted.
                m_port = new SerialPort(GetParameters().SerialPort, GetParameters().Baudrate, Parity.None, 8, StopBits.One);
                m_port.DtrEnable = true;
                m_port.RtsEnable = true;

                // The state is reset to Idle before any worker starts, so a restart does not carry
                // over the old state.
                m_state = ConnectionState.Idle;

                m_sender.Start();
                m_monitor.Start();
                m_dispatcher.Start();

                // The workers are already running when the port opens, so a failure here goes to
                // the catch below, which stops them.
                m_port.Open();
                SecsEventArgs p = new SecsEventArgs();
                p.EventType = SECSEventType.HSMSConnected;
                p.Error = SECSErrors.None;
                p.Details = "";
                // Subscribers are told of success synchronously, with no transaction attached.
                RaiseEvent(p.EventType, null, p.Error, p.Details);
            }
            catch (Exception e)
            {
                SecsEventArgs p = new SecsEventArgs();
                p.EventType = SECSEventType.Error;
                p.Error = SECSErrors.PortNotOpen;
                p.Details = ResourceDecryptor.GetResourceString(11826);
                RaiseEvent(p.EventType, null, p.Error, p.Details);
                // The workers started above and the port are released before the failure is
                // passed on.
                m_sender.Stop();
                m_monitor.Stop();
                m_dispatcher.Stop();
                m_port?.Dispose();
                throw e;
            }

            // Reached only after a successful open. The receiver reads raw bytes from the port's
            // stream and is wired to the sender and the dispatcher.
            BinaryReader reader = new BinaryReader(m_port.BaseStream);

            m_receiver = new Secs1Receiver(
                GetParameters().SerialPort,
                this,
                m_sender
                , reader, m_dispatcher);
            m_receiver.SetLogger(GetLogger());
            m_receiver.Start();
        }

        /// <summary>
        /// Invokes subscribers on the calling thread. With none attached, the event is dropped.
        /// </summary>
        private void RaiseEvent(
           SECSEventType eventtype,
           SECSTransaction trans,
           SECSErrors err
           , string errmsg)

        {
            if (EventRaised != null)
            {
                this.EventRaised(eventtype, trans, err, errmsg);
            }
        }

        /// <summary>
        /// Only the link timers T1, T2 and T4 start here. T3 runs per message through
        /// TrackPendingMessage, and passing it throws ArgumentException.
        /// </summary>
        internal void StartTimer(TimerKind timer)
        {
            if (timer == TimerKind.T1)
            {
                m_monitor.StartT1Timer();
            }
            else if (timer == TimerKind.T2)
            {
                m_monitor.StartT2Timer();
            }
            else if (timer == TimerKind.T4)
            {
                m_monitor.StartT4Timer();
            }
            else
            {
                throw new ArgumentException(
                    string.Format(ResourceDecryptor.GetResourceString(11860), timer));
            }
        }

        /// <summary>
        /// Starts the monitor's per-message T3 wait. UntrackPendingMessage ends it.
        /// </summary>
        internal void TrackPendingMessage(SECSMessage msg)
        {
            m_monitor.TrackPendingMessage(msg);
        }

        /// <summary>
        /// Counterpart of StartTimer, with the same accepted kinds.
        /// </summary>
        internal void StopTimer(TimerKind timer)
        {
            if (timer == TimerKind.T1)
            {
                m_monitor.StopT1Timer();
            }
            else if (timer == TimerKind.T2)
            {
                m_monitor.StopT2Timer();
            }
            else if (timer == TimerKind.T4)
            {
                m_monitor.StopT4Timer();
            }
            else
            {
                throw new ArgumentException(
                    string.Format(ResourceDecryptor.GetResourceString(11860), timer));
            }
        }

        internal void UntrackPendingMessage(SECSMessage msg)
        {
            m_monitor.UntrackPendingMessage(msg);
        }

        /// <summary>
        /// Bids for the line with ENQ and starts T2 to wait for the answer. HandleT2Timeout resends
        /// through this method, which restarts T2 on each retry.
        /// </summary>
        internal void SendEnq()
        {
            byte[] enq = new byte[1] { (byte)ControlCode.ENQ };
            m_port.Write(enq, 0, 1);
            m_logger.Information(ResourceDecryptor.GetResourceString(11966));

            StartTimer(TimerKind.T2);
        }

        /// <summary>
        /// Answers a line bid with EOT, then starts T2 to bound the wait for the incoming block.
        /// </summary>
        internal void SendEot()
        {
            byte[] eot = new byte[1] { (byte)ControlCode.EOT };
            m_port.Write(eot, 0, 1);
            m_logger.Information(ResourceDecryptor.GetResourceString(12000));
            StartTimer(TimerKind.T2);
        }

        /// <summary>
        /// ACK and NAK start no timer.
        /// </summary>
        internal void SendAck()
        {
            byte[] ack = new byte[1] { (byte)ControlCode.ACK };
            m_port.Write(ack, 0, 1);
            m_logger.Information(ResourceDecryptor.GetResourceString(12034));
        }

        /// <summary>
        /// Writes the sender's current block in one Write, as length byte, header, optional data
        /// and checksum. For a 10-byte header, 5 data bytes and a 2-byte checksum, send_len is 18,
        /// the data starts at index 11 and the checksum at index 16.
        /// </summary>
        internal void SendBlock()
        {
            SECSMessage msgbackup = m_sender.GetCurrentMessage();
            // The block length is cast to the single byte that leads the frame.
            byte length = (byte)m_sender.GetCurrentBlock().GetLength();

            byte[] header = m_sender.GetCurrentBlock().GetHeader().ToArray();


            byte[] dataItem = null;
            // An empty data item leaves dataItem null, so both the size and the copy skip it.
            if (m_sender.GetCurrentBlock().DataItem.Length > 0)
            {
                dataItem = m_sender.GetCurrentBlock().DataItem.ToArray();
            }
            byte[] checksum = m_sender.GetCurrentBlock().GetChecksum().ToArray();
            int send_len = 1 + header.Length + checksum.Length;
            if (dataItem != null)
            {
                send_len = send_len + dataItem.Length;
            }
            byte[] send_text = new byte[send_len];
            send_text[0] = length;

            header.CopyTo(send_text, 1);
            int index = 1 + header.Length;
            if (dataItem != null)
            {
                dataItem.CopyTo(send_text, index);
                index = index + dataItem.Length;
            }

            checksum.CopyTo(send_text, index);

            m_port.Write(send_text, 0, send_len);

            // Logged only after the write. The current message supplies the stream, function,
            // W-bit marker and system bytes.
            m_logger.Information(string.Format(ResourceDecryptor.GetResourceString(12070),
                msgbackup.Stream,
                msgbackup.Function,
                msgbackup.WBit ? ResourceDecryptor.GetResourceString(10956) : "",
                msgbackup.SystemBytes,
                m_sender.GetCurrentBlock().GetLength(),
                HexConverter.MemoryToHex(m_sender.GetCurrentBlock().GetHeader()),
                HexConverter.MemoryToHex(m_sender.GetCurrentBlock().DataItem),
                HexConverter.MemoryToHex(m_sender.GetCurrentBlock().GetChecksum())
                ));

        }

        internal void SendNak()
        {
            byte[] nak = new byte[1] { (byte)ControlCode.NAK };
            m_port.Write(nak, 0, 1);
            m_logger.Information(ResourceDecryptor.GetResourceString(12238));
        }

        /// <summary>
        /// Read without the lock.
        /// </summary>
        internal ConnectionState GetConnectionState()
        {
            return m_state;
        }


        /// <summary>
        /// Moves to modify only if the state equals value, returning 0 on success and 1 otherwise
        /// and logging either way. The lock keeps the check and the write as one step among callers
        /// of this method.
        /// </summary>
        internal int CompareAndSetState(ConnectionState value, ConnectionState modify)
        {
            lock (m_stateLock)
            {
                if (m_state == value)
                {
                    m_logger.Debug(string.Format(ResourceDecryptor.GetResourceString(12274), value, modify));
                    m_state = modify;
                    return 0;
                }
                else
                {
                    m_logger.Debug(string.Format(ResourceDecryptor.GetResourceString(12346),
                            value, modify, m_state));
                    return 1;
                }
            }
        }

        /// <summary>
        /// In Busy or Receiving, any partial receive is discarded, a NAK is sent and the state
        /// returns to Idle.
        /// </summary>
        private void HandleT1Timeout()
        {
            StopTimer(TimerKind.T1);
            if (m_state == ConnectionState.Busy || m_state == ConnectionState.Receiving)
            {
                m_receiver.ClearReceiveBuffer();
                SendNak();
                // Only one of these two calls can match. From Receiving, the first returns 1 and
                // the second sets Idle.
                CompareAndSetState(ConnectionState.Busy, ConnectionState.Idle);
                CompareAndSetState(ConnectionState.Receiving, ConnectionState.Idle);
                m_logger.Error(ResourceDecryptor.GetResourceString(12452));
                // Reported with no message attached.
                m_dispatcher.EnqueueError(SECSErrors.T1TimeOut, null);
            }
            else
            {
                m_logger.Debug(ResourceDecryptor.GetResourceString(12546));
            }
        }

        private void HandleT2Timeout()
        {
            StopTimer(TimerKind.T2);
            if (m_state == ConnectionState.LineBid || m_state == ConnectionState.Busy)
            {
                // Each retry moves Busy back to LineBid and bids again. With a retry count of 3,
                // three more ENQs go out before an expiry takes the failure path.
                if (m_sender.GetRetryCount() > 0)
                {
                    if (m_state == ConnectionState.Busy)
                    {
                        CompareAndSetState(ConnectionState.Busy, ConnectionState.LineBid);
                    }
                    SendEnq();
                    m_logger.Debug(ResourceDecryptor.GetResourceString(12620));
                    m_sender.SetRetryCount(m_sender.GetRetryCount() - 1);
                }
                else
                {
                    // Out of retries, so every block still queued for the message is dropped.
                    while (m_sender.GetPendingBlocks().Count > 0)
                    {
                        m_sender.GetPendingBlocks().Dequeue();
                    }
                    if (m_state == ConnectionState.LineBid)
                    {
                        m_logger.Error(ResourceDecryptor.GetResourceString(12682));
                    }
                    else
                    {
                        m_logger.Error(ResourceDecryptor.GetResourceString(12784));
                    }
                    // Passes from whichever state held through Busy to Idle, with a 50 ms pause
                    // between. The failed message goes to the dispatcher and is then cleared from
                    // the sender.
                    CompareAndSetState(m_state, ConnectionState.Busy);
                    Thread.Sleep(50);
                    CompareAndSetState(ConnectionState.Busy, ConnectionState.Idle);
                    m_dispatcher.EnqueueError(SECSErrors.T2TimeOut, m_sender.GetCurrentMessage());
                    m_sender.SetCurrentMessage(null);
                }
            }
            // After the branch above the state is normally LineBid or Idle, so this path handles a
            // T2 expiry while receiving.
            if (m_state == ConnectionState.Receiving)
            {
                // The stalled receive is discarded and a NAK is sent, moving the state from
                // Receiving to Busy to Idle.
                m_receiver.ClearReceiveBuffer();
                CompareAndSetState(ConnectionState.Receiving, ConnectionState.Busy);
                SendNak();
                CompareAndSetState(ConnectionState.Busy, ConnectionState.Idle);
                m_logger.Error(ResourceDecryptor.GetResourceString(12880));
                m_dispatcher.EnqueueError(SECSErrors.T2TimeOut, null);
            }
        }

        /// <summary>
        /// Stops tracking the message, then reports it as an error event carrying T3TimeOut.
        /// </summary>
        private void HandleT3Timeout(MessageContext s)
        {
            // OnTimerExpired has already removed the dispatcher entry; this ends the monitor's
            // tracking.
            if (s.message != null)
            {
                UntrackPendingMessage(s.message);
            }
            m_logger.Debug(ResourceDecryptor.GetResourceString(12974));
            // The transaction is null when no message came with the timeout.
            m_dispatcher.EnqueueEvent(SECSEventType.Error, s.message?.Transaction, SECSErrors.T3TimeOut);
        }

        /// <summary>
        /// Clears every receive buffer and reports the error without changing the link state.
        /// </summary>
        private void HandleT4Timeout()
        {
            m_receiver.ClearAllBuffers();
            m_logger.Debug(string.Format(ResourceDecryptor.GetResourceString(13070), m_state));
            m_logger.Error(ResourceDecryptor.GetResourceString(13188));
            m_dispatcher.EnqueueError(SECSErrors.T4TimeOut, null);
        }

        /// <summary>
        /// Stamps the device ID and fills in system bytes from the generator when they are zero or
        /// below. W-bit messages are registered with the dispatcher and the monitor before the
        /// sender queues them, so the reply entry exists before the message can go out.
        /// </summary>
        internal void SendMessage(SECSMessage msg)
        {
            msg.SetDeviceId(GetParameters().DeviceID);
            if (msg.SystemBytes <= 0)
            {
                msg.SystemBytes = m_idGenerator.NextSystemBytes();
            }
            if (msg.WBit)
            {
                m_dispatcher.AddPendingMessage(msg);
                TrackPendingMessage(msg);
            }
            m_sender.QueueMessage(msg);
        }
    }

}
