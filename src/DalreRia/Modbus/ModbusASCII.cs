/*
 * A serial bus with the default timeouts and delays and no transactions of its own.
 */
using DalreRia;

namespace DalreRia.Modbus
{
	public class ModbusASCII : SerialBus
	{
		public ModbusASCII(string name, LogService.ILogService log = null) :
			base(name, log, 1000, 5000, 100, 10) { }
	}
}
