using System;
using System.Collections.Generic;
using System.Threading;
using System.Runtime.CompilerServices;

namespace DalreRia
{
	/// <summary>
	/// Runs registered actions one after another on a background thread, reconnecting before each
	/// action when needed.
	/// </summary>
	public abstract class PollingController
	{
		public string Name;
		/// <summary>
		/// Событие, возникающее при запуске актуального метода опроса. Загарсывает индекс метода
		/// </summary>
		public event Action<int> PollActionStarted;
		/// <summary>
		/// Событие, возникающее при  завершении запуска актуального метода опроса. Загарсывает индекс метода
		/// </summary>
		public event Action<int> PollActionFinished;
		private Thread pollThread;
		private bool doPoll;
		private List<Action> Actions;
		private AutoResetEvent PollThreadEnd = new AutoResetEvent(false);
		public bool IsPolling { get => pollThread != null && pollThread.IsAlive; }
		private int WAITENDMAX = 10000;
		/// <summary>
		/// Пауза перед каждой командой других методов из списка Actions
		/// </summary>
		private int InterActionDelay;
		/// <summary>
		/// Пауза между итерациями цикла. Значительно больше, чем между другими методами
		/// </summary>
		private int InterPollDelay;
		protected Mutex AccessMutex = new Mutex();
		protected int MUTEXWAIT = 5000;
		protected LogService.ILogService Logs;

		/// <param name="name"></param>
		/// <param name="mutexOperationWaitMs">Время ожидания доступа (мьютекса) во время опроса устройства</param>
		/// <param name="mutexPollEndWaitMs">Время ожидания освобождения мьютекса в конце цикла опроса</param>
		/// <param name="log"></param>
		/// <param name="inter_action_delay">Время паузы между пипами методов. Например, между операциями записи и чтения или во время опроса устройства</param>
		/// <param name="inter_poll_delay">Время паузы между циклами опроса устройства</param>
		public PollingController
			(string name, int mutexOperationWaitMs = 5000, int mutexPollEndWaitMs = 10000,
			LogService.ILogService log = null, int inter_action_delay = 10, int inter_poll_delay = 100)
		{
			Name = name; Logs = log; MUTEXWAIT = mutexOperationWaitMs; WAITENDMAX = mutexPollEndWaitMs;
			Actions = new List<Action>(); InterActionDelay = inter_action_delay; InterPollDelay = inter_poll_delay;
		}
		public void SetPollDelays(int? interPollDelay = null, int? interActionDelay = null)
		{
			if (interActionDelay != null) { InterActionDelay = interActionDelay.Value; }
			if (interPollDelay != null) { InterPollDelay = interPollDelay.Value; }
		}

		protected virtual void Log
			(string msg, LogService.LogTypes type = LogService.LogTypes.Error, LogService.LogLevels messageLevel = LogService.LogLevels.Bus, [CallerMemberName] string callerName = "")
		{
			Logs?.Log("Error in Polling Controller " + Name + "." + callerName + ":" + msg, messageLevel, type);
		}
		/// <summary>
		/// Actions can only be added while polling is stopped; the returned index is the one passed
		/// to the start and finish events, and null means nothing was added.
		/// </summary>
		public int? AddAction(Action action)
		{
			if (IsPolling) { return null; }
			Actions.Add(action);
			return Actions.Count - 1;
		}
		public abstract bool IsConnected { get; }
		public abstract bool Connect();
		public abstract bool Disconnect();
		public void Start()
		{
			if (IsPolling) { return; }
			// A finished thread is joined and dropped so that a new one can be started.
			if (pollThread != null && !pollThread.IsAlive)
			{ pollThread.Join(100); pollThread = null; }
			if (pollThread == null)
			{ doPoll = true; PollThreadEnd.Reset(); pollThread = new Thread(new ThreadStart(Poll)) { IsBackground = true }; pollThread.Start(); }
		}
		public void Stop()
		{
			if (pollThread == null || !doPoll) { return; }
			doPoll = false;
			if (!PollThreadEnd.WaitOne(WAITENDMAX))
			{
				Log("Превышение таймаута завершения потока опроса", LogService.LogTypes.Error, LogService.LogLevels.Bus, nameof(Stop));
				// Abort is used only when the loop has not signalled its end within WAITENDMAX
				// milliseconds.
				pollThread.Abort(); //из-за проблем производительности приходится делать так
			}
			pollThread.Join(100);
			pollThread = null;
		}
		protected void Poll()
		{
			int actIdx = 0;
			while (doPoll)
			{
				// Wraps to the first action.
				if (actIdx >= Actions.Count) { actIdx = 0; }
				PollActionStarted?.Invoke(actIdx);
				// If the connection fails, the index does not advance, so the same action is
				// retried after the delay.
				if (IsConnected || Connect())
				{
					// An action that throws, or an empty action list, ends the polling; the error is
					// logged.
					try { Actions[actIdx].Invoke(); }
					catch (Exception ex) { Log(ex.Message, LogService.LogTypes.Error, LogService.LogLevels.Bus, nameof(Poll)); break; }
					PollActionFinished?.Invoke(actIdx);
					actIdx++;
				}
				else { PollActionFinished?.Invoke(actIdx); }
				// The long pause follows only the last action of a round, e.g. three actions give
				// 10, 10, 100 ms with the defaults.
				if (doPoll) { Thread.Sleep(actIdx == Actions.Count ? InterPollDelay : InterActionDelay); }
			}
			PollThreadEnd.Set();
		}
	}
}
