using System;
using System.IO;
using System.IO.Ports;

namespace DalreRia
{
	/// <summary>
	/// Full port contract used by the buses, adding line settings and the baud-rate event.
	/// </summary>
	public interface ISerialPort : IMinimalSerialPort
	{
		SerialPortParity Parity { get; set; }
		SerialPortStopBits StopBits { get; set; }
		event Action BaudRateChanged;
		void Init(SerialPortParameters parameters);
		bool CanRead { get; }
		bool CanWrite { get; }
		Stream GetStream();
	}
}
