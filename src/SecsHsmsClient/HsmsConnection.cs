/*
 * Runs one HSMS link over TCP. Start builds connection settings from the parameters and starts a
 * socket connection, a message processor and a timeout monitor. When a TCP client connects, a
 * receiver and a writer are started on its stream, and the active side sends a select request.
 * Received buffers are split by session type: data messages go through the processor to
 * OnMessageReceived, which matches even-function replies to primaries registered in
 * pendingReplies, while control messages drive the select state under syncRoot. Timer expiries,
 * socket errors and separate requests lead to OnDisconnect, Terminate tears the link down, and
 * outcomes are reported through one multicast SecsEventCallback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using Buffering;
using ByteConversion;
using Callbacks;
using Connections;
using Ralvelix.RenraTec;
using HexEncoding;
using Messages;
using ResourceCrypto;
using SecsConnection;
using SecsErrors;
using SecsIdGeneration;
using SecsMessaging;
using SecsTransactionTimeouts;
using SecsTransport;
using Serilog.Core;
using SecsTimers;
using SecsConnection;

namespace SecsHsmsClient
{
	/// <summary>
	/// Two locks are kept apart: syncRoot serialises start, connect, control-message handling,
	/// disconnect and terminate, while pendingLock guards only the reply table, so reply matching
	/// never waits on lifecycle work.
	/// </summary>
	internal class HsmsConnection
	{
		/// <summary>
		/// Leaves parameters and logger unset, so SetParameters and SetLogger must run before
		/// Start, which reads both.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public HsmsConnection()
		{
			this.idGenerator = new IdGenerator();
			this.syncRoot = new object();
			this.pendingLock = new object();
			this.pendingReplies = new Dictionary<long, SECSMessage>();
			this.currentState = ConnectionState.CLOSED;
			this.previousState = ConnectionState.NOT_CONNECTED;
			this.name = "";
		}

		/// <summary>
		/// Starts in CLOSED with NOT_CONNECTED as the previous state, the same as the parameterless
		/// constructor; the empty name is replaced by the given one at once.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public HsmsConnection(HSMSParameters parameters, string name)
		{
			this.idGenerator = new IdGenerator();
			this.syncRoot = new object();
			this.pendingLock = new object();
			this.pendingReplies = new Dictionary<long, SECSMessage>();
			this.currentState = ConnectionState.CLOSED;
			this.previousState = ConnectionState.NOT_CONNECTED;
			this.name = "";
			this.parameters = parameters;
			this.name = name;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void AddEventHandler(SecsEventCallback handler)
		{
			// Lock-free add: the combined list is stored only if the field still holds the value
			// it was built from, and otherwise the loop rebuilds it from the newer value, so
			// concurrent adds and removes never lose a handler.
			SecsEventCallback current = this.eventCallback;
			SecsEventCallback expected;
			do
			{
				expected = current;
				SecsEventCallback combined = (SecsEventCallback)Delegate.Combine(expected, handler);
				current = Interlocked.CompareExchange(ref this.eventCallback, combined, expected);
			}
			while (current != expected);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void RemoveEventHandler(SecsEventCallback handler)
		{
			SecsEventCallback current = this.eventCallback;
			SecsEventCallback expected;
			do
			{
				expected = current;
				// Removing a handler that is not in the list returns the list unchanged, and
				// removing the last one leaves null, which every raise site checks before
				// invoking.
				SecsEventCallback remaining = (SecsEventCallback)Delegate.Remove(expected, handler);
				current = Interlocked.CompareExchange(ref this.eventCallback, remaining, expected);
			}
			while (current != expected);
		}

		public SECSLibrary Library
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return this.library;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				this.library = value;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Start()
		{
			try
			{
				this.logger.Debug(ResourceDecryptor.GetResourceString(6498));
				lock (this.syncRoot)
				{
					// Counters are reset before any component is built, so the first control
					// message of each start uses 2130706432.
					this.ResetCounters();
					this.InitializeConnection();
				}
			}
			catch (Exception ex)
			{
				this.logger.Error(ResourceDecryptor.GetResourceString(6560), ex);
			}
		}

		public string Name
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return this.name;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				this.name = value;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public ConnectionState GetCurrentState()
		{
			return this.currentState;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public ConnectionState GetPreviousState()
		{
			return this.previousState;
		}

		public delegate void SecsEventCallback(SECSEventType eventtype, SECSTransaction trans, SECSErrors err, string errmsg);

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal Logger GetLogger()
		{
			return this.logger;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal void SetLogger(Logger logger)
		{
			this.logger = logger;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public HSMSParameters GetParameters()
		{
			return this.parameters;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void SetParameters(HSMSParameters parameters)
		{
			this.parameters = parameters;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void ResetCounters()
		{
			this.sessionId = 1L;
			this.controlSystemBytes = 2130706432L;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void InitializeConnection()
		{
			this.settings = new ConnectionSettings();
			// The active role takes the remote IP and remote port and the passive role takes the
			// local IP and local port; both go through the same two setters.
			if (this.parameters.ConnectionMode == eHSMS_CONNECT_MODE.ACTIVE)
			{
				this.settings.SetConnectionMode(SocketRole.ACTIVE);
				this.settings.SetRemoteHost(this.parameters.RemoteIP);
				this.settings.SetLocalAddress(this.parameters.RemotePort.ToString());
			}
			else
			{
				this.settings.SetConnectionMode(SocketRole.PASSIVE);
				this.settings.SetRemoteHost(this.parameters.LocalIP);
				this.settings.SetLocalAddress(this.parameters.LocalPort.ToString());
			}
			// T5 is given in seconds and stored in milliseconds; for example, T5 = 10 gives 10000.
			// A T5 outside 1 to 240 is ignored here.
			if (this.parameters.T5 >= 1 && this.parameters.T5 <= 240)
			{
				this.settings.SetTimeout(this.parameters.T5 * 1000);
			}
			// If the timeout still lies outside 1000 to 240000 ms after the previous step, for
			// instance because T5 was 300, it is forced to 10000.
			if (this.settings.GetTimeout() < 1000 || this.settings.GetTimeout() > 240000)
			{
				this.settings.SetTimeout(10000);
			}
			// The socket connection starts listening or dialling before the processor and monitor
			// exist. OnClientConnected later uses the monitor, and OnDataReceived later uses the
			// processor.
			this.StartSocketConnection();
			this.StartMessageProcessor();
			this.StartTimeoutMonitor();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void ChangeState(ConnectionState state)
		{
			// The first log line shows the old pair and the requested state, and the second shows
			// the pair after the shift.
			this.logger.Debug(string.Format(ResourceDecryptor.GetResourceString(6604), this.previousState, this.currentState, state));
			this.previousState = this.currentState;
			this.currentState = state;
			this.logger.Debug(string.Format(ResourceDecryptor.GetResourceString(6688), this.previousState, this.currentState));
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private long NextControlSystemBytes()
		{
			// The check runs before the value is handed out, so 4294967295 is still returned once;
			// the next call finds 4294967296 and restarts at 2130706432. In normal use, calls
			// return 2130706432, 2130706433 and so on.
			if (this.controlSystemBytes > 4294967295L)
			{
				this.controlSystemBytes = 2130706432L;
			}
			long systemBytes = this.controlSystemBytes;
			this.controlSystemBytes = systemBytes + 1L;
			return systemBytes;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void Terminate()
		{
			// The state is set before taking the lock, so OnDataReceived drops buffers that arrive
			// during teardown. Because ChangeState moves the old state into previousState, the
			// check below sees the state from before termination.
			this.ChangeState(ConnectionState.TERMINATED);
			try
			{
				lock (this.syncRoot)
				{
					// The receiver goes first so no more incoming data is dispatched while the
					// writer and timers are stopped.
					this.StopReceiver();
					try
					{
						if (this.GetPreviousState() == ConnectionState.SELECTED)
						{
							// A separate request is sent only when the link was SELECTED; a
							// failure while sending is logged and teardown goes on.
							long systemBytes = this.NextControlSystemBytes();
							this.writer.WriteControlMessage(systemBytes, 0, ControlMessageType.SEPARATE_REQ, 255, 255);
							// The pause comes before StopWriter, while the writer still holds the
							// queued separate request.
							Thread.Sleep(60);
						}
					}
					catch (Exception ex)
					{
						this.logger.Error(ResourceDecryptor.GetResourceString(6754), ex);
					}
					// Teardown order is processor, socket listener, writer, timeout monitor, then
					// the TCP client, with pauses between the later steps.
					this.StopMessageProcessor();
					this.StopSocketConnection();
					this.StopWriter();
					Thread.Sleep(90);
					this.StopTimeoutMonitor();
					this.CloseTcpClient();
					Thread.Sleep(90);
				}
			}
			catch (Exception ex2)
			{
				this.logger.Error(ResourceDecryptor.GetResourceString(6776), ex2);
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnParseError(string errorText)
		{
			if (this.eventCallback != null)
			{
				this.eventCallback(SECSEventType.Error, null, SECSErrors.ParseError, errorText);
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnReadError(string errorText)
		{
			if (this.eventCallback != null)
			{
				this.eventCallback(SECSEventType.Error, null, SECSErrors.ReadError, errorText);
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnWriteError(SECSEventType eventType, SECSTransaction transaction, string errorText)
		{
			if (this.eventCallback != null)
			{
				// The event type passed in only becomes part of the text; the raised event type is
				// always Error, with a WriteError code.
				this.eventCallback(SECSEventType.Error, transaction, SECSErrors.WriteError, string.Format(ResourceDecryptor.GetResourceString(6800), eventType.ToString(), errorText));
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void CloseTcpClient()
		{
			try
			{
				// Closes the stream, the socket and the client in turn. Any exception, including
				// one from a client that never connected, is only logged at debug level.
				this.tcpClient.GetStream().Close();
				this.tcpClient.Client.Close();
				this.tcpClient.Close();
				this.tcpClient.Dispose();
				this.logger.Debug(ResourceDecryptor.GetResourceString(6818));
			}
			catch (Exception ex)
			{
				this.logger.Debug(ResourceDecryptor.GetResourceString(6890), ex);
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnTimedOut(MessageContext context)
		{
			try
			{
				// The pending entry is removed first, so a reply that arrives after expiry finds
				// no match and is reported as unknown.
				lock (this.pendingLock)
				{
					if (context.message != null && this.pendingReplies.ContainsKey(context.message.SystemBytes))
					{
						this.pendingReplies.Remove(context.message.SystemBytes);
					}
				}
				// T8, T7 and T6 expiries report an error and then disconnect; a T5 expiry only
				// reports.
				switch (context.timer)
				{
				case TimerKind.T8:
					if (this.eventCallback != null)
					{
						this.eventCallback(SECSEventType.Error, null, SECSErrors.T8TimeOut, SecsErrorMessages.GetMessage(SECSErrors.T8TimeOut));
					}
					this.OnDisconnect(SecsErrorMessages.GetMessage(SECSErrors.T8TimeOut));
					break;
				case TimerKind.T7:
					if (this.eventCallback != null)
					{
						this.eventCallback(SECSEventType.Error, null, SECSErrors.T7TimeOut, SecsErrorMessages.GetMessage(SECSErrors.T7TimeOut));
					}
					this.OnDisconnect(SecsErrorMessages.GetMessage(SECSErrors.T7TimeOut));
					break;
				case TimerKind.T6:
					if (this.eventCallback != null)
					{
						this.logger.Debug(ResourceDecryptor.GetResourceString(6958));
						this.eventCallback(SECSEventType.Error, null, SECSErrors.T6TimeOut, SecsErrorMessages.GetMessage(SECSErrors.T6TimeOut));
					}
					this.logger.Debug(ResourceDecryptor.GetResourceString(7014));
					this.OnDisconnect(SecsErrorMessages.GetMessage(SECSErrors.T6TimeOut));
					break;
				case TimerKind.T5:
					if (this.eventCallback != null)
					{
						this.eventCallback(SECSEventType.Error, null, SECSErrors.T5TimeOut, SecsErrorMessages.GetMessage(SECSErrors.T5TimeOut));
					}
					break;
				case TimerKind.T3:
				{
					// On T3 the transaction's secondary is cleared. A sender waiting on the reply
					// event is woken and sees no reply, and the error callback is raised only when
					// nobody waits.
					SECSTransaction transaction = context.message.Transaction;
					transaction.Secondary = null;
					if (transaction.GetReplyEvent() != null)
					{
						transaction.GetReplyEvent().Set();
						break;
					}
					if (this.eventCallback != null)
					{
						this.eventCallback(SECSEventType.Error, transaction, SECSErrors.T3TimeOut, SecsErrorMessages.GetMessage(SECSErrors.T3TimeOut));
					}
					break;
				}
				// Each link test expiry sends a request and restarts the link test timer, so link
				// tests repeat for as long as the link is up.
				case TimerKind.LINKTEST:
					this.SendLinkTestRequest();
					this.timeoutMonitor.StartLinkTestTimer();
					break;
				}
			}
			catch (Exception ex)
			{
				this.logger.Debug(ResourceDecryptor.GetResourceString(7074), ex);
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal void SendLinkTestRequest()
		{
			// Link tests draw from the control counter, not from the data message generator.
			long systemBytes = this.NextControlSystemBytes();
			this.writer.WriteControlMessage(systemBytes, 0, ControlMessageType.LINKTEST_REQ, 255, 255);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnMessageSent(bool isReply, SECSMessage message)
		{
			try
			{
				SECSTransaction transaction = message.Transaction;
				if (this.eventCallback != null)
				{
					// Replies are only reported. For primaries, the device ID, system bytes and
					// W-bit are copied into the transaction first, so listeners can match the
					// later reply.
					if (isReply)
					{
						this.eventCallback(SECSEventType.SecondarySent, transaction, SECSErrors.None, SecsErrorMessages.GetMessage(SECSErrors.None));
					}
					else
					{
						transaction.DeviceID = message.GetDeviceId();
						transaction.SystemBytes = message.SystemBytes;
						transaction.ExpectReply = message.WBit;
						this.eventCallback(SECSEventType.PrimarySent, transaction, SECSErrors.None, SecsErrorMessages.GetMessage(SECSErrors.None));
					}
				}
			}
			catch (Exception ex)
			{
				this.logger.Error(ResourceDecryptor.GetResourceString(7106), ex);
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnClientConnected(TcpClient client)
		{
			try
			{
				lock (this.syncRoot)
				{
					this.logger.Debug(string.Format(ResourceDecryptor.GetResourceString(7146), this.GetCurrentState()));
					this.ChangeState(ConnectionState.NOT_SELECTED);
					this.tcpClient = client;
					// A receive timeout of 0 means reads on the stream never time out, so link
					// loss is detected by the timers.
					this.tcpClient.ReceiveTimeout = 0;
					// The reader and binaryWriter wrap the same network stream; only binaryWriter
					// is passed on, to the writer.
					this.reader = new BinaryReader(this.tcpClient.GetStream());
					this.binaryWriter = new BinaryWriter(this.tcpClient.GetStream());
					// Receiver and writer are recreated on every accepted client, so a reconnect
					// gets fresh ones bound to the new stream.
					this.StartReceiver();
					this.StartWriter();
					this.timeoutMonitor.StartLinkTestTimer();
				}
				// The select request is sent outside the lock, and only by the active side; the
				// passive side waits for the peer's SELECT_REQ.
				if (this.parameters.ConnectionMode == eHSMS_CONNECT_MODE.ACTIVE)
				{
					long systemBytes = this.NextControlSystemBytes();
					this.writer.WriteControlMessage(systemBytes, 0, ControlMessageType.SELECT_REQ, 255, 255);
				}
			}
			catch (Exception ex)
			{
				this.logger.Error(ResourceDecryptor.GetResourceString(7214), ex);
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnDisconnect(string reason)
		{
			try
			{
				// Waits two seconds before checking the socket status, and the callers' threads
				// block for that time.
				Thread.Sleep(2000);
				// When the socket connection reports CONNECTING or DISCONNECTED, nothing is torn
				// down and only an error is logged.
				if (this.socketConnection.GetStatus() == eConnectionStatus.CONNECTING || this.socketConnection.GetStatus() == eConnectionStatus.DISCONNECTED)
				{
					this.logger.Error(string.Format(ResourceDecryptor.GetResourceString(7260), this.socketConnection.GetStatus()));
				}
				else
				{
					if (this.eventCallback != null)
					{
						this.logger.Debug(ResourceDecryptor.GetResourceString(7366));
						this.eventCallback(SECSEventType.HSMSDisconnected, null, SECSErrors.None, SecsErrorMessages.GetMessage(SECSErrors.None));
					}
					this.logger.Error(ResourceDecryptor.GetResourceString(7450));
					// Callers such as the SEPARATE_REQ branch already hold syncRoot; Monitor locks
					// are re-entrant on the same thread, so this does not deadlock.
					lock (this.syncRoot)
					{
						this.logger.Error(ResourceDecryptor.GetResourceString(7528));
						this.ChangeState(ConnectionState.DISCONNECTED);
						this.StopReceiver();
						this.StopWriter();
						// Timers are stopped before the expired queue is cleared, and the short
						// pause comes between the two steps.
						this.timeoutMonitor.StopLinkTestTimer();
						this.timeoutMonitor.StopControlTimer();
						Thread.Sleep(20);
						this.timeoutMonitor.ClearExpiredQueue();
						this.CloseTcpClient();
						this.socketConnection.Disconnect();
						this.logger.Error(ResourceDecryptor.GetResourceString(7600));
					}
				}
			}
			catch (Exception ex)
			{
				this.logger.Error(ResourceDecryptor.GetResourceString(7672), ex);
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void StartSocketConnection()
		{
			this.socketConnection = new SecsSocketConnection(this.name, this.settings);
			// The accepted-client callback is where receiver and writer get created; socket errors
			// are routed to OnReadError.
			this.socketConnection.AddClientAccepted(new SecsCallbacks.CallbackDelegates.SocketConnectedHandler(this.OnClientConnected));
			this.socketConnection.AddError(new CallbackDelegates.ErrorTextHandler(this.OnReadError));
			this.socketConnection.SetLogger(this.GetLogger());
			this.socketConnection.Start();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void StopSocketConnection()
		{
			if (this.socketConnection != null)
			{
				// A new delegate over the same target and method equals the one added, so these
				// removals detach the original handlers.
				this.socketConnection.RemoveClientAccepted(new SecsCallbacks.CallbackDelegates.SocketConnectedHandler(this.OnClientConnected));
				this.socketConnection.RemoveError(new CallbackDelegates.ErrorTextHandler(this.OnReadError));
				this.socketConnection.Stop();
				this.socketConnection = null;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void StartReceiver()
		{
			// Stopping any old receiver first means a reconnect never leaves two readers on the
			// stream callbacks.
			this.StopReceiver();
			this.receiver = new SecsReceiver(this.tcpClient.GetStream(), this.timeoutMonitor, this.name);
			// Receiver failures lead to a disconnect, while read failures are only reported as
			// ReadError events.
			this.receiver.AddErrorOccurred(new CallbackDelegates.LogHandler(this.OnDisconnect));
			this.receiver.AddMessageReceived(new CallbackDelegates.DataHandler(this.OnDataReceived));
			this.receiver.AddReadFailed(new CallbackDelegates.ErrorTextHandler(this.OnReadError));
			this.receiver.SetLogger(this.GetLogger());
			this.receiver.Start();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void StopReceiver()
		{
			if (this.receiver != null)
			{
				this.receiver.RemoveErrorOccurred(new CallbackDelegates.LogHandler(this.OnDisconnect));
				this.receiver.RemoveMessageReceived(new CallbackDelegates.DataHandler(this.OnDataReceived));
				this.receiver.RemoveReadFailed(new CallbackDelegates.ErrorTextHandler(this.OnReadError));
				this.receiver.Stop();
				this.receiver = null;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void StartWriter()
		{
			this.StopWriter();
			this.writer = new MessageWriter(this.timeoutMonitor, this.binaryWriter, this.Name);
			// The writer's log handler is OnDisconnect, so a writer failure tears the link down.
			this.writer.AddLogHandler(new CallbackDelegates.LogHandler(this.OnDisconnect));
			this.writer.AddMessageSentHandler(new CallbackDelegates.MessageSentHandler(this.OnMessageSent));
			this.writer.AddEventHandler(new CallbackDelegates.SecsEventHandler(this.OnWriteError));
			this.writer.SetLogger(this.logger);
			this.writer.Start();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void StopWriter()
		{
			if (this.writer != null)
			{
				this.writer.RemoveLogHandler(new CallbackDelegates.LogHandler(this.OnDisconnect));
				this.writer.RemoveMessageSentHandler(new CallbackDelegates.MessageSentHandler(this.OnMessageSent));
				this.writer.RemoveEventHandler(new CallbackDelegates.SecsEventHandler(this.OnWriteError));
				this.writer.Stop();
				this.writer = null;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void StartMessageProcessor()
		{
			// Parsed data messages come back on OnMessageReceived and parse failures on
			// OnParseError.
			this.messageProcessor = new SecsMessageProcessor(this.name);
			this.messageProcessor.SubscribeMessageReceived(new CallbackDelegates.MessageHandler(this.OnMessageReceived));
			this.messageProcessor.SubscribeErrorOccurred(new CallbackDelegates.LogTextHandler(this.OnParseError));
			this.messageProcessor.SetLogger(this.logger);
			this.messageProcessor.Start();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void StopMessageProcessor()
		{
			if (this.messageProcessor != null)
			{
				this.messageProcessor.UnsubscribeMessageReceived(new CallbackDelegates.MessageHandler(this.OnMessageReceived));
				this.messageProcessor.UnsubscribeErrorOccurred(new CallbackDelegates.LogTextHandler(this.OnParseError));
				this.messageProcessor.Stop();
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void StartTimeoutMonitor()
		{
			// T3, T6, T7, T8 and the link-test interval go to the monitor; T5 is used only as the
			// socket timeout.
			this.timeoutMonitor = new TransactionTimeoutMonitor(this.parameters.T3, this.parameters.T6, this.parameters.T7, this.parameters.T8, this.parameters.LinkTest, this.name);
			this.timeoutMonitor.AddTimedOutHandler(new CallbackDelegates.ParameterHandler(this.OnTimedOut));
			this.timeoutMonitor.SetLogger(this.logger);
			this.timeoutMonitor.Start();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void StopTimeoutMonitor()
		{
			if (this.timeoutMonitor != null)
			{
				this.timeoutMonitor.RemoveTimedOutHandler(new CallbackDelegates.ParameterHandler(this.OnTimedOut));
				this.timeoutMonitor.Stop();
				this.timeoutMonitor.StopLinkTestTimer();
				this.timeoutMonitor.StopControlTimer();
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnSelected()
		{
			this.ChangeState(ConnectionState.SELECTED);
			if (this.eventCallback != null)
			{
				this.eventCallback(SECSEventType.HSMSConnected, null, SECSErrors.None, SecsErrorMessages.GetMessage(SECSErrors.None));
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void HandleSelectResponse(byte status)
		{
			// Only status 0 selects the link; any other status leaves it NOT_SELECTED with no
			// event raised.
			if (status == 0)
			{
				this.OnSelected();
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void SendMessage(SECSMessage message)
		{
			// The configured device ID always overrides whatever the message carried.
			message.SetDeviceId(this.parameters.DeviceID);
			if (message.IsGenSysBytes)
			{
				message.SystemBytes = this.idGenerator.NextSystemBytes();
			}
			// Only messages that expect a reply are registered, and this happens before the
			// message is enqueued, so even an immediate reply finds its entry. Reusing system
			// bytes replaces the earlier entry.
			if (message.WBit)
			{
				lock (this.pendingLock)
				{
					this.pendingReplies[message.SystemBytes] = message;
				}
			}
			if (message.Transaction != null)
			{
				message.Transaction.EnqueueTime = DateTime.Now;
			}
			// StopWriter may null the field from another thread; reading it once avoids a null
			// between the check and the call. With no writer, the message is unregistered and
			// reported as a write error.
			MessageWriter messageWriter = this.writer;
			if (messageWriter == null)
			{
				lock (this.pendingLock)
				{
					this.pendingReplies.Remove(message.SystemBytes);
				}
				this.OnWriteError(SECSEventType.PrimarySent, message.Transaction, SecsErrorMessages.GetMessage(SECSErrors.WriteError));
				return;
			}
			messageWriter.EnqueueSend(message);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void SendMessageDirect(SECSMessage message)
		{
			// Direct sends are not registered for replies and get no new system bytes; with no
			// writer they are dropped without an event.
			message.SetDeviceId(this.parameters.DeviceID);
			MessageWriter messageWriter = this.writer;
			if (messageWriter == null)
			{
				return;
			}
			messageWriter.EnqueueReply(message);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnDataReceived(DataBuffer buffer)
		{
			try
			{
				// Once terminated, buffers are discarded; an exception during the check is logged
				// and processing continues.
				if (this.GetCurrentState() == ConnectionState.TERMINATED)
				{
					this.logger.Error(ResourceDecryptor.GetResourceString(7736));
					return;
				}
			}
			catch (Exception ex)
			{
				this.logger.Error(ResourceDecryptor.GetResourceString(7816), ex);
			}
			// Bytes 6 to 9 of the header give the system bytes, which each control response
			// echoes, and byte 5 gives the session type.
			Memory<byte> slice = buffer.GetHeader().Slice(6, 4);
			long systemBytes = ByteConverter.ReadFirstUInt32(slice.Span);
			byte sessionType = buffer.GetHeader().Span[5];
			// Session type 0 marks a data message, which is queued to the processor without taking
			// syncRoot.
			if (sessionType == 0)
			{
				this.logger.Debug(ResourceDecryptor.GetResourceString(7860));
				buffer.SetIsControlMessage(false);
				this.messageProcessor.EnqueueMessage(buffer);
				return;
			}
			else
			{
				this.logger.Debug(ResourceDecryptor.GetResourceString(7946));
				lock (this.syncRoot)
				{
					buffer.SetIsControlMessage(true);
					// Session types not listed here are marked as control and otherwise ignored.
					switch ((ControlMessageType)sessionType)
					{
					case ControlMessageType.SELECT_REQ:
						this.timeoutMonitor.StopNotSelectedTimer();
						this.logger.Information(string.Format(ResourceDecryptor.GetResourceString(8024), HexConverter.MemoryToHex(buffer.GetHeader())));
						// A select request while already SELECTED is answered with status 1 and
						// leaves the state alone; otherwise it gets status 0 and the link becomes
						// selected.
						if (this.GetCurrentState() == ConnectionState.SELECTED)
						{
							this.writer.WriteControlMessage(systemBytes, 1, ControlMessageType.SELECT_RSP, 255, 255);
							return;
						}
						this.writer.WriteControlMessage(systemBytes, 0, ControlMessageType.SELECT_RSP, 255, 255);
						this.OnSelected();
						return;
					case ControlMessageType.SELECT_RSP:
						this.timeoutMonitor.StopControlTimer();
						this.logger.Information(string.Format(ResourceDecryptor.GetResourceString(8072), HexConverter.MemoryToHex(buffer.GetHeader())));
						// Byte 3 of the header carries the select status checked by
						// HandleSelectResponse.
						this.HandleSelectResponse(buffer.GetHeader().Span[3]);
						break;
					case ControlMessageType.DESELECT_REQ:
						this.logger.Information(string.Format(ResourceDecryptor.GetResourceString(8120), HexConverter.MemoryToHex(buffer.GetHeader())));
						// A deselect request returns the link to NOT_SELECTED before the response
						// is written.
						this.ChangeState(ConnectionState.NOT_SELECTED);
						this.writer.WriteControlMessage(systemBytes, 0, ControlMessageType.DESELECT_RSP, 255, 255);
						break;
					case ControlMessageType.LINKTEST_REQ:
						this.logger.Information(string.Format(ResourceDecryptor.GetResourceString(8172), HexConverter.MemoryToHex(buffer.GetHeader())));
						this.writer.WriteControlMessage(systemBytes, 0, ControlMessageType.LINKTEST_RSP, 255, 255);
						break;
					case ControlMessageType.LINKTEST_RSP:
						this.timeoutMonitor.StopControlTimer();
						this.logger.Information(string.Format(ResourceDecryptor.GetResourceString(8224), HexConverter.MemoryToHex(buffer.GetHeader())));
						break;
					case ControlMessageType.REJECT_REQ:
						this.logger.Information(string.Format(ResourceDecryptor.GetResourceString(8276), HexConverter.MemoryToHex(buffer.GetHeader())));
						break;
					case ControlMessageType.SEPARATE_REQ:
						this.logger.Information(string.Format(ResourceDecryptor.GetResourceString(8324), HexConverter.MemoryToHex(buffer.GetHeader())));
						// OnDisconnect runs here with syncRoot held, including its two-second
						// wait, so other control handling waits until it finishes.
						this.OnDisconnect(ResourceDecryptor.GetResourceString(8376));
						break;
					}
				}
				return;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void OnMessageReceived(SECSMessage message)
		{
			// The format result is only stored on the message; the message is processed whether or
			// not it passes.
			message.FormatOK = FormatCheckMrg.CheckMsgFormat(this.library, message);
			this.logger.Warning(string.Format(ResourceDecryptor.GetResourceString(8398), message));
			try
			{
				// An even function marks a reply, which is matched against pending primaries; an
				// odd function is a new primary.
				if (message.Function % 2 == 0)
				{
					SECSMessage primary = null;
					bool pending;
					lock (this.pendingLock)
					{
						// Lookup and removal use separate lock sections; the timeout monitor stops
						// tracking the primary between them.
						pending = this.pendingReplies.TryGetValue(message.SystemBytes, out primary);
					}
					if (pending)
					{
						this.timeoutMonitor.UntrackMessage(primary);
						lock (this.pendingLock)
						{
							this.pendingReplies.Remove(message.SystemBytes);
						}
						SECSTransaction transaction = primary.Transaction;
						transaction.Secondary = message;
						transaction.ReplyTime = DateTime.Now;
						// Example: enqueued at 0 ms, sent at 300 ms and answered at 900 ms gives a
						// queue time of 300 and a reply time of 600, which is logged because it
						// exceeds 500.
						TimeSpan queueTime = transaction.SendTime - transaction.EnqueueTime;
						TimeSpan replyTime = transaction.ReplyTime - transaction.SendTime;
						if (replyTime.TotalMilliseconds > 500.0 || queueTime.TotalMilliseconds > 500.0)
						{
							this.logger.Debug(string.Format(ResourceDecryptor.GetResourceString(8422), primary.SystemBytes, queueTime.TotalMilliseconds, replyTime.TotalMilliseconds));
						}
						// A sender waiting on the reply event takes precedence, and no callback is
						// raised for it. Otherwise a reply with stream and function both at least
						// 1 is a normal secondary, and one with stream or function 0 is reported
						// as an abort.
						if (transaction.GetReplyEvent() != null)
						{
							transaction.GetReplyEvent().Set();
						}
						else if (message.Stream >= 1 && message.Function >= 1)
						{
							this.RaiseSecondaryReceived(message, primary);
						}
						else
						{
							this.RaiseAbortReceived(primary, message);
						}
					}
					else
					{
						// A reply with no matching primary, for example one that arrived after its
						// T3 expired, is reported as unknown.
						this.RaiseUnknownReceived(message);
					}
				}
				else
				{
					this.RaisePrimaryReceived(message);
				}
			}
			catch (Exception ex)
			{
				this.logger.Error(ResourceDecryptor.GetResourceString(8540), ex);
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void RaiseSecondaryReceived(SECSMessage reply, SECSMessage primary)
		{
			if (this.eventCallback != null)
			{
				// The secondary is attached to the sender's own transaction, so handlers see both
				// halves.
				SECSTransaction transaction = primary.Transaction;
				transaction.Secondary = reply;
				this.eventCallback(SECSEventType.SecondaryRcvd, transaction, SECSErrors.None, SecsErrorMessages.GetMessage(SECSErrors.None));
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void RaisePrimaryReceived(SECSMessage message)
		{
			if (this.eventCallback != null)
			{
				// A new transaction is built per incoming primary; its system bytes and W-bit tell
				// the handler whether and how to reply.
				SECSTransaction transaction = new SECSTransaction
				{
					Primary = message,
					SystemBytes = message.SystemBytes,
					Secondary = null,
					ExpectReply = message.WBit,
					DeviceID = message.GetDeviceId()
				};
				this.eventCallback(SECSEventType.PrimaryRcvd, transaction, SECSErrors.None, SecsErrorMessages.GetMessage(SECSErrors.None));
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void RaiseAbortReceived(SECSMessage primary, SECSMessage reply)
		{
			// The reply is attached even when no handler is registered.
			SECSTransaction transaction = primary.Transaction;
			transaction.Secondary = reply;
			if (this.eventCallback != null)
			{
				this.eventCallback(SECSEventType.Error, transaction, SECSErrors.RcvdAbortMessage, SecsErrorMessages.GetMessage(SECSErrors.RcvdAbortMessage));
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void RaiseUnknownReceived(SECSMessage message)
		{
			// An unknown reply has no primary; only the received message is carried.
			SECSTransaction transaction = new SECSTransaction
			{
				Primary = null,
				Secondary = message
			};
			if (this.eventCallback != null)
			{
				this.eventCallback(SECSEventType.Error, transaction, SECSErrors.RcvdUnknownMessage, SecsErrorMessages.GetMessage(SECSErrors.RcvdUnknownMessage));
			}
		}

		/// <summary>
		/// Multicast handler list, changed only through the compare-and-swap loops and read before
		/// each raise.
		/// </summary>
		private SecsEventCallback eventCallback;

		/// <summary>
		/// Supplies system bytes for data messages whose IsGenSysBytes flag is set.
		/// </summary>
		private IdGenerator idGenerator;

		private object syncRoot;

		private HSMSParameters parameters;

		private SecsSocketConnection socketConnection;

		private SecsMessageProcessor messageProcessor;

		private SecsReceiver receiver;

		private MessageWriter writer;

		private TransactionTimeoutMonitor timeoutMonitor;

		private TcpClient tcpClient;

		private BinaryReader reader;

		private BinaryWriter binaryWriter;

		private ConnectionSettings settings;

		private object pendingLock;

		/// <summary>
		/// Maps system bytes to primaries waiting for a reply, always accessed under pendingLock.
		/// </summary>
		private Dictionary<long, SECSMessage> pendingReplies;

		/// <summary>
		/// Changed only through ChangeState, which keeps previousState one step behind.
		/// </summary>
		private ConnectionState currentState;

		private ConnectionState previousState;

		/// <summary>
		/// Next system bytes for control messages, running from 2130706432 and wrapping after
		/// 4294967295.
		/// </summary>
		private long controlSystemBytes;

		private long sessionId;

		private Logger logger;

		private string name;

		/// <summary>
		/// Message definitions used by the format check on every received data message.
		/// </summary>
		private SECSLibrary library;
	}
}
