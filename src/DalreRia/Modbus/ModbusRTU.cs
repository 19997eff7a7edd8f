using System;
using System.Threading;
using DalreRia;
using System.Collections.Generic;

namespace DalreRia.Modbus
{
	public class ModbusRTU : SerialBus
	{
		public ModbusRTU(string name, LogService.ILogService log = null, int mutexOperationWaitMs = 1000, int mutexPollEndWaitMs = 5000, int interPollDelayMs = 100, int interActionsDelay = 10) :
			base(name, log, mutexOperationWaitMs, mutexPollEndWaitMs, interPollDelayMs, interActionsDelay) { }
		/// <summary>
		/// Полезная функция, конвертирует два байта в 16-битное число в сетевом стандарте
		/// </summary>
		/// <param name="data"></param>
		/// <returns></returns>
		public static UInt16 Htons16(ushort data)
		{
			byte[] bytes = BitConverter.GetBytes(data);
			return ByteTo16(bytes[0], bytes[1]);
		}
		/// <summary>
		/// Полезная функция, конвертирует два байта в 16-битное число (с учётом сетевого стандарта modbus)
		/// </summary>
		/// <param name="High">старший байт</param>
		/// <param name="Low">младший байт</param>
		/// <returns></returns>
		public static UInt16 ByteTo16(byte High, byte Low) { return (UInt16)(Low + 256 * High); }
		/// <summary>
		/// Reads until count bytes are in, since a reply may arrive in pieces; the port's timeout
		/// ends a reply that stops short.
		/// </summary>
		public static void ReadAll(ISerialPort port, byte[] buffer, int count)
		{
			for (int got = 0; got < count; ) got += port.Read(buffer, got, count - got);
		}

		/// <summary>
		/// Returns a nonzero device error unchanged; otherwise it turns big-endian byte pairs into
		/// registers, e.g. 0x01 0x02 gives 0x0102.
		/// </summary>
		public static byte BytesToUint16s(byte req_result, List<byte> bytes, out List<UInt16> regs)
		{
			regs = new List<UInt16>();
			if (req_result != 0) { return req_result; } //ошибка
			//преобразуем полученные байты в регистры
			if ((bytes.Count % 2) != 0) { throw new WrongResponseException(); }
			for (int i = 0; i < bytes.Count / 2; i++) { regs.Add(ByteTo16(bytes[i * 2], bytes[(i * 2) + 1])); }
			return 0;
		}
		/// <summary>
		/// Packs flags eight per byte with the first flag in the lowest bit, e.g. true, false ×7 gives
		/// 0x01.
		/// </summary>
		public static byte[] FillListWithCoils(bool[] coils)
		{
			int elementIdx = 0;
			byte bitmask = 0x01;
			byte byteitem = 0x00;
			List<byte> registry = new List<byte>();
			if (coils.Length % 8 != 0)
			{ throw new ArgumentException("Количество элементов входного массива флагов должно быть кратно восьми."); }
			while (elementIdx < coils.Length)
			{
				byteitem |= (byte)((coils[elementIdx] ? 0xFF : 0x00) & bitmask);
				bitmask <<= 1;
				elementIdx++;
				if (bitmask == 0)
				{ registry.Add(byteitem); byteitem = 0x00; bitmask = 0x01; }
			}
			return registry.ToArray();
		}

		/// <summary>
		/// Retries only when an exception is thrown; a device error code is returned without
		/// retrying. After the last try the last exception is rethrown.
		/// </summary>
		public byte ModbusFunction(ModbusRTUMessage msg, ref List<byte> response, int numberOfTries = 3)
		{
			Exception e = null;
			byte result = 0xFF;
			int tryCount = 0;
			while (tryCount < numberOfTries)
			{
				try
				{ result = Transact(msg.Assemble().ToArray(), ref response); }
				catch (Exception ex) { e = ex; Thread.Sleep(20); tryCount++; continue; }
				break;
			}
			if (tryCount >= numberOfTries) { throw e; }
			return result;
		}
		public byte Transact(byte[] request, ref List<byte> data)
		{
			ModbusRTUMessage response = new ModbusRTUMessage();
			if (!AccessMutex.WaitOne(MUTEXWAIT))
			{ throw new MutexTimeoutException("Превышено время ожидания освобождения мьютекса"); }
			try
			{
				// The short pause keeps a silent gap before the next frame.
				Thread.Sleep(CommDelay);
				Port.DiscardInBuffer();
				Port.Write(request, 0, request.Length);
				Thread.Sleep(CommInterDelay);
				response.Receive(Port);
			}
			finally { AccessMutex.ReleaseMutex(); }
			// The CRC is checked after the mutex is released, so a bad frame does not hold the
			// bus.
			if (!response.IsCrcOk) { throw new CRCErrorException(); }
			data = response.Data == null ? new List<byte>() : new List<byte>(response.Data);
			return response.ErrorCode;
		}
		/// <summary>
		/// Reads a fixed number of raw bytes and reports any failure as false instead of throwing.
		/// </summary>
		public bool Transact(byte[] request, ref byte[] response, int nbytes)
		{
			if(!AccessMutex.WaitOne(MUTEXWAIT))
			{ throw new MutexTimeoutException("Превышено время ожидания освобождения мьютекса"); }
			try
			{
				Port.DiscardOutBuffer();
				Thread.Sleep(CommDelay);
				Port.DiscardInBuffer();
				Port.Write(request, 0, request.Length);
				Thread.Sleep(CommInterDelay);
				ReadAll(Port, response, nbytes);
				return true;
			}
			catch { return false; }
			finally { AccessMutex.ReleaseMutex(); }
		}
	}
}
