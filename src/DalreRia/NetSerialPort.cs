/*
 * Wraps System.IO.Ports.SerialPort behind ISerialPort, with SerialPortParameters bundling the
 * settings passed to Init. Init must run, through the constructor or directly, before other
 * members are used, since most members go straight to the inner port. BaudRateChanged fires after
 * a speed change and after Open, so a bus can recompute its timing from BaudRate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.IO.Ports;
using System.IO;

namespace DalreRia
{
	/// <summary>
	/// A plain record of port settings; the defaults are 8 data bits and 500 ms timeouts.
	/// </summary>
	public class SerialPortParameters
	{
		public string PortName;
		public int BaudRate;
		public SerialPortParity Parity;
		public SerialPortStopBits StopBits;
		public int DataBits;
		public int WriteTimeout, ReadTimeout;
		public SerialPortParameters(string name, int baudRate, SerialPortParity parity, SerialPortStopBits stopBits, int dataBits = 8, int writeTimeout = 500, int readTimeout = 500)
		{
			PortName = name; BaudRate = baudRate; Parity = parity; StopBits = stopBits;
			DataBits = dataBits; WriteTimeout = writeTimeout; ReadTimeout = readTimeout;
		}
	}
	public class NetSerialPort : ISerialPort
	{
		protected SerialPort port;
		/// <summary>
		/// Existence and open state are checked first, so BaseStream is only reached on an open
		/// port and these return false on an uninitialized or closed one.
		/// </summary>
		public bool CanRead { get => port != null && port.IsOpen && port.BaseStream.CanRead; }
		public bool CanWrite { get => port != null && port.IsOpen && port.BaseStream.CanWrite; }
		public Stream GetStream() => port.BaseStream;
		public event Action BaudRateChanged;
		/// <summary>
		/// The enum casts are numeric, so the two enum types need matching values.
		/// </summary>
		public SerialPortParity Parity { get => (SerialPortParity)port.Parity; set => port.Parity = (System.IO.Ports.Parity)value; }
		public SerialPortStopBits StopBits { get => (SerialPortStopBits)port.StopBits; set => port.StopBits = (System.IO.Ports.StopBits)value; }

		public string PortName => port.PortName;

		public int WriteTimeout { get => port.WriteTimeout; set => port.WriteTimeout = value; }
		public int ReadTimeout { get => port.ReadTimeout; set => port.ReadTimeout = value; }
		public bool IsOpen => port.IsOpen;
		public int BytesToRead => port.BytesToRead;
		public int BaudRate => port.BaudRate;
		public string NewLine { get => port.NewLine; set => port.NewLine = value; }
		/// <summary>
		/// Lists the port names the operating system reports at the moment of the call.
		/// </summary>
		public static List<string> ComNames => SerialPort.GetPortNames().ToList();

		public NetSerialPort() { }
		public NetSerialPort(string name, int baudRate, SerialPortParity parity, SerialPortStopBits stopBits, int dataBits = 8, int writeTimeout = 500, int readTimeout = 500)
		{ Init(name, baudRate, parity, stopBits, dataBits, writeTimeout, readTimeout); }
		public void Init(SerialPortParameters p) => Init(p.PortName, p.BaudRate, p.Parity, p.StopBits, p.DataBits, p.WriteTimeout, p.ReadTimeout);
		public void Init(string name, int baudRate, SerialPortParity parity, SerialPortStopBits stopBits, int dataBits = 8, int writeTimeout = 500, int readTimeout = 500)
		{
			// Each Init creates a new SerialPort object and replaces the one held before.
			port = new SerialPort(name, baudRate, (System.IO.Ports.Parity)parity, dataBits, (System.IO.Ports.StopBits)stopBits);
			// SetSpeed is used so that BaudRateChanged fires for any handler already attached.
			SetSpeed(baudRate);
			port.WriteTimeout = writeTimeout;
			port.ReadTimeout = readTimeout;
		}
		public void SetSpeed(int baudRate)
		{
			port.BaudRate = baudRate;
			BaudRateChanged?.Invoke();
		}
		public void Open()
		{
			port.Open();
			// Raised only after Open succeeds; if Open throws, no event fires.
			BaudRateChanged?.Invoke();
		}
		public void Close() => port.Close();
		public void DiscardOutBuffer() => port.DiscardOutBuffer();
		public void DiscardInBuffer() => port.DiscardInBuffer();
		/// <summary>
		/// Returns the number of bytes that arrived, which may be fewer than length;
		/// ModbusRTU.ReadAll loops on this call.
		/// </summary>
		public int Read(byte[] buffer, int start, int length) => port.Read(buffer, start, length);
		public int ReadByte() => port.ReadByte();
		public string ReadLine() => port.ReadLine();
		public void Write(string s) => port.Write(s);
		public int ReadChar() => port.ReadChar();
		public void Write(byte[] buffer, int start, int length) => port.Write(buffer, start, length);
		public void Write(byte[] buffer) => port.Write(buffer, 0, buffer.Length);
		public void WriteLine(string s) => port.WriteLine(s);

		/// <summary>
		/// The returned task carries the write's exception to the caller.
		/// </summary>
		public Task WriteAsync(byte[] buffer, int start, int length) => Task.Run(() => { port.Write(buffer, start, length); });
	}
}
