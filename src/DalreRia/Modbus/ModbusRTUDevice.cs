/*
 * Gives device classes typed Modbus RTU reads and writes of coils, discrete inputs and registers
 * over a ModbusRTU bus, addressing each message it builds to the stored device address. Each
 * operation builds a ModbusRTUMessage and passes it to Bus.ModbusFunction. It checks the reply's
 * byte count or echo and returns the bus result code, where 0 means success and 0xFF means an
 * exception was caught. A rejected reply becomes a WrongResponseException, which the catch blocks
 * count through IncreaseErrorsCount and log. A request that returns without throwing resets the
 * count through ClearErrorsCount, whatever code it returned, and IsResponding compares that count
 * with ErrorCountThreshold.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using DalreRia;
using DalreRia.LogService;


namespace DalreRia.Modbus
{
    /// <summary>
    ///  Класс реализует протокол обмена с устройством по специализированному протоколу Modbus RTU
    /// </summary>
    public abstract class ModbusRTUDevice : Device, IModbusRTUDevice
    {
        /// <summary>
        /// Set once by the constructor; every request and the port name in the log messages come
        /// from it, and IsBusConnected reports false while it is null.
        /// </summary>
        private ModbusRTU Bus;
        /// <summary>
        /// Upper limit for one write of multiple coils; both ForceMultipleCoils overloads throw
        /// ArgumentException above it before the try block, so the caller gets the exception and
        /// the error count is unchanged.
        /// </summary>
        private const int MAX_WRITE_COILS_COUNT = 960;
        /// <summary>
        /// Upper limit on registers per WriteMultipleRegisters call and the default chunk size; a
        /// longer input throws ArgumentException outside the try block instead of becoming 0xFF.
        /// </summary>
        private const int MAX_WRITE_REGS_COUNT = 100;

        protected override void Log(string msg, LogTypes type = LogTypes.Error, LogLevels messageLevel = LogLevels.Bus, [CallerMemberName] string callerName = "")
        {
            // Prefixes the bus name, device name and calling member, so the port and address text
            // added by the catch blocks follows that prefix; nothing is written when no log
            // service was given.
            if (Logs != null) Logs.Log("Error in Device " + Bus.Name + "::" + Name + "." + callerName + ": " + msg, messageLevel, type);
        }

        /// <summary>
        /// Указывает, подключена ли шина, по которой производится обмен 
        /// </summary>
        public override bool IsBusConnected
        {
            get
            {
                return Bus != null && Bus.IsConnected;
            }
        }
        /// <summary>
        /// Флаг текущего опроса интерфейса
        /// </summary>
        public override bool IsResponding
        {
            get
            {
                // The device counts as responding only while the bus is connected and polling and
                // the failure counter has not passed ErrorCountThreshold.
                return IsBusConnected && Bus.IsPolling && ErrorsCount <= ErrorCountThreshold;
            }
        }

        /// <summary>
        /// Метод упаковывает массив бит в 16-и битное значение.
        /// </summary>
        /// <param name="bits">Массив бит</param>
        /// <returns>16-и битное значение</returns>
        public UInt16 PackBoolArray(bool[] bits)
        {
            if (bits.Length > 16)
                throw new ArgumentException("Can only fit 16 bits in a uint16");

            UInt16 n = 0;
            // Element i becomes bit i, so {true, false, true} gives 0b101 = 5, and an empty array
            // gives 0.
            for (int i = 0; i < bits.Length; i++)
                if (bits[i])
                    n = (ushort)(n | (1 << i));

            return n;
        }
        /// <summary>
        /// Метод распаковывает 16-и битное значение в массив бит
        /// </summary>
        /// <param name="v">16-и битное значение</param>
        /// <returns>Массив бит</returns>
        public bool[] UnpackBoolArray(UInt16 v, int hbit = 15, int lbit = 0)
        {
            // An invalid bit range yields null rather than an exception, so callers must check the
            // result.
            if (hbit > 15 || lbit < 0 || hbit < lbit)
                return null;
            bool[] d = new bool[hbit - lbit + 1];
            // Element 0 holds bit lbit: v = 0x0005 with hbit = 2 and lbit = 0 gives {true, false,
            // true}, and the defaults return all 16 bits, bit 0 first.
            for (int i = lbit; i <= hbit; i++)
                d[i - lbit] = ((v >> i) & 1) == 1;
            return d;
        }
        /// <summary>
        /// Конструктор класса
        /// </summary>
        /// <param name="bus">Шина по которой производится обмен</param>
        /// <param name="devAddress">Адрес устройства на шине Modbus</param>
        /// <param name="log">Объект класса протоколирования работы</param>
        /// <param name="name">Имя прибора</param>
        public ModbusRTUDevice(ModbusRTU bus, byte devAddress, ILogService log = null, string name = "") : base(name, log)
        {
            Bus = bus;
            // This address is put into every message the methods below build.
            Address = devAddress;
        }

        /// <summary>
        /// Takes regsData[0] as the high word and regsData[1] as the low word, laying their bytes
        /// out low to high for BitConverter, so on a little-endian machine {0x3F80, 0x0000} gives
        /// 1.0f; any count other than two returns -1 instead of throwing.
        /// </summary>
        public float TwoRegsToFloat(List<ushort> regsData)
        {
            if (regsData.Count == 2)
                return BitConverter.ToSingle(new byte[] { (byte)(regsData[1] & 0x00FF), (byte)((regsData[1] & 0xFF00) >> 8), (byte)(regsData[0] & 0x00FF), (byte)((regsData[0] & 0xFF00) >> 8) }, 0);
            else
                return -1;
        }
        protected byte ModbusReadCoils(UInt16 regAddr, UInt16 coilsCount, out List<Byte> value, Int32 numberOfTries = 3)
        {
            value = null;
            try
            {
                byte res = Bus.ModbusFunction(new ModbusRTUMessage(
                    Address, regAddr, ModbusFunctions.ReadCoils, coilsCount), ref value, numberOfTries);
                // A successful reply must hold exactly one byte per eight coils, rounded up: 10
                // coils need 2 bytes.
                if (res == 0 && value.Count != Math.Ceiling(coilsCount / 8.0))
                    throw new WrongResponseException("Полученн неверный ответ от устройства");
                ClearErrorsCount();
                return res;
            }
            catch (Exception ex)
            {
                // Any exception from the bus or from the length check above is counted, logged and
                // turned into 0xFF.
                IncreaseErrorsCount(ex);
                Log(String.Format("Устройство {0}.{1}.{2}: {3}", Bus.PortName, Address, MethodBase.GetCurrentMethod().Name, ex.Message));
                return 0xFF;
            }
        }
        /// <summary>
        /// Unpacks the packed bytes into one bool per coil, cut to coilsCount; on failure the list
        /// stays empty rather than null.
        /// </summary>
        protected byte ModbusReadCoils(UInt16 address, UInt16 coilsCount, out List<bool> value, Int32 numberOfTries = 3)
        {
            value = new List<bool>();
            List<byte> readedData;
            byte result = ModbusReadCoils(address, coilsCount, out readedData, numberOfTries);
            if (result == 0)
                FillCoilsList(ref value, readedData, coilsCount);
            return result;
        }
        protected byte ModbusReadCoil(UInt16 regAddr, out bool value, Int32 numberOfTries = 3)
        {
            byte result = ModbusReadCoils(regAddr, 1, out List<bool> values, numberOfTries);
            // True only when the read succeeded, returned exactly one coil and that coil is on.
            value = (result == 0) && (values.Count == 1) && values[0];
            // A nonzero bus code passes through, while a success that did not yield exactly one
            // coil is reported as 0xFF.
            return (result != 0) || (values.Count == 1) ? result : (byte)0xFF;
        }
        protected byte ModbusReadDiscreteInputs(UInt16 regAddr, UInt16 inputsCount, out List<Byte> value)
        {
            value = new List<Byte>();
            try
            {
                byte res = Bus.ModbusFunction(new ModbusRTUMessage(
                    Address, regAddr, ModbusFunctions.ReadDiscreteInputs, inputsCount), ref value, 3);
                // Unlike the coil read, the reply is only required to be non-empty, not to have
                // the exact byte count, and three tries are always used.
                if (res == 0 && value.Count == 0)
                    throw new WrongResponseException("Полученн неверный ответ от устройства");
                ClearErrorsCount();
                return res;
            }
            catch (Exception ex)
            {
                IncreaseErrorsCount(ex);
                Log(string.Format("Устройство {0}.{1}.{2}: {3}", Bus.PortName, Address, MethodBase.GetCurrentMethod().Name, ex.Message));
                return 0xFF;
            }
        }
        /// <summary>
        /// Same unpacking as the coil overload, applied to the discrete input bytes.
        /// </summary>
        protected byte ModbusReadDiscreteInputs(UInt16 regAddr, UInt16 inputsCount, out List<Boolean> value)
        {
            value = new List<bool>();
            var res = ModbusReadDiscreteInputs(regAddr, inputsCount, out List<Byte> coils);
            if (res == 0)
                FillCoilsList(ref value, coils, inputsCount);
            return res;
        }

        protected byte ModbusReadHoldingRegister(UInt16 address, out UInt16 value)
        {
            value = 0;
            try
            {
                var result = RetvOneReg(address, out List<Byte> rData, ModbusFunctions.ReadHoldingRegisters);
                // RetvOneReg has already required exactly two bytes when the result is 0, so both
                // indexes exist; otherwise value stays 0.
                value = result == 0 ? ModbusRTU.ByteTo16(rData[0], rData[1]) : (UInt16)0;
                return result;
            }
            catch (Exception ex)
            {
                // RetvOneReg has no catch of its own, so its length-check exception and bus
                // exceptions are counted here.
                IncreaseErrorsCount(ex);
                Log(string.Format("Устройство {0}.{1}.{2}: {3}", Bus.PortName, Address, MethodBase.GetCurrentMethod().Name, ex.Message));
                return 0xFF;
            }
        }
        /// <summary>
        /// Returns the two raw reply bytes of the register; value is null after a caught exception.
        /// </summary>
        protected byte ModbusReadHoldingRegister(UInt16 address, out List<Byte> value)
        {
            try
            {
                return RetvOneReg(address, out value, ModbusFunctions.ReadHoldingRegisters);
            }
            catch (Exception ex)
            {
                IncreaseErrorsCount(ex);
                Log(string.Format("Устройство {0}.{1}.{2}: {3}", Bus.PortName, Address, MethodBase.GetCurrentMethod().Name, ex.Message));
                value = null;
                return 0xFF;
            }
        }
        protected byte ModbusReadHoldingRegisters(UInt16 regAddr, UInt16 regsCount, out List<UInt16> value, Int32 MaxRegsAtATime = 8)
        {
            try
            {
                // Reads in chunks through RetvManyRegs, then passes its result code and raw bytes
                // to ModbusRTU.BytesToUint16s, whose return becomes this method's result; a
                // MaxRegsAtATime of 0 asks for all registers in one request.
                return ModbusRTU.BytesToUint16s(RetvManyRegs(regAddr, regsCount, out List<Byte> rData, ModbusFunctions.ReadHoldingRegisters, MaxRegsAtATime), rData, out value);
            }
            catch (Exception ex)
            {
                IncreaseErrorsCount(ex);
                Log(string.Format("Устройство {0}.{1}.{2}: {3}", Bus.PortName, Address, MethodBase.GetCurrentMethod().Name, ex.Message));
                value = null;
                return 0xFF;
            }

        }
        /// <summary>
        /// Same chunked read as the UInt16 overload but returns the raw bytes, two per register.
        /// </summary>
        protected byte ModbusReadHoldingRegisters(UInt16 regAddr, UInt16 regsCount, out List<Byte> value, Int32 MaxRegsAtATime = 8)
        {
            try
            {
                return RetvManyRegs(regAddr, regsCount, out value, ModbusFunctions.ReadHoldingRegisters, MaxRegsAtATime);
            }
            catch (Exception ex)
            {
                IncreaseErrorsCount(ex);
                Log(string.Format("Устройство {0}.{1}.{2}: {3}", Bus.PortName, Address, MethodBase.GetCurrentMethod().Name, ex.Message));
                value = null;
                return 0xFF;
            }
        }
        protected byte ModbusReadInputRegister(UInt16 address, out UInt16 value)
        {
            value = 0;
            try
            {
                byte result = RetvOneReg(address, out List<Byte> rData, ModbusFunctions.ReadInputRegisters);
                // On a nonzero bus code value keeps its initial 0.
                if (result == 0)
                    value = ModbusRTU.ByteTo16(rData[0], rData[1]);
                return result;
            }
            catch (Exception ex)
            {
                IncreaseErrorsCount(ex);
                Log(string.Format("Устройство {0}.{1}.{2}: {3}", Bus.PortName, Address, MethodBase.GetCurrentMethod().Name, ex.Message));
                return 0xFF;
            }
        }
        /// <summary>
        /// Raw two-byte form of the input register read; data is null after a caught exception.
        /// </summary>
        protected byte ModbusReadInputRegister(UInt16 address, out List<Byte> data)
        {
            try
            {
                return RetvOneReg(address, out data, ModbusFunctions.ReadInputRegisters);
            }
            catch (Exception ex)
            {
                IncreaseErrorsCount(ex);
                Log(string.Format("Устройство {0}.{1}.{2}: {3}", Bus.PortName, Address, MethodBase.GetCurrentMethod().Name, ex.Message));
                data = null;
                return 0xFF;
            }
        }
        protected byte ModbusReadInputRegisters(UInt16 address, UInt16 regsCount, out List<UInt16> value, Int32 MaxRegsAtATime = 8)
        {
            try
            {
                // Input register counterpart of the chunked holding register read, with the same
                // conversion through BytesToUint16s.
                return ModbusRTU.BytesToUint16s(RetvManyRegs(address, regsCount, out List<Byte> data, ModbusFunctions.ReadInputRegisters, MaxRegsAtATime), data, out value);
            }
            catch (Exception ex)
            {
                IncreaseErrorsCount(ex);
                Log(string.Format("Устройство {0}.{1}.{2}: {3}", Bus.PortName, Address, MethodBase.GetCurrentMethod().Name, ex.Message));
                value = null;
                return 0xFF;
            }
        }
        protected byte ModbusReadInputRegisters(UInt16 address, UInt16 regsCount, out List<Byte> value, Int32 MaxRegsAtATime = 8)
        {
            try
            {
                // Raw-byte form of the chunked input register read.
                return RetvManyRegs(address, regsCount, out value, ModbusFunctions.ReadInputRegisters, MaxRegsAtATime);
            }
            catch (Exception ex)
            {
                IncreaseErrorsCount(ex);
                Log(string.Format("Устройство {0}.{1}.{2}: {3}", Bus.PortName, Address, MethodBase.GetCurrentMethod().Name, ex.Message));
                value = null;
                return 0xFF;
            }

        }

        protected byte ModbusWriteRegister(UInt16 regAddr, UInt16 value)
        {
            List<byte> noUse = new List<byte>();
            try
            {
                // The value passes through ModbusRTU.Htons16 before BitConverter.GetBytes produces
                // the two data bytes sent.
                byte res = Bus.ModbusFunction(new ModbusRTUMessage(
                    Address, regAddr, ModbusFunctions.WriteRegister, BitConverter.GetBytes(ModbusRTU.Htons16(value))), ref noUse, 3);
                // The device must echo the written value; a mismatch throws and therefore ends as
                // 0xFF.
                if (res == 0 && value != ModbusRTU.ByteTo16(noUse[0], noUse[1]))
                    throw new WrongResponseException("Полученн неверный ответ от устройства");
                ClearErrorsCount();
                return res;
            }
            catch (Exception ex)
            {
                IncreaseErrorsCount(ex);
                Log(String.Format("Устройство {0}.{1}.{2}: {3}", Bus.PortName, Address, MethodBase.GetCurrentMethod().Name, ex.Message));
                return 0xFF;
            }
        }
        /// <summary>
        /// Writes each entry as a separate single-register request in dictionary order and collects
        /// failed addresses with their codes; with stopOnError the first failure ends the loop, and
        /// an empty result means every write returned 0.
        /// </summary>
        protected Dictionary<UInt16, byte> ModbusWriteRegisters(Dictionary<UInt16, UInt16> values, bool stopOnError = true)
        {
            Dictionary<UInt16, byte> badRegs = new Dictionary<ushort, byte>();
            foreach (UInt16 toSendAddr in values.Keys)
            {
                var writeRes = ModbusWriteRegister(toSendAddr, values[toSendAddr]);
                if (writeRes != 0)
                {
                    badRegs.Add(toSendAddr, writeRes);
                    if (stopOnError)
                        return badRegs;
                }
            }
            return badRegs;
        }
        protected byte ModbusForceCoil(UInt16 regAddr, Boolean value)
        {
            List<byte> noUse = new List<byte>();
            // On is sent as 0xFF 0x00 and off as 0x00 0x00, the two values defined for a single
            // coil write.
            var sendValues = value ? new byte[] { 0xFF, 0x00 } : new byte[] { 0x00, 0x00 };
            try
            {
                var res = Bus.ModbusFunction(new ModbusRTUMessage(
                    Address, regAddr, ModbusFunctions.WriteCoil, sendValues), ref noUse, 3);
                // Only the first echoed byte is compared, which is enough to tell on from off.
                if (res == 0 && noUse[0] != sendValues[0])
                    throw new WrongResponseException("Полученн неверный ответ от устройства");
                ClearErrorsCount();
                return res;
            }
            catch (Exception ex)
            {
                IncreaseErrorsCount(ex);
                Log(string.Format("Устройство {0}.{1}.{2}: {3}", Bus.PortName, Address, MethodBase.GetCurrentMethod().Name, ex.Message));
                return 0xFF;
            }
        }
        protected byte ModbusForceMultipleCoils(UInt16 regAddr, int nCoils, byte[] data)
        {
            if (nCoils > MAX_WRITE_COILS_COUNT)
                throw new ArgumentException("Modbus : слишком большое количество Coils для фукнции 0x0F");
            List<byte> noUse = new List<byte>();
            try
            {
                // The coil count and the packed data go to the ModbusRTUMessage overload without
                // further checks here.
                var res = Bus.ModbusFunction(new ModbusRTUMessage(
                    Address, regAddr, nCoils, data), ref noUse, 3);
                // The reply echoes only the address and the coil count, so it carries no data
                // bytes.
                if (res == 0 && noUse.Count != 0)
                    throw new WrongResponseException("Полученн неверный ответ от устройства");
                ClearErrorsCount();
                return res;
            }
            catch (Exception ex)
            {
                IncreaseErrorsCount(ex);
                Log(String.Format("Устройство {0}.{1}.{2}: {3}", Bus.PortName, Address, MethodBase.GetCurrentMethod().Name, ex.Message));
                return 0xFF;
            }
        }
        protected byte ModbusForceMultipleCoils(UInt16 regAddr, bool[] values)
        {
            if (values.Length > MAX_WRITE_COILS_COUNT)
                throw new ArgumentException("Modbus : слишком большое количество Coils для фукнции 0x0F");
            List<byte> noUse = new List<byte>();
            try
            {
                // The ModbusRTUMessage overload receives the bool array directly; the reply check
                // matches the byte overload.
                var res = Bus.ModbusFunction(new ModbusRTUMessage(
                    Address, regAddr, values), ref noUse, 3);
                if (res == 0 && noUse.Count != 0)
                    throw new WrongResponseException("Полученн неверный ответ от устройства");
                ClearErrorsCount();
                return res;
            }
            catch (Exception ex)
            {
                IncreaseErrorsCount(ex);
                Log(String.Format("Устройство {0}.{1}.{2}: {3}", Bus.PortName, Address, MethodBase.GetCurrentMethod().Name, ex.Message));
                return 0xFF;
            }
        }
        protected byte ModbusWriteMultipleRegisters(UInt16 regAddr, List<UInt16> values, int maxNumberAtATime = MAX_WRITE_REGS_COUNT)
        {
            if (values.Count > MAX_WRITE_REGS_COUNT)
                throw new ArgumentException("Modbus : слишком большое количество регистров для фукнции 0x10");
            // Only the first maxNumberAtATime registers go in this request; the rest are sent by
            // the recursive call below.
            var tosend = values.Count > maxNumberAtATime ? values.GetRange(0, maxNumberAtATime) : values;
            // FillRegsByteList puts each register high byte first.
            var bytes = FillRegsByteList(tosend).ToArray();
            var noUse = new List<byte>();
            try
            {
                var res = Bus.ModbusFunction(new ModbusRTUMessage(
                    Address, regAddr, ModbusFunctions.WriteRegisters, bytes), ref noUse, 3);
                // After a successful chunk the rest is written from regAddr plus the chunk size:
                // 30 values with a chunk of 10 go to regAddr, regAddr + 10 and regAddr + 20, and
                // the last chunk's result is returned; a failed chunk stops the sequence with
                // earlier chunks already written.
                if (res == 0 && values.Count > maxNumberAtATime)
                    return ModbusWriteMultipleRegisters((ushort)(regAddr + maxNumberAtATime), values.GetRange(maxNumberAtATime, (values.Count - maxNumberAtATime)), maxNumberAtATime);
                ClearErrorsCount();
                return res;
            }
            catch (Exception ex)
            {
                IncreaseErrorsCount(ex);
                Log(string.Format("Устройство {0}.{1}.{2}: {3}", Bus.PortName, Address, MethodBase.GetCurrentMethod().Name, ex.Message));
                return 0xFF;
            }
        }


        /// <summary>
        /// Passes a raw request straight to the bus, without the message building, reply checks or
        /// error counting of the Modbus methods.
        /// </summary>
        public bool Transact(byte[] request, ref byte[] response, int nbytes)
        {
            return Bus.Transact(request, ref response, nbytes);
        }
        protected byte ModbusWriteMultipleRegisters(UInt16 regAddr, List<Byte> bytes, Int32 maxNumberOfRegistersAtATime = MAX_WRITE_REGS_COUNT)
        {
            // Each register takes two bytes, so the count must be even; 6 bytes mean 3 registers.
            if (bytes.Count / 2 * 2 != bytes.Count)
                throw new ArgumentException("Массив данных для записи должен состоять из четного числа байт");

            int rCount = bytes.Count / 2;

            if (rCount > MAX_WRITE_REGS_COUNT)
                throw new ArgumentException("Modbus : слишком большое количество регистров для фукнции 0x10");
            // Chunks are cut as byte ranges of twice the register limit and sent as given, so the
            // caller decides the byte order within each register.
            var tosend = rCount > maxNumberOfRegistersAtATime ? bytes.GetRange(0, maxNumberOfRegistersAtATime * 2) : bytes;
            var noUse = new List<byte>();
            try
            {
                var res = Bus.ModbusFunction(new ModbusRTUMessage(
                    Address, regAddr, ModbusFunctions.WriteRegisters, tosend.ToArray()), ref noUse, 3);
                // The next chunk starts maxNumberOfRegistersAtATime registers further on, matching
                // the 2 * max bytes already sent.
                if (res == 0 && rCount > maxNumberOfRegistersAtATime)
                    return ModbusWriteMultipleRegisters((ushort)(regAddr + maxNumberOfRegistersAtATime), bytes.GetRange(2 * maxNumberOfRegistersAtATime, (bytes.Count - 2 * maxNumberOfRegistersAtATime)), maxNumberOfRegistersAtATime);
                ClearErrorsCount();
                return res;
            }
            catch (Exception ex)
            {
                IncreaseErrorsCount(ex);
                Log(string.Format("Устройство {0}.{1}.{2}: {3}", Bus.PortName, Address, MethodBase.GetCurrentMethod().Name, ex.Message));
                return 0xFF;
            }
        }

        /// <summary>
        /// Метод чтения одного 16-и битного регистр устройства. Метод скрывает общие для методов ModbusReadHoldingRegister и  ModbusReadInputRegister действия.
        /// </summary>
        /// <param name="regAddr">Адрес регистра</param>
        /// <param name="value">Считанное значение</param>.
        /// <param name="function">Значения считывания</param>
        /// <returns>Код Modbus ошибки</returns>
        private Byte RetvOneReg(UInt16 regAddr, out List<Byte> value, ModbusFunctions function)
        {
            value = new List<byte>();
            byte res = Bus.ModbusFunction(new ModbusRTUMessage(
                     Address, regAddr, function, 1), ref value, 3);
            // One register must come back as exactly two data bytes; a wrong length throws to the
            // calling method, which does the counting.
            if (res == 0 && value.Count != 2)
                throw new WrongResponseException("Полученн неверный ответ от устройства");
            ClearErrorsCount();
            return res;
        }

        /// <summary>
        /// Метод получения нескольких регистров (ненужные регистры отсекаются) старшим битом вперед. Метод скрывает общие для методов ModbusReadHoldingRegisters  и ModbusReadInputRegisters действия.
        /// </summary>
        /// <param name="regAddr">Адрес первого регистра</param>
        /// <param name="regsCount">Количество считываемых регистров</param>
        /// <param name="data">Результат считывания</param>
        /// <param name="function">Modbus функция чтения холдинг регистров или инпут регистров</param>
        /// <param name="maxRegistersAtATime">Сколько регистров за одну транзакцию</param>
        /// <returns>Код Modbus ошибки</returns>
        private byte RetvManyRegs(UInt16 regAddr, UInt16 regsCount, out List<Byte> data, ModbusFunctions function, Int32 maxRegistersAtATime)
        {
            byte res = 0;
            Int32 toRead = regsCount;
            data = new List<byte>();
            // A limit of 0 reads everything in one request.
            if (maxRegistersAtATime == 0)
                maxRegistersAtATime = regsCount;
            // Continues until all registers are requested or a request returns a nonzero code: 20
            // registers with a limit of 8 become requests of 8, 8 and 4 at regAddr, regAddr + 8
            // and regAddr + 16.
            while (toRead > 0 && res == 0)
            {
                Int32 toGet = toRead < maxRegistersAtATime ? toRead : maxRegistersAtATime;
                List<byte> answer_data = new List<byte>();
                // No try count is passed here, unlike the other requests, so ModbusFunction's
                // default applies.
                res = Bus.ModbusFunction(new ModbusRTUMessage(
                   Address, regAddr, function, (UInt16)toGet), ref answer_data);
                data.AddRange(answer_data);
                // Subtracting the full limit rather than toGet only differs on the last pass,
                // where toRead drops to zero or below and ends the loop.
                toRead -= maxRegistersAtATime;
                regAddr = (UInt16)(regAddr + toGet);
            }
            // The total must be two bytes per requested register, 40 in the example above; a
            // regsCount of 0 sends nothing and returns 0 with empty data.
            if (res == 0 && data.Count != regsCount * 2)
                throw new WrongResponseException("Полученн неверный ответ от устройства");
            ClearErrorsCount();
            return res;
        }
        /// <summary>
        /// Метод упаковки массива значений регистров в массив байт
        /// </summary>
        /// <param name="values">Регистры</param>
        /// <returns>Массив байт</returns>
        public static List<byte> FillRegsByteList(List<UInt16> values)
        {
            List<Byte> toRetv = new List<byte>();
            for (int r = 0; r < values.Count; r++)
            {
                // Each register is stored high byte first, so {0x1234} becomes {0x12, 0x34}.
                toRetv.Add((byte)((values[r] & 0xFF00) >> 8));
                toRetv.Add((byte)(values[r] & 0x00FF));
            }
            return toRetv;
        }
        /// <summary>
        /// Метод упаковки значений соилов ранимы в массив байт  
        /// </summary>
        /// <param name="value">Соилы для чтения</param>
        /// <param name="answer_data">Полученные значения</param>
        /// <param name="coils_number">Количество соилов для чтения</param> 
        public static void FillCoilsList(ref List<bool> value, List<byte> answer_data, int coils_number = 0)
        {
            // Results are appended to value, not replacing it; bytes {0x05, 0x01} with 10 coils
            // give 1,0,1,0,0,0,0,0,1,0.
            UInt16 n = 0;
            for (int byte_n = 0; byte_n < answer_data.Count; byte_n++)
            {
                // Bits are taken from the least significant bit of each byte up, so the first
                // coil is bit 0 of the first byte.
                UInt16 temp = 0B00000001;
                for (int bit_n = 0; bit_n < 8; bit_n++)
                {
                    value.Add((answer_data[byte_n] & temp) > 0);
                    n++;
                    // With the default 0, n is already 1 at its first test, so the whole reply is
                    // unpacked eight bits per byte while the bit count stays within the range of
                    // n.
                    if (n == coils_number)
                        return;
                    temp = (UInt16)(temp << 1);
                }
            }
        }
    }
}
