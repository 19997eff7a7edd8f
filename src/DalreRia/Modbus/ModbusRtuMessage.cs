/*
 * Models Modbus frames. ModbusMessage is a plain holder, while ModbusRTUMessage builds request
 * frames with Assemble and parses replies from a port with Receive. Both methods fill RawData with
 * the frame minus its checksum, and the CRC is computed over that. The function code picks the
 * layout: codes below 5 are reads, 5 and 6 are single writes, codes above 70 are exception
 * replies, and the rest are multi-writes.
 */
using System;
using System.Collections.Generic;
using DalreRia;
using DalreRia.Modbus;

//https://ipc2u.ru/articles/prosto-ob-slozhnom/modbus-rtu-v-poslednem-priblizhenii/
namespace DalreRia.Modbus
{
	public class ModbusMessage : Message
	{
		public byte Address;
		public ModbusFunctions Function;
		public byte ErrorCode;
		public byte[] Data;
		public ushort Length;

		public ModbusMessage(byte addr, ModbusFunctions func, ushort len = 1, byte[] data = null, byte err = 0x00)
		{
			Length = len;
			Address = addr;
			Function = func;
			Data = data;
			ErrorCode = err;
		}
	}

	public class ModbusRTUMessage : Message
	{
		public byte DeviceID;
		public ushort Address;
		public ModbusFunctions Function;
		public byte ErrorCode;
		public byte[] Data;
		public ushort BytesCount;
		public ushort CoilsCount;

		public ModbusRTUMessage() { }
		/// <summary>
		/// The flag count must be a multiple of eight, or FillListWithCoils throws. For example, 16
		/// flags give CoilsCount 16 and two data bytes.
		/// </summary>
		public ModbusRTUMessage(byte devID, ushort addr, bool[] data)
		{
			DeviceID = devID;
			Address = addr;
			Function = ModbusFunctions.WriteCoils;
			CoilsCount = (ushort)data.Length;
			Data = ModbusRTU.FillListWithCoils(data);
		}
		public ModbusRTUMessage(byte devID, ushort addr, int nCoils, byte[] data)
		{
			DeviceID = devID;
			Address = addr;
			Function = ModbusFunctions.WriteCoils;
			Data = data;
			CoilsCount = (ushort)nCoils;
		}
		public ModbusRTUMessage(byte devID, ushort addr, ModbusFunctions func, byte[] data)
		{
			DeviceID = devID;
			Address = addr;
			Function = func;
			Data = data;
		}
		public ModbusRTUMessage(byte devID, ushort addr, ModbusFunctions func, int bytes_cnt = 0)
		{
			DeviceID = devID;
			BytesCount = (ushort)bytes_cnt;
			Address = addr;
			Function = func;
		}

		public void Receive(ISerialPort port)
		{
			byte[] header = new byte[2];
			ModbusRTU.ReadAll(port, header, 2);
			RawData = new List<byte>() { header[0], header[1] };
			DeviceID = RawData[0];
			Function = (ModbusFunctions)RawData[1];
			// Read replies carry a byte count and then that many data bytes; for example, a count
			// of 4 is two registers.
			if ((byte)Function < 5)
			{
				BytesCount = (byte)port.ReadByte();
				RawData.Add((byte)BytesCount);
				Data = new byte[BytesCount];
				ModbusRTU.ReadAll(port, Data, BytesCount);
				RawData.AddRange(Data);
			}
			else if ((byte)Function > 70)
			{
				// Exception replies carry a single error code byte, and Data stays null;
				// ModbusRTU.Transact turns that null into an empty list.
				ErrorCode = (byte)port.ReadByte();
				RawData.Add(ErrorCode);
			}
			else
			{
				// Write replies echo four bytes: the start address, then either the written value
				// (codes 5 and 6) or the quantity.
				byte[] body = new byte[4];
				ModbusRTU.ReadAll(port, body, 4);
				RawData.AddRange(body);
				if ((byte)Function < 7)
				{
					Address = ModbusRTU.ByteTo16(body[0], body[1]);
					Data = new byte[] { body[2], body[3] };
				}
				else
				{
					Address = ModbusRTU.ByteTo16(body[0], body[1]);
					if (Function == ModbusFunctions.WriteCoils)
					{ CoilsCount = ModbusRTU.ByteTo16(body[2], body[3]); }
					else
					{ BytesCount = ModbusRTU.ByteTo16(body[2], body[3]); }
					Data = new byte[0];
				}
			}
			CRCData = new byte[2];
			ModbusRTU.ReadAll(port, CRCData, 2);
			// The CRC arrives low byte first, so the two bytes are swapped when combined; for
			// example, 0x12 then 0x34 gives 0x3412.
			ushort receivedCrc = ModbusRTU.ByteTo16(CRCData[1], CRCData[0]);
			IsCrcOk = CRC.Crc16(RawData.ToArray()) == receivedCrc;
		}

		public List<byte> Assemble(CRCTypes CrcAlgorithm = CRCTypes.CRC16)
		{
			RawData = new List<byte>();
			RawData.Add(DeviceID);
			RawData.Add((byte)Function);
			// Htons16 swaps the bytes, and GetBytes then writes them low byte first on
			// little-endian hosts, so 0x0102 goes out as 01 02.
			RawData.AddRange(BitConverter.GetBytes(ModbusRTU.Htons16(Address)));
			if ((byte)Function < 5)
			{ RawData.AddRange(BitConverter.GetBytes(ModbusRTU.Htons16(BytesCount))); }
			else if ((byte)Function < 7)
			{ RawData.AddRange(Data); }
			else
			{
				// The quantity is the coil count for coil writes and Data.Length / 2 registers
				// otherwise; for example, 4 data bytes give a quantity of 2.
				RawData.AddRange(BitConverter.GetBytes(ModbusRTU.Htons16((ushort)(Function == ModbusFunctions.WriteCoils ? CoilsCount : Data.Length / 2))));
				RawData.Add((byte)Data.Length);
				RawData.AddRange(Data);
			}
			List<byte> result = new List<byte>();
			result.AddRange(RawData);
			// The enum's zero value sends the frame without a checksum and clears CRCData.
			if (CrcAlgorithm == default(CRCTypes))
			{ CRCData = null; }
			else
			{
				ushort crc = 0;
				if (CrcAlgorithm == CRCTypes.CRC16) { crc = CRC.Crc16(RawData.ToArray()); }
				// The CRC is not swapped, so little-endian hosts send it low byte first, which is
				// the order Receive expects.
				CRCData = BitConverter.GetBytes(crc);
				result.AddRange(CRCData);
			}
			return result;
		}
	}
}
