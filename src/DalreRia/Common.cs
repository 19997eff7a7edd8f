/*
 * Provides the Modbus RTU checksum, the shared device and serial-port contracts, and the serial
 * settings enums. Crc16 folds each byte of the buffer into a running 16-bit value, and callers put
 * the result on the wire. IMinimalSerialPort covers open, close, raw writes and buffer discards.
 * ISerialPort adds setup, speed changes and byte, char and line I/O. The parity and stop-bit enums
 * carry the settings that ISerialPort.Init takes.
 */
using System;
using System.IO;

namespace DalreRia
{
    /// <summary>
    /// Chooses whether a frame gets a checksum; None (0) appends nothing and CRC16 appends the
    /// result of CRC.Crc16.
    /// </summary>
    public enum CRCTypes
    {
        None = 0,
        CRC16 = 1,
    }

    /// <summary>
    /// Modbus RTU checksum: CRC-16 with start value 0xFFFF and the reflected polynomial 0xA001.
    /// The result goes on the wire low byte first.
    /// </summary>
    public static class CRC
    {
        public static ushort Crc16(byte[] data)
        {
            ushort crc = 0xFFFF;
            foreach (byte b in data)
            {
                // The byte is XORed into the low half, then eight shift-right steps apply the
                // polynomial whenever the bit shifted out is 1. The result depends on every byte,
                // in order.
                crc ^= b;
                for (int i = 0; i < 8; i++)
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
            }
            return crc;
        }
    }

    public interface IDevice
    {
        bool IsBusConnected { get; }
        bool IsResponding { get; }
        string Name { get; }
        int ErrorsCount { get; }
        int ErrorCountThreshold { get; }
        byte Address { get; }
    }

    public interface IMinimalSerialPort
    {
        /// <summary>
        /// The read, write and open state are exposed separately, so callers can check the port
        /// before using GetStream.
        /// </summary>
        bool CanRead { get; }
        bool CanWrite { get; }
        bool IsOpen { get; }
        int ReadTimeout { get; set; }
        int WriteTimeout { get; set; }
        void Close();
        Stream GetStream();
        void Open();
        void Write(byte[] buffer, int start, int length);
        System.Threading.Tasks.Task WriteAsync(byte[] buffer, int start, int length);
        void DiscardOutBuffer();
        void DiscardInBuffer();
        /// <summary>
        /// Raised when the port speed changes, so listeners can react without polling.
        /// </summary>
        event Action BaudRateChanged;
    }

    public interface ISerialPort : IMinimalSerialPort
    {
        /// <summary>
        /// If the optional arguments are left out, the port uses 8 data bits and 500 for both the
        /// write and the read timeout.
        /// </summary>
        void Init(string name, int baudRate, SerialPortParity parity, SerialPortStopBits stopBits, int dataBits = 8, int writeTimeout = 500, int readTimeout = 500);
        void Init(SerialPortParameters p);
        void SetSpeed(int baudRate);
        int Read(byte[] buffer, int start, int length);
        int ReadByte();
        int ReadChar();
        string ReadLine();
        void Write(string s);
        void Write(byte[] buffer);
        void WriteLine(string s);
        int BytesToRead { get; }
        string PortName { get; }
        string NewLine { get; set; }
        int BaudRate { get; }
        SerialPortParity Parity { get; set; }
        SerialPortStopBits StopBits { get; set; }
    }

    /// <summary>
    /// The numeric values are the same as those of System.IO.Ports.Parity, member for member.
    /// </summary>
    public enum SerialPortParity
    {
        None = 0,
        Odd = 1,
        Even = 2,
        Mark = 3,
        Space = 4,
    }

    /// <summary>
    /// The numeric values are the same as those of System.IO.Ports.StopBits, member for member.
    /// </summary>
    public enum SerialPortStopBits
    {
        None = 0,
        One = 1,
        Two = 2,
        OnePointFive = 3,
    }
}
