/*
 * Defines the logging contract: a general Log entry tagged with a level and a type, plus calls for
 * port open and close events. Both enums are byte-sized and leave gaps between their values.
 */
namespace DalreRia.LogService
{
    public interface ILogService
    {
        /// <summary>
        /// If not given, a message is logged at level All with type Error.
        /// </summary>
        void Log(string s, LogLevels level = LogLevels.All, LogTypes type = LogTypes.Error);
        void LogPortOpen(string portName, string problem = null);
        void LogPortClose(string portName, string problem = null);
    }

    public enum LogLevels : byte
    {
        All = 0,
        Bus = 5,
        Device = 10,
        HardwareAbstraction = 20,
        Controller = 30,
        App = 40,
    }

    public enum LogTypes : byte
    {
        Info = 0,
        Warning = 10,
        Error = 100,
    }
}
