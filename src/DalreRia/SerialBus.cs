/*
 * A serial-port bus built on the polling controller. A port is attached, opened on demand by
 * Connect (which the poll loop also calls), and torn down by Finish. CommDelay and CommInterDelay
 * are recomputed from the baud rate and pace each transaction in the subclasses.
 */
using System;
using System.IO.Ports;
using System.Runtime.CompilerServices;

namespace DalreRia
{
	public abstract class SerialBus : PollingController
	{
		public int CommDelay { get; private set; } = 2;
		public int CommInterDelay { get; private set; } = 25;
		protected ISerialPort Port;
		private bool portWasAttemptedToOpen;

		public SerialBus(string name, LogService.ILogService log = null, int mutexOperationWaitMs = 1000, int MutexPollEndWaitMs = 5000, int interPollDelayMs = 100, int interActionsDelay = 10)
			: base(name, mutexOperationWaitMs, MutexPollEndWaitMs, log, interActionsDelay, interPollDelayMs)
		{ }

		protected override void Log(string msg, LogService.LogTypes type = LogService.LogTypes.Error, LogService.LogLevels messageLevel = LogService.LogLevels.Bus, [CallerMemberName] string callerName = "")
		{
			Logs?.Log("Error in Bus " + Name + "." + callerName + ": " + msg, messageLevel, type);
		}
		public string PortName { get { if (Port != null) { return Port.PortName; } else { return "<?>"; } } }
		public override bool IsConnected => Port != null && Port.IsOpen;
		public virtual bool AttachPort(ISerialPort port, int Bps, int readTimeout = 500, int writeTimeout = 500)
		{
			try
			{
				Finish(); //отключить опрос, закрыть прошлый порт
				Port = port;
				// The handler is subscribed before SetSpeed, so the delays match the new speed at
				// once.
				Port.BaudRateChanged += AdjustCommDelays;
				Port.SetSpeed(Bps);
				Port.WriteTimeout = writeTimeout;
				Port.ReadTimeout = readTimeout;
				return true;
			}
			catch (Exception e) { Log("Ошибка при присоединении порта: " + e.Message); return false; }
		}
		public void AdjustCommDelays()
		{
			// The delay is 3.5 characters of 11 bits each. At 9600 baud this gives 4 ms, and
			// CommInterDelay becomes 100 ms; above 38500 baud the result truncates to 0 and is
			// raised to 1.
			var dl = (int)((1000.0 / Port.BaudRate) * 11 * 3.5);
			CommDelay = dl > 0 ? dl : 1; CommInterDelay = CommDelay * 25;
		}
		public override bool Connect()
		{
			if (Port == null) { return false; }
			if (IsConnected) { return true; }
			try
			{
				Port.Open();
				Logs?.LogPortOpen(Port.PortName, null);
				portWasAttemptedToOpen = false;
			}
			catch (Exception e)
			{
				// Only the first failure after a success or a disconnect is logged, so the poll
				// loop retrying Connect logs it just once.
				if (!portWasAttemptedToOpen)
				{
					Logs?.LogPortOpen(Port.PortName, e.Message);
					portWasAttemptedToOpen = true;
				}
			}
			return IsConnected;
		}
		/// <summary>
		/// Отсоединить и отключить порт. Удалить его из шины. Остановить опрос. Удалить методы опроса
		/// </summary>
		/// <returns></returns>
		public virtual bool Finish()
		{
			// Unsubscribing first stops a detached port from changing this bus's delays.
			if (Port != null) { Port.BaudRateChanged -= AdjustCommDelays; }
			Stop();
			bool result = Disconnect(); Port = null;
			return result;
		}
		public override bool Disconnect()
		{
			if (Port == null) { return true; }
			try
			{
				portWasAttemptedToOpen = false;
				if (IsConnected)
				{ Port?.Close(); }
				// A close is logged even when the port was not open.
				Logs?.LogPortClose(Port.PortName, null);
			}
			catch (Exception e) { Logs?.LogPortClose(Port.PortName, e.Message); }
			return !IsConnected;
		}
	}
}
