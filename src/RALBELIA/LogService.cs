/*
 * Stores each LogMessage in Messages, then raises NewLogMessage with it, then notifies a change to
 * "Messages". The port helpers choose the message and type by whether problem is null: Info for
 * success, Error for a failed open and Warning for a failed close.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalreRia.LogService;

namespace RALBELIA
{
    public class LogService : Notifier, ILogService
    {
        public event Action<LogMessage> NewLogMessage;

        public IEnumerable<LogMessage> Messages { get; protected set; } = new List<LogMessage>();

        public void LogPortOpen(string portName, string problem = null)
        {
            if (problem == null)
                Log($"Открыт порт {portName}", LogLevels.Bus, LogTypes.Info);
            else
                Log($"Ошибка при попытке открыть порт {portName}: {problem}", LogLevels.Bus, LogTypes.Error);
        }


        public void LogPortClose(string portName, string problem = null)
        {
            if (problem == null)
                Log($"Закрыт порт {portName}", LogLevels.Bus, LogTypes.Info);
            else
                Log($"Ошибка при попытке закрыть порт {portName}: {problem}", LogLevels.Bus, LogTypes.Warning);
        }


        /// <summary>
        /// With only text given, the entry is recorded at LogLevels.All as an error. It is added to
        /// the list before the event fires, so handlers already see it in Messages.
        /// </summary>
        public void Log(string msg, LogLevels level = LogLevels.All, LogTypes type = LogTypes.Error)
        {
            var m = new LogMessage(msg, level, type);
            (Messages as List<LogMessage>).Add(m);
            NewLogMessage?.Invoke(m);
            Notify("Messages");
        }


    }
}
