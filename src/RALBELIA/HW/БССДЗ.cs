/*
 * Talks Modbus RTU to one БССДЗ unit on a shared bus and converts between the device's register
 * layout and the app's models: clock, output assignments per МТЗ and function, 43 УИР settings,
 * the УРОВ word and the event journal. Most public methods make one bus call through the
 * ModbusRTUDevice base and log any failure through Log. They report the outcome as a bool or as an
 * OperationResult. The output encoder and decoder are public, so DeviceConfigurator reuses them
 * for file save and load. Journal reading has to go through ReadAllJournalRecords, which reads the
 * last-record register first and then steps through the current-record register.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalreRia;
using DalreRia.Modbus;
using DalreRia.LogService;
using System.IO.Ports;
using System.Timers;

namespace RALBELIA.HW
{
    /// <summary>
    /// COMM_ERROR means the bus exchange failed. DATA_ERROR means a reply came back but its content
    /// could not be decoded. The order gives the 0/1/2 codes listed in the ReadCurrentTime docs.
    /// </summary>
    public enum OperationResult
    {
        SUCCESS,
        COMM_ERROR,
        DATA_ERROR
    }

    public class БССДЗ : ModbusRTUDevice
    {
        public БССДЗ(ModbusRTU bus, ILogService logs = null, byte Address = 1) : base(bus, Address, logs) {}

        /// <summary>
        /// Russian short weekday names, used only in the log text when the weekday stored in the
        /// device disagrees with the date.
        /// </summary>
        static Dictionary<DayOfWeek, string> weekdays = new Dictionary<DayOfWeek, string>
        {
            { DayOfWeek.Monday, "Пн" },
            { DayOfWeek.Tuesday, "Вт" },
            { DayOfWeek.Wednesday, "Ср" },
            { DayOfWeek.Thursday, "Чт" },
            { DayOfWeek.Friday, "Пт" },
            { DayOfWeek.Saturday, "Сб" },
            { DayOfWeek.Sunday, "Вс" },
        };

        /// <summary>
        /// DeviceConfigurator sizes its УИР list with this value. The register block holds one more
        /// register than this (44), because register 0 is skipped.
        /// </summary>
        public const int UIRS_COUNT = 43;
        public const int OUTPUT_RL_COUNT = 6;
        public const int MTZ_MAX = 3;
        public const int MTZ_MIN = 0;
        public const int FUN_MIN = 0;
        public const int FUN_MAX = 3;
        /// <summary>
        /// The ranges are inclusive, so MTZ_COUNT and FUN_COUNT are both 4. That gives 4 × 4 = 16
        /// output-assignment bytes.
        /// </summary>
        public const int MTZ_COUNT = MTZ_MAX - MTZ_MIN + 1;
        public const int FUN_COUNT = FUN_MAX - FUN_MIN + 1;

        /// <summary>
        /// Start addresses of the register blocks that the read and write methods below pass to the
        /// Modbus calls.
        /// </summary>
        const ushort REG_UIR_SETTINGS = 0;
        const ushort REG_OUTPUTS_SETTINGS = 44;
        const ushort REG_UROV = 52;
        const ushort REG_CUR_TIME = 53;
        const ushort REG_LAST_LOG_REC = 57;
        const ushort REG_CUR_LOG_REC = 65;
        const ushort REG_CLEAR = 320;

        /// <summary>
        /// Layout of the 8 bytes: bytes 0–1 hold the milliseconds within the minute, high byte
        /// first. Byte 2 is the hour, and byte 3 holds the not-synced flag in bit 7 with the
        /// minutes in its low 7 bits. Byte 4 is the month, byte 5 holds the weekday in its top 3
        /// bits and the day in its low 5 bits, byte 6 is not used, and byte 7 is the year minus
        /// 2000.
        /// </summary>
        OperationResult DecodeDateTime(List<byte> data, out DateTime result, out bool isTimeSyncedWithinLast24hrs)
        {
            // This check sits outside the try, so a wrong length reaches the caller as an
            // ArgumentException, not as DATA_ERROR.
            if (data.Count != 8) throw new ArgumentException($"Дата/время кодируется 8 байтами. Пришло {data.Count}");

            try
            {
                OperationResult r = OperationResult.SUCCESS;
                // Example: bytes 0x75, 0x30 give 30000, which becomes 30 seconds and 0 ms.
                int miliseconds = (data[0] << 8) | data[1];
                if (miliseconds < 0 || miliseconds >= 60000)
                {
                    // A value of 60000 or more gives 60 or more seconds. The DateTime constructor
                    // then throws, and the catch turns that into DATA_ERROR.
                    Log($"Неверное число миллисекунд в считанной дате: {miliseconds}", LogTypes.Warning, LogLevels.Bus, "DecodeDateTime");
                    r = OperationResult.DATA_ERROR;
                }
                int seconds = miliseconds / 1000;
                miliseconds -= seconds * 1000;

                // A clear bit 7 means the clock was synced within the last 24 hours.
                isTimeSyncedWithinLast24hrs = (data[3] & 0x80) == 0;
                int minutes = data[3] & 0x7F;
                int hours = data[2];
                int day_of_week = data[5] >> 5;
                // The value 7 is mapped to 0 so it lines up with .NET DayOfWeek, where Sunday is
                // 0.
                if (day_of_week == 7) day_of_week = 0;
                int day_of_month = data[5] & 0x1F;
                int month = data[4];
                int year = data[7] + 2000;
                result = new DateTime(year, month, day_of_month, hours, minutes, seconds, miliseconds);
                // A weekday that does not match is only logged. The date is still returned, and r
                // keeps its value.
                if ((int)result.DayOfWeek != day_of_week) Log("Неверный день недели - " + weekdays[(DayOfWeek)day_of_week] + " - в дате " + result.ToString("dd.MM.yyyy") + ", хранящейся в устройстве, должен быть " + weekdays[result.DayOfWeek], LogTypes.Error, LogLevels.Bus, "DecodeDateTime");
                return r;
            }
            catch (Exception ex)
            {
                Log("Ошибка при декодировании даты/времени, полученных из устройства: " + ex.Message, LogTypes.Error, LogLevels.Bus, "DecodeDateTime");
                // If any step fails, the outputs fall back to a default DateTime and not-synced.
                result = new DateTime();
                isTimeSyncedWithinLast24hrs = false;
                return OperationResult.DATA_ERROR;
            }
        }

        /// <summary>
        ///  Чтение значения текущей даты и времени из устройства
        /// </summary>
        /// <param name="result">Считанная дата/время при успешном завершении, иначе не определено</param>
        /// <param name="IsTimeSyncedWithinLast24hrs">Статус синхронизации часов с устройства</param>
        /// <returns>0 - Если все прошло успешно
        /// 1 - Ошибка коммуникации
        /// 2 - Ошибка данных</returns>
        public OperationResult ReadCurrentTime(out DateTime result, out bool IsTimeSyncedWithinLast24hrs)
        {
            // Four registers give the 8 bytes that DecodeDateTime needs.
            byte er = ModbusReadHoldingRegisters(REG_CUR_TIME, 4, out List<byte> data);
            if (er != (byte)ModbusError.NO_ERROR)
            {
                Log($"Ошибка чтения текущего времени из устройства: {er}", LogTypes.Error, LogLevels.Bus, "ReadCurrentTime");
                result = new DateTime();
                IsTimeSyncedWithinLast24hrs = false;
                return OperationResult.COMM_ERROR;
            }
            return DecodeDateTime(data, out result, out IsTimeSyncedWithinLast24hrs);
        }

        /// <summary>
        /// Возвращает номер байта, хранящего конфигурацию выходов для данного МТЗ и функции
        /// </summary>
        /// <param name="MTZ">МТЗ от 0 до 3</param>
        /// <param name="Function">Функция от 0 до 3</param>
        /// <returns>Номер байта, хранящего конфигурацию выходов для данного МТЗ и функции</returns>
        int getOutputConfigByteN(int MTZ, int Function)
        {
            if (MTZ > MTZ_MAX || MTZ < MTZ_MIN) throw new ArgumentException($"Заданное значение МТЗ ({MTZ}) должно быть диапазоне [{MTZ_MIN}, {MTZ_MAX}]");
            if (Function > FUN_MAX || Function < FUN_MIN) throw new ArgumentException($"Заданное значение функции ({Function}) должно быть диапазоне [{FUN_MIN}, {FUN_MAX}]");

            // Example: MTZ 2 with function 3 gives byte 2 × 4 + 3 = 11. Out-of-range arguments
            // throw ArgumentException.
            return (MTZ - MTZ_MIN) * FUN_COUNT + Function - FUN_MIN;
        }


        /// <summary>
        /// Чтение данных о назначении выходов для МТЗ и функций устройства
        /// </summary>
        /// <param name="Config">Настройки назначения выходов, куда будут записаны результаты чтения. Должна быть предварительно инициализирована</param>
        /// <returns>Успешное/неуспешное выполнение задачи</returns>
        public bool ReadOutputsConfiguration(ref List<List<List<bool>>> Config)
        {
            // If the read fails, the error is logged, false is returned and Config is not touched.
            byte er = ModbusReadHoldingRegisters(REG_OUTPUTS_SETTINGS, 16, out List<byte> data);
            if (er != (byte)ModbusError.NO_ERROR)
            {
                Log($"Ошибка при чтении настроек выходов из устройства: {er}", LogTypes.Error, LogLevels.Bus, "ReadOutputsConfiguration");
                return false;
            }
            DecodeOutputsConfiguration(data, ref Config);
            return true;
        }

        /// <summary>
        /// Config must already be sized 4 × 4 × 6, because it is filled in place. A clear bit means
        /// the output is assigned, so the logic is inverted. Example: byte 0xFA gives outputs 0 and
        /// 2 as true and outputs 1 and 3–5 as false.
        /// </summary>
        public void DecodeOutputsConfiguration(List<byte> bytes, ref List<List<List<bool>>> Config)
        {
            for (int mtz=0; mtz < MTZ_COUNT; mtz++)
            {
                for (int fun = 0; fun < FUN_COUNT; fun++)
                {
                    int output_byte = getOutputConfigByteN(mtz, fun);
                    for (int rl = 0; rl < OUTPUT_RL_COUNT; rl++)
                    {
                        Config[mtz][fun][rl] = ((bytes[output_byte] & (1 << rl)) == 0);
                    }
                }
            }
        }

        public List<byte> EncodeOutputsConfiguration(List<List<List<bool>>> Config)
        {
            byte[] bytes = new byte[16];
            // Only the inner list sizes are checked here; WriteOutputsConfiguration checks the МТЗ
            // count before calling.
            for (int mtz = 0; mtz < Config.Count; mtz++)
            {
                if (Config[mtz].Count != FUN_COUNT) throw new ArgumentException($"Неверный формат конфигурации выходов для МТЗ #{mtz}. Количество функций должно быть {FUN_COUNT}, предоставлено {Config[mtz].Count}");
                for (int fun = 0; fun < Config[mtz].Count; fun++)
                {
                    byte res = 0xFF; // Все выходы в состоянии "Выкл" по умолчанию
                    if (Config[mtz][fun].Count != OUTPUT_RL_COUNT) throw new ArgumentException($"Неверный формат конфигурации выходов для МТЗ #{mtz}, функция {fun}. Количество выходов должно быть {OUTPUT_RL_COUNT}, предоставлено {Config[mtz][fun].Count}");
                    for (int rl = 0; rl < OUTPUT_RL_COUNT; rl++)
                    {
                        // Example: with outputs 0 and 2 on, 0xFF ^ 0x01 ^ 0x04 = 0xFA, which
                        // DecodeOutputsConfiguration turns back into the same flags.
                        if (Config[mtz][fun][rl]) res ^= (byte)(1 << rl); // XOR - Устанавливаем бит, разрешающий этому выходу реагировать на МТЗ/функцию в состояние "Вкл"
                    }
                    // This index equals getOutputConfigByteN(mtz, fun), so encoding and decoding
                    // use the same byte positions.
                    bytes[FUN_COUNT * mtz + fun] = res;
                }
            }
            return new List<byte>(bytes);
        }

        /// <summary>
        /// Запись данных о назначении выходов для МТЗ и функций в устройство
        /// </summary>
        /// <param name="Config">Настройки назначения выходов, должны быть предварительно проинициализированы</param>
        /// <returns>Успешное/неуспешное выполнение задачи</returns>
        public bool WriteOutputsConfiguration(List<List<List<bool>>> Config)
        {
            // The МТЗ count is checked here because EncodeOutputsConfiguration only checks the
            // inner list sizes.
            if (Config.Count != MTZ_COUNT) throw new ArgumentException($"Неверный формат конфигурации выходов. Количество МТЗ должно быть {MTZ_COUNT}, предоставлено {Config.Count}");
            byte er = ModbusWriteMultipleRegisters(REG_OUTPUTS_SETTINGS, EncodeOutputsConfiguration(Config), 100);
            if (er != (byte)ModbusError.NO_ERROR)
            {
                Log($"Ошибка при записи настроек выходов: {er}", LogTypes.Error, LogLevels.Bus, "WriteOutputsConfiguration");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Установка даты и времени устройства
        /// </summary>
        /// <returns>Успешное/неуспешное выполнение операции</returns>
        public bool SetCurrentTime(DateTime? dt = null)
        {
            // If no time is given, the current local time is used.
            dt = dt == null ? DateTime.Now : dt; // if dt == null then dt = now

            int ms = (int)(dt?.Second * 1000); // Часы и минуты в прошивке записываются согласно стилю Intel: наименее значимый байт первый.
            // The first register gets whole seconds × 1000, so the fraction of a second is
            // dropped. For example, 12:34:56.789 becomes 56000.
            List<UInt16> bytes = new List<UInt16>
            {
                (UInt16)ms
            };

            // On a little-endian host, BitConverter puts the minute in the low byte and the hour
            // in the high byte, which matches how DecodeDateTime reads them back.
            bytes.Add(BitConverter.ToUInt16(new byte[] { (byte)dt?.Minute, (byte)dt?.Hour }, 0));
            // The day takes the low 5 bits and DayOfWeek the top 3. Example: Friday the 15th gives
            // 15 | (5 << 5) = 0xAF.
            byte d_and_w = (byte)((int)dt?.Day | ((int)dt?.DayOfWeek << 5));
            
            bytes.Add(BitConverter.ToUInt16(new byte[] { d_and_w, (byte)dt?.Month }, 0));
            // The year goes into a whole register as an offset from 2000. DecodeDateTime reads
            // back only its low byte (byte 7).
            bytes.Add((UInt16)((int)dt?.Year - 2000));

            // The four values are written to consecutive registers starting at REG_CUR_TIME.
            byte er = ModbusWriteMultipleRegisters(REG_CUR_TIME, bytes, 100);
            if (er != (byte)ModbusError.NO_ERROR)
            {
                Log($"Ошибка при установке текущего времени в устройство: {er}.", LogTypes.Error, LogLevels.Bus, "SetCurrentTime");
                return false;
            }
            return true;
        }

        public OperationResult ReadUIRSettings(ref List<UIRSetting> uirs)
        {
            // Reads 44 registers from address 0. Register 0 is skipped, and the next 43 registers
            // hold the УИР settings.
            byte er = ModbusReadHoldingRegisters(REG_UIR_SETTINGS, 44, out List<ushort> data, 44);
            if (er != (byte)ModbusError.NO_ERROR)
            {
                Log($"Ошибка коммуникации при чтении настроек всех УИР: {er}", LogTypes.Error, LogLevels.Bus, "ReadUIRSettings");
                return OperationResult.COMM_ERROR;
            }
            bool hasErrors = false;
            for (var i = 0; i < UIRS_COUNT; i++)
            {
                try
                {
                    // The i + 1 offset skips register 0. uirs must already hold at least 43
                    // entries, because they are decoded in place.
                    uirs[i].Decode(data[i + 1]);
                }
                catch (Exception e)
                {
                    Log($"Ошибка при декодировании настроек УИР #{i+1}: {e.Message}", LogTypes.Error, LogLevels.Bus, "ReadUIRSettings");
                    // A failed entry is logged and skipped, so the other settings are still
                    // decoded; the overall result becomes DATA_ERROR.
                    hasErrors = true;
                }
            }
            return hasErrors ? OperationResult.DATA_ERROR : OperationResult.SUCCESS;
        }

        public bool WriteUIRSettings(List<UIRSetting> uirs)
        {
            // A wrong count throws an exception instead of returning false.
            if (uirs.Count != UIRS_COUNT)
                throw new ArgumentException($"Неверное количество данных для записи настроек всех УИРов ({uirs.Count}). Должно быть {UIRS_COUNT} элементов.");

            // The leading 0 fills register 0, so setting i lands in register i + 1, the same
            // layout that ReadUIRSettings reads.
            List<UInt16> bytes = new List<UInt16> { 0 };
            foreach (var uir in uirs) bytes.Add(uir.Encode());
            byte er = ModbusWriteMultipleRegisters(REG_UIR_SETTINGS, bytes, 100);
            if (er != (byte)ModbusError.NO_ERROR)
            {
                Log($"Ошибка при записи настроек всех УИР в устройство ({er})", LogTypes.Error, LogLevels.Bus, "WriteUIRSettings");
                return false;
            }
            return true;
        }

        /// <summary>
        /// record stays null unless a full entry is decoded. Callers treat null as the end of the
        /// journal.
        /// </summary>
        public OperationResult ReadJournalRecord(out JournalRecord record, bool lastOne = false)
        {
            record = null;
            // Reads 8 registers, either from the last-record address or from the current-record
            // address.
            byte er = ModbusReadHoldingRegisters(lastOne ? REG_LAST_LOG_REC : REG_CUR_LOG_REC, 8, out List<byte> data);
            if (er != (byte)ModbusError.NO_ERROR)
            {
                Log($"Ошибка при чтении записи журнала событий из устройства: {er}", LogTypes.Error, LogLevels.Bus, "ReadJournalRecord");
                return OperationResult.COMM_ERROR;
            }
            // If the first byte is not 104, the read counts as success with no record, which ends
            // ReadAllJournalRecords.
            if (data[0] != 104) return OperationResult.SUCCESS;
            // Bytes 4–11 hold the record's date and time. If they fail to decode, record stays
            // null.
            OperationResult res = DecodeDateTime(data.GetRange(4, 8), out DateTime dt, out bool timeSynced);
            if (res != OperationResult.SUCCESS) return res;
            try
            {
                record = new JournalRecord(data, dt, timeSynced);
                return OperationResult.SUCCESS;
            }
            catch (Exception e)
            {
                Log("Ошибка при расшифровке записи журнала событий: " + e.Message, LogTypes.Error, LogLevels.Bus, "ReadJournalRecord");
                return OperationResult.DATA_ERROR;
            }
        }


        /// <summary>
        /// Прочитать все записи из журнала событий
        /// </summary>
        /// <param name="records">Список всех записей</param>
        /// <param name="maxRecordsCount">Максимальное число записей (64 или 128, в зависимости от версии прошивки)</param>
        public OperationResult ReadAllJournalRecords(ref List<JournalRecord> records, int maxRecordsCount = 64)
        {
            // The caller's list is cleared first. If a read fails, the records read before it are
            // kept.
            records.Clear();
            int i = 1;
            // The first read uses the last-record register; every later read uses the
            // current-record register.
            OperationResult opres = ReadJournalRecord(out JournalRecord record, true);
            while (opres != OperationResult.COMM_ERROR)
            {
                if (opres == OperationResult.DATA_ERROR) Log($"Ошибка интерпретации прочитанных данных для записи #{i} журнала событий", LogTypes.Warning, LogLevels.Bus, "ReadAllJournalRecords");
                if (record != null) records.Add(record);
                // The loop stops after maxRecordsCount reads, or as soon as a read gives no record
                // (an empty slot or a failed decode). Example: with a limit of 64, the 64th record
                // is added and then the loop exits with i = 64.
                if (i >= maxRecordsCount || record == null) break;
                opres = ReadJournalRecord(out record);
                i++;
            }
            if (opres == OperationResult.COMM_ERROR) Log($"Ошибка чтения записи {i} журнала. Чтение всех записей журнала остановлено.", LogTypes.Error, LogLevels.Bus, "ReadAllJournalRecords");

            // Returns the result of the read that ended the loop: SUCCESS, DATA_ERROR or
            // COMM_ERROR.
            return opres;
        }

        public bool ClearRegistrator()
        {
            // Builds a raw write-registers frame to REG_CLEAR with the CRC appended, then sends it
            // through Transact instead of the register helpers.
            byte[] ba = new ModbusRTUMessage(Address, REG_CLEAR, ModbusFunctions.WriteRegisters, new byte[] { 0x55, 0x55 }).Assemble(CRCTypes.CRC16).ToArray();
            byte[] bytes = new byte[8];
            // The reply is read into an 8-byte buffer.
            return Transact(ba, ref bytes, 8);
        }

        /// <summary>
        /// Прочитать конфигурацию функции УРОВ из устройства
        /// </summary>
        /// <param name="cfg">Конфигурация УРОВ - куда записать результаты чтения. Должна быть предварительно инициализирована.</param>
        public bool ReadUROVConfig(ref UROVConfig cfg)
        {
            // УРОВ settings fit in a single register. cfg must be non-null, because it is decoded
            // in place.
            byte err = ModbusReadHoldingRegister(REG_UROV, out UInt16 bits);
            if (err == (byte)ModbusError.NO_ERROR)
            {
                cfg.Decode(bits);
                return true;
            }
            Log($"Ошибка чтения конфигурации УРОВ из устройства: {err}", LogTypes.Error, LogLevels.Bus, "ReadUROVConfig");
            return false;
        }

        /// <summary>
        /// Записать конфигурацию функции УРОВ в устройство
        /// </summary>
        /// <param name="cfg">Конфигурация УРОВ - содержит заданные параметры</param>
        public bool WriteUROVConfig(UROVConfig cfg)
        {
            UInt16 bits = cfg.Encode();
            // The single register is sent as a one-element list through the multiple-register
            // write.
            byte err = ModbusWriteMultipleRegisters(REG_UROV, new List<UInt16> { bits }, 100);
            if (err != (byte)ModbusError.NO_ERROR)
            {
                Log($"Ошибка при записи конфигурации УРОВ: {err}", LogTypes.Error, LogLevels.Bus, "WriteUROVConfig");
                return false;
            }
            return true;
        }
    }
}
