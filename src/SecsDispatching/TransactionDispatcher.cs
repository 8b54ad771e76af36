/*
 * Turns SECS messages received or sent on a serial connection, along with errors, into event
 * records, queues them, and delivers them on a background thread that logs each one and then calls
 * the subscribed handlers. A received reply is matched to its outstanding request by system bytes
 * through the pending-message table. AddPendingMessage fills that table, and a match or
 * RemovePendingMessage clears an entry. Producers enqueue under _eventLock while DoWork dequeues
 * under the same lock, and _pendingLock guards the pending table on its own.
 */
using System;
using System.Collections.Generic;
using BackgroundWorkers;
using Events;
using ResourceCrypto;
using SecsErrors;
using SecsFormatting;
using SecsSerialDriver;

namespace SecsDispatching
{
	internal class TransactionDispatcher : BackgroundTaskBase
	{
		/// <summary>
		/// Guards _eventQueue. HandleIncomingMessage takes _pendingLock while holding this lock, so
		/// any new code that needs both should take them in that order: event lock first, then
		/// pending lock.
		/// </summary>
		private object _eventLock;

		private object _pendingLock;

		private Queue<SecsEventArgs> _eventQueue;

		/// <summary>
		/// Keyed by the message's SystemBytes. A second request with the same system bytes replaces
		/// the first one.
		/// </summary>
		private Dictionary<long, Ralvelix.RenraTec.SECSMessage> _pendingMessages;

		private string _name;

		private SecsSerialConnection _connection;

		private SecsSerialConnection.SecsEventHandler _eventOccurred;

		/// <summary>
		/// Lock-free subscribe. The handler is combined into the current delegate, and the loop
		/// retries if CompareExchange finds that another thread changed the field in between, so
		/// concurrent subscriptions are not lost.
		/// </summary>
		public void AddEventOccurred(SecsSerialConnection.SecsEventHandler handler)
		{
			SecsSerialConnection.SecsEventHandler current = _eventOccurred;
			SecsSerialConnection.SecsEventHandler previous;
			do
			{
				previous = current;
				SecsSerialConnection.SecsEventHandler value = (SecsSerialConnection.SecsEventHandler)System.Delegate.Combine(previous, handler);
				current = System.Threading.Interlocked.CompareExchange(ref _eventOccurred, value, previous);
			}
			while ((object)current != previous);
		}

		/// <summary>
		/// Same retry loop as AddEventOccurred, using Delegate.Remove, so concurrent unsubscribes
		/// are not lost.
		/// </summary>
		public void RemoveEventOccurred(SecsSerialConnection.SecsEventHandler handler)
		{
			SecsSerialConnection.SecsEventHandler current = _eventOccurred;
			SecsSerialConnection.SecsEventHandler previous;
			do
			{
				previous = current;
				SecsSerialConnection.SecsEventHandler value = (SecsSerialConnection.SecsEventHandler)System.Delegate.Remove(previous, handler);
				current = System.Threading.Interlocked.CompareExchange(ref _eventOccurred, value, previous);
			}
			while ((object)current != previous);
		}

		internal TransactionDispatcher(string name, SecsSerialConnection connection)
		{
			_eventLock = new object();
			_pendingLock = new object();
			_eventQueue = new Queue<SecsEventArgs>();
			_pendingMessages = new Dictionary<long, Ralvelix.RenraTec.SECSMessage>();
			_name = name;
			_connection = connection;
		}

		public void AddPendingMessage(Ralvelix.RenraTec.SECSMessage message)
		{
			lock (_pendingLock)
			{
				// The indexer overwrites an existing key instead of throwing on a duplicate.
				_pendingMessages[message.SystemBytes] = message;
			}
		}

		public void RemovePendingMessage(Ralvelix.RenraTec.SECSMessage message)
		{
			lock (_pendingLock)
			{
				// Removing a request whose system bytes are not tracked does nothing.
				if (_pendingMessages.ContainsKey(message.SystemBytes))
				{
					try
					{
						_pendingMessages.Remove(message.SystemBytes);
					}
					catch (Exception)
					{
					}
				}
			}
		}

		protected override void DoWork()
		{
			while (IsRunning)
			{
				try
				{
					if (_eventQueue.Count > 0)
					{
						SecsEventArgs obj;
						lock (_eventLock)
						{
							obj = _eventQueue.Dequeue();
						}
						// Listeners run outside the lock, so one that waits on another thread
						// does not block the threads that queue events.
						RaiseEvent(obj);
					}
					else
					{
						// With an empty queue the thread sleeps 50 ms before polling again, so a
						// newly queued event can wait up to about that long.
						System.Threading.Thread.Sleep(50);
					}
				}
				catch (Exception ex)
				{
					// Exceptions from logging or from a handler are logged and the loop keeps
					// running, so one failing listener does not stop later deliveries.
					Logger.Error(ResourceDecryptor.GetResourceString(11476), ex);
				}
			}
		}

		public override string Name => _name + ResourceDecryptor.GetResourceString(11522);

		/// <summary>
		/// Logs the event by type, then passes its type, transaction, error and details to
		/// subscribers. The default branch covers Error and any other type, and it also logs
		/// whichever of the transaction's messages are present.
		/// </summary>
		private void RaiseEvent(SecsEventArgs args)
		{
			switch (args.EventType)
			{
			case Ralvelix.RenraTec.SECSEventType.PrimaryRcvd:
				Logger.Warning(string.Format(ResourceDecryptor.GetResourceString(8398), SecsFormatter.FormatMessage(args.Transaction.Primary)));
				break;
			case Ralvelix.RenraTec.SECSEventType.SecondaryRcvd:
				Logger.Warning(string.Format(ResourceDecryptor.GetResourceString(8398), SecsFormatter.FormatMessage(args.Transaction.Secondary)));
				break;
			case Ralvelix.RenraTec.SECSEventType.PrimarySent:
				Logger.Warning(string.Format(ResourceDecryptor.GetResourceString(11562), SecsFormatter.FormatMessage(args.Transaction.Primary)));
				break;
			case Ralvelix.RenraTec.SECSEventType.SecondarySent:
				Logger.Warning(string.Format(ResourceDecryptor.GetResourceString(11562), SecsFormatter.FormatMessage(args.Transaction.Secondary)));
				break;
			default:
				Logger.Error(string.Format(ResourceDecryptor.GetResourceString(11586), args.Error, args.Details));
				if (args.Transaction != null && args.Transaction.Primary != null)
				{
					Logger.Error(string.Format(ResourceDecryptor.GetResourceString(11672), SecsFormatter.FormatMessage(args.Transaction.Primary)));
				}
				if (args.Transaction != null && args.Transaction.Secondary != null)
				{
					Logger.Error(string.Format(ResourceDecryptor.GetResourceString(11672), SecsFormatter.FormatMessage(args.Transaction.Secondary)));
				}
				break;
			}
			// The null-conditional call skips delivery when there are no subscribers.
			_eventOccurred?.Invoke(args.EventType, args.Transaction, args.Error, args.Details);
		}

		internal void HandleIncomingMessage(Ralvelix.RenraTec.SECSMessage message)
		{
			// The format-check result is stored on the message before it is queued, so listeners
			// can read it.
			message.FormatOK = Ralvelix.RenraTec.FormatCheckMrg.CheckMsgFormat(_connection.Library, message);
			Logger.Warning(string.Format(ResourceDecryptor.GetResourceString(11740), message.Stream, message.Function, message.WBit ? ResourceDecryptor.GetResourceString(10956) : "", message.SystemBytes, message.ToString()));
			lock (_eventLock)
			{
				SecsEventArgs eventArgs = new SecsEventArgs();
				eventArgs.Error = Ralvelix.RenraTec.SECSErrors.None;
				eventArgs.Details = "";
				Ralvelix.RenraTec.SECSTransaction transaction = null;
				// In SECS-II, replies have even function numbers and primaries have odd ones.
				if (message.Function % 2 == 0)
				{
					Ralvelix.RenraTec.SECSMessage request;
					bool pending;
					lock (_pendingLock)
					{
						// The lookup and the later removal take the pending lock separately, and
						// the connection call runs between them without that lock held.
						pending = _pendingMessages.TryGetValue(message.SystemBytes, out request);
					}
					if (pending)
					{
						// The request is untracked and removed before the abort check, so an abort
						// reply also closes the pending request.
						_connection.UntrackPendingMessage(request);
						lock (_pendingLock)
						{
							_pendingMessages.Remove(message.SystemBytes);
						}
						// Function 0 is a SECS-II abort reply. For example, an S5F0 answering an
						// S5F1 closes that request and is reported as an Error with
						// RcvdAbortMessage.
						if (message.Stream < 1 || message.Function < 1)
						{
							transaction = request.Transaction;
							transaction.Secondary = message;
							eventArgs.EventType = Ralvelix.RenraTec.SECSEventType.Error;
							eventArgs.Error = Ralvelix.RenraTec.SECSErrors.RcvdAbortMessage;
							eventArgs.Details = SecsErrorMessages.GetMessage(Ralvelix.RenraTec.SECSErrors.RcvdAbortMessage);
							eventArgs.Transaction = transaction;
						}
						else
						{
							transaction = request.Transaction;
							transaction.Secondary = message;
							eventArgs.EventType = Ralvelix.RenraTec.SECSEventType.SecondaryRcvd;
							eventArgs.Transaction = transaction;
						}
					}
					else
					{
						// A reply with no matching request becomes an Error event whose
						// transaction has no primary.
						transaction = new Ralvelix.RenraTec.SECSTransaction();
						transaction.Primary = null;
						transaction.Secondary = message;
						eventArgs.EventType = Ralvelix.RenraTec.SECSEventType.Error;
						eventArgs.Error = Ralvelix.RenraTec.SECSErrors.RcvdUnknownMessage;
						eventArgs.Details = SecsErrorMessages.GetMessage(eventArgs.Error);
						eventArgs.Transaction = transaction;
					}
				}
				else
				{
					// A received primary starts a new transaction, and ExpectReply comes from the
					// message's W-bit.
					transaction = new Ralvelix.RenraTec.SECSTransaction();
					transaction.Primary = message;
					transaction.SystemBytes = message.SystemBytes;
					transaction.Secondary = null;
					transaction.ExpectReply = message.WBit;
					transaction.DeviceID = message.GetDeviceId();
					eventArgs.EventType = Ralvelix.RenraTec.SECSEventType.PrimaryRcvd;
					eventArgs.Transaction = transaction;
				}
				_eventQueue.Enqueue(eventArgs);
			}
		}

		/// <summary>
		/// Queues a sent-message event. For a primary, it first writes the device id, system bytes
		/// and W-bit onto the message's existing transaction, changing that transaction in place. A
		/// secondary's transaction is passed on unchanged.
		/// </summary>
		internal void EnqueueSent(bool isPrimary, Ralvelix.RenraTec.SECSMessage message)
		{
			lock (_eventLock)
			{
				SecsEventArgs eventArgs = new SecsEventArgs();
				eventArgs.Error = Ralvelix.RenraTec.SECSErrors.None;
				eventArgs.Details = "";
				eventArgs.Transaction = message.Transaction;
				if (isPrimary)
				{
					eventArgs.Transaction.DeviceID = message.GetDeviceId();
					eventArgs.Transaction.SystemBytes = message.SystemBytes;
					eventArgs.Transaction.ExpectReply = message.WBit;
					eventArgs.EventType = Ralvelix.RenraTec.SECSEventType.PrimarySent;
				}
				else
				{
					eventArgs.EventType = Ralvelix.RenraTec.SECSEventType.SecondarySent;
				}
				_eventQueue.Enqueue(eventArgs);
			}
		}

		internal void EnqueueError(Ralvelix.RenraTec.SECSErrors error, Ralvelix.RenraTec.SECSMessage message)
		{
			lock (_eventLock)
			{
				SecsEventArgs eventArgs = new SecsEventArgs();
				eventArgs.EventType = Ralvelix.RenraTec.SECSEventType.Error;
				eventArgs.Error = error;
				eventArgs.Details = SecsErrorMessages.GetMessage(error);
				// A null message gives an event with no transaction. RaiseEvent then logs only the
				// error line, and handlers still receive a null transaction.
				if (message != null)
				{
					eventArgs.Transaction = message.Transaction;
				}
				else
				{
					eventArgs.Transaction = null;
				}
				_eventQueue.Enqueue(eventArgs);
			}
		}

		/// <summary>
		/// Details are always looked up from the error code, the same way as in EnqueueError.
		/// </summary>
		internal void EnqueueEvent(Ralvelix.RenraTec.SECSEventType eventType, Ralvelix.RenraTec.SECSTransaction transaction, Ralvelix.RenraTec.SECSErrors error)
		{
			lock (_eventLock)
			{
				SecsEventArgs item = new SecsEventArgs
				{
					EventType = eventType,
					Error = error,
					Details = SecsErrorMessages.GetMessage(error),
					Transaction = transaction
				};
				_eventQueue.Enqueue(item);
			}
		}
	}
}
