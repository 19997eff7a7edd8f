/*
 * Holds one log entry: its text, level and type, all set in the constructor. The setters are
 * protected, so only this class or a subclass can change them.
 */
using System;
using DalreRia.LogService;

namespace RALBELIA
{
    public class LogMessage : Notifier
    {
        public string Message { get; protected set; }
        public LogLevels Level { get; protected set; }
        public LogTypes Type { get; protected set; }

        public LogMessage(string msg, LogLevels level, LogTypes type) : base()
        {
            Message = msg;
            Type = type;
            Level = level;
        }
    }
}
