/*
 * Tracks sent messages that await a reply, plus a set of protocol timers, and reports each one
 * whose limit has passed to registered callbacks. Callers record start times with TrackMessage and
 * the Start*Timer methods, and cancel them with UntrackMessage and the Stop*Timer methods. A
 * background loop runs every half second and compares elapsed seconds against the limits given to
 * the constructor. Expired entries are removed and queued as MessageContext items, and the same
 * loop then drains that queue into the handler. The concurrent collections are shared between
 * callers and the worker thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using BackgroundWorkers;
using Callbacks;
using Ralvelix.RenraTec;
using Messages;
using ResourceCrypto;
using SecsTimers;

namespace SecsTransactionTimeouts
{
	internal class TransactionTimeoutMonitor : BackgroundTaskBase
	{
		/// <summary>
		/// One record serves both collections: for a message it holds the message and its
		/// SystemBytes, and for a timer it holds the timer's numeric value and a null message.
		/// </summary>
		private class PendingEntry
		{
			public long SystemBytes;

			public SECSMessage Message;

			public DateTime Timestamp;
		}

		/// <summary>
		/// All five limits are in whole seconds, because the checks compare them against elapsed
		/// milliseconds divided by 1000.
		/// </summary>
		private readonly long replyTimeout;

		private readonly long controlTimeout;

		private readonly long notSelectedTimeout;

		private readonly long intercharacterTimeout;

		private readonly long linkTestInterval;

		private readonly string namePrefix;

		/// <summary>
		/// Keyed by SystemBytes, so tracking a second message with the same SystemBytes replaces
		/// the first entry and restarts its clock.
		/// </summary>
		private readonly ConcurrentDictionary<long, PendingEntry> pendingMessages;

		private readonly ConcurrentDictionary<TimerKind, PendingEntry> activeTimers;

		/// <summary>
		/// Filled only by the two check methods and drained by DoWork or ClearExpiredQueue.
		/// </summary>
		private readonly ConcurrentQueue<MessageContext> expiredQueue;

		private CallbackDelegates.ParameterHandler timedOutHandler;

		public override string Name
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return namePrefix + ResourceDecryptor.GetResourceString(8804);
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		protected override void DoWork()
		{
			// Each pass checks expiries first and then delivers them, so an entry that expires
			// during a pass is reported in that same pass.
			while (IsRunning)
			{
				try
				{
					CheckMessageTimeouts();
					CheckTimerTimeouts();
					while (expiredQueue.Count > 0)
					{
						if (expiredQueue.TryDequeue(out var result))
						{
							if (result.timer == TimerKind.T3 && result.message != null)
							{
								// Only reply timeouts carry a message; timer expiries are queued
								// with a null message.
								Logger.Debug(string.Format(ResourceDecryptor.GetResourceString(8820), result.message.SystemBytes));
							}
							// While the loop is running, queued expiries are dropped without
							// calling the handler if no handler is registered. The handler runs on
							// this worker thread, so a slow handler delays the next check.
							if (timedOutHandler != null && IsRunning)
							{
								timedOutHandler(result);
							}
						}
						else
						{
							Logger.Debug(string.Format(ResourceDecryptor.GetResourceString(8910), expiredQueue.Count));
						}
					}
				}
				catch (Exception exception)
				{
					// An exception is logged and the loop goes on after the sleep, so one failing
					// handler does not stop monitoring.
					Logger.Error(ResourceDecryptor.GetResourceString(9004), exception);
				}
				// The half-second sleep sets the resolution: an entry can be reported up to about
				// 0.5 s after its limit, plus the time the pass takes.
				Thread.Sleep(500);
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void StartTimer(TimerKind s)
		{
			try
			{
				PendingEntry entry = new PendingEntry();
				entry.SystemBytes = (int)s;
				entry.Message = null;
				entry.Timestamp = DateTime.Now;
				// Assigning by key means that starting a timer that is already running restarts
				// its clock rather than adding a second entry.
				activeTimers[s] = entry;
				Logger.Debug(string.Format(ResourceDecryptor.GetResourceString(9026), s));
			}
			catch (Exception exception)
			{
				Logger.Error(ResourceDecryptor.GetResourceString(9072), exception);
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void StopTimer(TimerKind s)
		{
			try
			{
				// The failure message is logged only when the key was seen but another thread
				// removed it first. Stopping a timer that is not running is not an error.
				if (activeTimers.ContainsKey(s) && !activeTimers.TryRemove(s, out var _))
				{
					Logger.Debug(string.Format(ResourceDecryptor.GetResourceString(9112), s));
				}
				Logger.Debug(string.Format(ResourceDecryptor.GetResourceString(9186), s));
			}
			catch (Exception exception)
			{
				Logger.Error(ResourceDecryptor.GetResourceString(9230), exception);
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public TransactionTimeoutMonitor(long replyTimeout, long controlTimeout, long notSelectedTimeout, long intercharacterTimeout, long linkTestInterval, string namePrefix)
		{
			pendingMessages = new ConcurrentDictionary<long, PendingEntry>();
			activeTimers = new ConcurrentDictionary<TimerKind, PendingEntry>();
			expiredQueue = new ConcurrentQueue<MessageContext>();
			this.replyTimeout = replyTimeout;
			this.controlTimeout = controlTimeout;
			this.notSelectedTimeout = notSelectedTimeout;
			this.intercharacterTimeout = intercharacterTimeout;
			this.linkTestInterval = linkTestInterval;
			this.namePrefix = namePrefix;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void AddTimedOutHandler(CallbackDelegates.ParameterHandler s)
		{
			CallbackDelegates.ParameterHandler current = timedOutHandler;
			CallbackDelegates.ParameterHandler previous;
			do
			{
				previous = current;
				CallbackDelegates.ParameterHandler value = (CallbackDelegates.ParameterHandler)Delegate.Combine(previous, s);
				// The compare-exchange loop adds the handler without a lock. If another thread
				// changed the delegate in between, the loop retries with the newer value, so no
				// registration is lost.
				current = Interlocked.CompareExchange(ref timedOutHandler, value, previous);
			}
			while (current != previous);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void RemoveTimedOutHandler(CallbackDelegates.ParameterHandler s)
		{
			CallbackDelegates.ParameterHandler current = timedOutHandler;
			CallbackDelegates.ParameterHandler previous;
			do
			{
				previous = current;
				// Removal follows the same retry pattern as adding.
				CallbackDelegates.ParameterHandler value = (CallbackDelegates.ParameterHandler)Delegate.Remove(previous, s);
				current = Interlocked.CompareExchange(ref timedOutHandler, value, previous);
			}
			while (current != previous);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void StartControlTimer()
		{
			StartTimer(TimerKind.T6);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void StartNotSelectedTimer()
		{
			StartTimer(TimerKind.T7);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void StartIntercharacterTimer()
		{
			StartTimer(TimerKind.T8);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void StartLinkTestTimer()
		{
			// A link test interval of zero or less disables this timer.
			if (linkTestInterval > 0)
			{
				StartTimer(TimerKind.LINKTEST);
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void TrackMessage(SECSMessage s)
		{
			if (s == null)
			{
				return;
			}
			try
			{
				PendingEntry value = new PendingEntry();
				value.SystemBytes = s.SystemBytes;
				value.Message = s;
				value.Timestamp = DateTime.Now;
				pendingMessages[value.SystemBytes] = value;
				Logger.Debug(string.Format(ResourceDecryptor.GetResourceString(9266), s.SystemBytes));
			}
			catch (Exception exception)
			{
				Logger.Error(ResourceDecryptor.GetResourceString(9342), exception);
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void StopControlTimer()
		{
			StopTimer(TimerKind.T6);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void StopNotSelectedTimer()
		{
			StopTimer(TimerKind.T7);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void StopIntercharacterTimer()
		{
			StopTimer(TimerKind.T8);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void StopLinkTestTimer()
		{
			StopTimer(TimerKind.LINKTEST);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void ClearExpiredQueue()
		{
			// Discards expiries that have not yet been delivered, so their handlers are never
			// called.
			while (expiredQueue.Count > 0)
			{
				try
				{
					expiredQueue.TryDequeue(out var _);
				}
				catch (Exception exception)
				{
					Logger.Error(ResourceDecryptor.GetResourceString(9384), exception);
				}
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void UntrackMessage(SECSMessage s)
		{
			if (s == null)
			{
				return;
			}
			try
			{
				if (pendingMessages.ContainsKey(s.SystemBytes) && !pendingMessages.TryRemove(s.SystemBytes, out var _))
				{
					Logger.Debug(string.Format(ResourceDecryptor.GetResourceString(9424), s.SystemBytes));
				}
				Logger.Debug(string.Format(ResourceDecryptor.GetResourceString(9526), s.SystemBytes));
			}
			catch (Exception exception)
			{
				Logger.Error(ResourceDecryptor.GetResourceString(9600), exception);
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void CheckMessageTimeouts()
		{
			try
			{
				// Keys are copied first so that entries can be removed while the list is walked.
				List<long> list = new List<long>();
				foreach (long key in pendingMessages.Keys)
				{
					list.Add(key);
				}
				for (int i = 0; i < list.Count; i++)
				{
					// An entry untracked by another thread since the copy is skipped.
					if (!pendingMessages.TryGetValue(list[i], out PendingEntry entry))
					{
						continue;
					}
					TimeSpan timeSpan = DateTime.Now - entry.Timestamp;
					double elapsedSeconds = timeSpan.TotalMilliseconds / 1000.0;
					// For example, with replyTimeout 45 and 45.3 s elapsed, the entry expires,
					// while 45.0 s does not, because the comparison is strictly greater than.
					if (elapsedSeconds > replyTimeout)
					{
						Logger.Debug(string.Format(ResourceDecryptor.GetResourceString(9640), elapsedSeconds, entry.SystemBytes));
						Logger.Information(string.Format(ResourceDecryptor.GetResourceString(9714), entry.SystemBytes));
						// The entry is removed before it is queued, so each tracked message times
						// out at most once.
						if (!pendingMessages.TryRemove(list[i], out var _))
						{
							Logger.Debug(string.Format(ResourceDecryptor.GetResourceString(9774), elapsedSeconds, entry.SystemBytes));
						}
						MessageContext item = new MessageContext { timer = TimerKind.T3, message = entry.Message };
						expiredQueue.Enqueue(item);
					}
				}
			}
			catch (Exception exception)
			{
				Logger.Error(ResourceDecryptor.GetResourceString(9876), exception);
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private void CheckTimerTimeouts()
		{
			try
			{
				List<TimerKind> list = new List<TimerKind>();
				foreach (TimerKind key in activeTimers.Keys)
				{
					list.Add(key);
				}
				for (int i = 0; i < list.Count; i++)
				{
					DateTime now = DateTime.Now;
					TimerKind kind = list[i];
					// Likewise a timer stopped since the copy.
					if (!activeTimers.TryGetValue(kind, out PendingEntry entry))
					{
						continue;
					}
					TimeSpan timeSpan = now - entry.Timestamp;
					double elapsedSeconds = timeSpan.TotalMilliseconds / 1000.0;
					// Each of the four known kinds is compared against its own limit. For example,
					// with controlTimeout 10, T6 expires once more than 10 s have passed since
					// StartControlTimer.
					if ((kind == TimerKind.T6 && elapsedSeconds > controlTimeout) || (kind == TimerKind.T7 && elapsedSeconds > notSelectedTimeout) || (kind == TimerKind.T8 && elapsedSeconds > intercharacterTimeout) || (kind == TimerKind.LINKTEST && elapsedSeconds > linkTestInterval))
					{
						Logger.Debug(string.Format(ResourceDecryptor.GetResourceString(9912), elapsedSeconds, kind));
						if (!activeTimers.TryRemove(kind, out var _))
						{
							Logger.Debug(string.Format(ResourceDecryptor.GetResourceString(9992), elapsedSeconds, kind));
						}
						// When the monitor is stopping, the expired timer is still removed but not
						// queued, and the rest of the keys are skipped.
						if (!IsRunning)
						{
							break;
						}
						MessageContext item = new MessageContext { timer = kind, message = null };
						expiredQueue.Enqueue(item);
					}
					else if (kind != TimerKind.T6 && kind != TimerKind.T7 && kind != TimerKind.T8 && kind != TimerKind.LINKTEST)
					{
						Logger.Debug(string.Format(ResourceDecryptor.GetResourceString(10106), kind, elapsedSeconds));
					}
				}
			}
			catch (Exception exception)
			{
				Logger.Error(ResourceDecryptor.GetResourceString(10162), exception);
			}
		}
	}
}
