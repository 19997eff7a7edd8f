/*
 * Base class for devices on an ASCII bus. It keeps the bus and the device address, derives its
 * state from the bus, and puts the bus name in its log lines.
 */
using System.Runtime.CompilerServices;
using DalreRia;

namespace DalreRia.Modbus
{
	public abstract class ASCIIBusDevice : Device
	{
		private ASCIIBus Bus;

		protected override void Log
			(string msg, LogService.LogTypes type = LogService.LogTypes.Error,
			LogService.LogLevels messageLevel = LogService.LogLevels.Bus, [CallerMemberName] string callerName = "")
		{ Logs?.Log("Error in Device " + Bus.Name + "::" + Name + "." + callerName + ": " + msg, messageLevel, type); }
		public override bool IsBusConnected => Bus != null && Bus.IsConnected;
		/// <summary>
		/// A device responds only while the port is open, the poll thread runs and errors stay at
		/// or below the threshold; with threshold 1, two errors make it unresponsive.
		/// </summary>
		public override bool IsResponding => IsBusConnected && Bus.IsPolling && !(ErrorsCount > ErrorCountThreshold);

		public ASCIIBusDevice(ASCIIBus bus, byte devAddress, string name = "") : base(name, null)
		{ Bus = bus; Address = devAddress; }
	}
}
