using System;
using System.Runtime.CompilerServices;

namespace DalreRia
{
	public abstract class Device : IDevice
	{
		public string Name { get; protected set; } = string.Empty;
		/// <summary>
		/// Количество ошибок при общении с устройством
		/// </summary>
		public int ErrorsCount { get; protected set; } = int.MaxValue;
		/// <summary>
		/// Количество ошибок, после которого прибор считается невключенным
		/// </summary>
		public int ErrorCountThreshold { get; set; } = 1;
		protected LogService.ILogService Logs;
		/// <summary>
		/// Последняя ошибка, возникшая при общении с прибором
		/// </summary>
		private Exception LastError;

		public Device(string name = "", LogService.ILogService log = null) { Name = name; Logs = log; }
		public abstract bool IsBusConnected { get; }
		public abstract bool IsResponding { get; }
		public byte Address { get; protected set; }
		protected void ClearErrorsCount() { LastError = null; ErrorsCount = 0; }
		public virtual void IncreaseErrorsCount(Exception exc)
		{ LastError = exc; if (ErrorsCount < int.MaxValue) { ErrorsCount++; } }
		protected virtual void Log
			(string msg, LogService.LogTypes type = LogService.LogTypes.Error,
			LogService.LogLevels msgLevel = LogService.LogLevels.Device, [CallerMemberName] string callerName = "")
		{ Logs?.Log("Error in Device " + Name + "." + callerName + ": " + msg, msgLevel, type); }
	}
}
