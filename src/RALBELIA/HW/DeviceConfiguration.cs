using System;
using System.Collections.Generic;
using System.Text;
using System.IO.Ports;
using System.IO;
using DalreRia;
using DalreRia.Modbus;

namespace RALBELIA.HW
{
    public class DeviceConfiguration : Notifier
    {
        public UROVConfig UROV;
        public List<UIRSetting> UIR;
        public List<List<List<bool>>> OutputsConfig;
    }

    public class DeviceConfigurator : Notifier
    {
        private DeviceConfiguration conf = new DeviceConfiguration();
        public List<JournalRecord> Journal { get; protected set; } = new List<JournalRecord>();
        /// <summary>
        /// Bus, device and file methods share one in-memory configuration. Finish sets bus and
        /// device to null, and after that only IsOnline and Finish can be called.
        /// </summary>
        ModbusRTU bus = new ModbusRTU("bus", null, 1000, 5000, 100, 10);
        private БССДЗ device;
        private bool isJournalLength128 = false;
        public UROVConfig UROV { get => conf.UROV; }
        public List<UIRSetting> UIR { get => conf.UIR; }
        public List<List<List<bool>>> OutputsConfig { get => conf.OutputsConfig; }
        private string _portName;
        private LogService log;

        public bool IsOnline
        {
            get
            {
                return bus != null && bus.IsConnected;
            }
        }

        public bool IsJournalLength128
        {
            get => isJournalLength128;
            set
            {
                isJournalLength128 = value;
                Notify("IsJournalLength128");
            }
        }

        public string ComPortName
        {
            get => _portName;
            set
            {
                _portName = value;
                Notify("ComPortName");
            }
        }

        public DeviceConfigurator(LogService logs = null) {
            log = logs;
            device = new HW.БССДЗ(bus, logs);
            conf.UROV = new UROVConfig();

            conf.UIR = new List<UIRSetting>();
            for (int i = 0; i < БССДЗ.UIRS_COUNT; i++) conf.UIR.Add(new UIRSetting());

            conf.OutputsConfig = new List<List<List<bool>>>();
            for (int mtz = HW.БССДЗ.MTZ_MIN; mtz <= HW.БССДЗ.MTZ_MAX; mtz++)
            {
                var l_fun = new List<List<bool>>();
                for (int fun = HW.БССДЗ.FUN_MIN; fun <= HW.БССДЗ.FUN_MAX; fun++) {
                    var l_rl = new List<bool>();
                    for (int rl = 0; rl < HW.БССДЗ.OUTPUT_RL_COUNT; rl++)
                    {
                        l_rl.Add(false);
                    }
                    l_fun.Add(l_rl);
                }
                conf.OutputsConfig.Add(l_fun);
            }

            // Fills the freshly built structures with defaults. This needs the list shapes built
            // above.
            SetDefaultConfig();
        }

        /// <summary>
        /// Подключиться к устройству
        /// </summary>
        /// <param name="portName">Имя COM-порта</param>
        public bool Connect(string portName = null)
        {
            if (portName == null) portName = _portName;
            if (portName == null) return false;

            // The port is fixed at 9600 baud, 8N1, with 500 ms timeouts.
            bus.AttachPort(new NetSerialPort(portName, 9600, SerialPortParity.None, SerialPortStopBits.One, 8, 500, 500), 9600, 500, 500);
            return bus.Connect();
        }
        public bool Connect()
        {
            return Connect(ComPortName);
        }
        /// <summary>
        /// Отключиться от устройства
        /// </summary>
        public void Disconnect()
        {
            bus.Disconnect();
        }

        public bool Transact(byte[] request, ref List<byte> response)
        {
            return bus.Transact(request, ref response) == (byte)ModbusError.NO_ERROR;
        }

        /// <summary>
        /// Закрыть COM-порт, если он открыт, и выкинуть устройство
        /// </summary>
        public void Finish()
        {
            bus?.Disconnect();
            device = null;
            bus = null;
        }

        /// <summary>
        /// Установить текущие дату и время в устройство
        /// </summary>
        /// <param name="dt">Дата и время для установки</param>
        /// <returns>Текст ошибки либо пустая строка в случае успеха</returns>
        public string SetCurrentTime(DateTime dt)
        {
            string errtext = "Не получилось установить текущее время";
            try
            {
                if (!IsOnline) throw new Exception("Данная операция возможна только в режиме онлайн");

                if (device.SetCurrentTime(dt))
                {
                    return "";
                }
            }    
            catch (Exception ex)
            {
                errtext += ": " + ex.Message;
            }
            return errtext;
        }

        /// <summary>
        /// Получить текущие дату и время с устройства
        /// </summary>
        /// <param name="dt">Полученные дата и время</param>
        /// <param name="isTimeSynced">Таймер реального времени был синхронизирован в течение последних 24 часов</param>
        /// <returns>Текст ошибки либо пустая строка в случае успеха</returns>
        public string GetCurrentTime(out DateTime dt, out bool isTimeSynced)
        {
            string errtext = "Не удалось прочитать текущее время с устройства";
            // dt keeps the PC time if the read never happens.
            dt = DateTime.Now;
            isTimeSynced = false;
            try
            {
                if (!IsOnline) throw new Exception("Данная операция возможна только в режиме онлайн");

                OperationResult r = device.ReadCurrentTime(out dt, out isTimeSynced);
                if (r == OperationResult.SUCCESS)
                {
                    return "";
                }
                else if (r == OperationResult.DATA_ERROR) return "Некритическая ошибка в формате данных, считанных с устройства";
            }
            catch (Exception ex)
            {
                errtext += ": " + ex.Message;
            }
            return errtext;
        }

        /// <summary>
        /// Читает журнал из прибора, кладёт в this.Journal
        /// </summary>
        /// <returns>Ошибка если есть или пустую строку если нет</returns>
        public string ReadJournal()
        {
            if (!IsOnline) return "Данная операция возможна только в режиме онлайн";
            List<JournalRecord> jrecs = new List<JournalRecord>();
            OperationResult res = device.ReadAllJournalRecords(ref jrecs, isJournalLength128 ? 128 : 64);
            // Journal is replaced even after a partial read, so whatever records were read stay
            // visible.
            Journal = jrecs;
            Notify("Journal");
            if (res == OperationResult.COMM_ERROR) return "Не удалось прочитать журнал";
            else if (res != OperationResult.SUCCESS) return "Некритическая ошибка в формате данных, считанных с устройства";
            return "";
        }

        /// <summary>
        /// Считывает значения УРОВ
        /// </summary>
        /// <returns>Пустую строку если все хорошо, текстовое описание ошибки если не так</returns>
        public string ReadUROV()
        {
            if (!IsOnline) return "Данная операция возможна только в режиме онлайн";

            if (!device.ReadUROVConfig(ref conf.UROV)) return "Ошибка чтения данных из устройства";
            Notify();
            return "";
        }

        /// <summary>
        /// Записывает прграмно значения УРОВ в устройство
        /// </summary>
        /// <returns>Пустую строку если все хорошо, текстовое описание ошибки если не так</returns>
        public string WriteUROV()
        {
            if (!IsOnline) return "Данная операция возможна только в режиме онлайн";

            if (!device.WriteUROVConfig(UROV)) return "Ошибка при записи конфигурации УРОВ";
            return "";
        }

        /// <summary>
        /// Чтение настроек УИР из устройства
        /// </summary>
        /// <returns>Пустую строку если все хорошо, текстовое описание ошибки если не так</returns>
        public string ReadUIRConfig()
        {
            if (!IsOnline) return "Данная операция возможна только в режиме онлайн";

            var res = device.ReadUIRSettings(ref conf.UIR);
            if (res == OperationResult.SUCCESS) { Notify();  return ""; }
            else if (res == OperationResult.DATA_ERROR) return "Неверный формат полученных данных";
            else return "Не удалось прочитать настройки УИР с устройства";
        }

        /// <summary>
        /// Запись настроек УИР в устройство
        /// </summary>
        /// <returns>Пустую строку если все хорошо, текстовое описание ошибки если не так</returns>
        public string WriteUIRConfig()
        {
            string errtext = "Не удалось записать настройки УИР в устройство";
            try
            {
                if (!IsOnline) throw new Exception("Данная операция возможна только в режиме онлайн");

                if (device.WriteUIRSettings(UIR))
                {
                    return "";
                }
            }
            catch (Exception ex)
            {
                errtext += ": " + ex.Message;
            }
            return errtext;
        }

        /// <summary>
        /// Запись конфигурации выходов в устройство
        /// </summary>
        /// <returns>Пустую строку если все хорошо, текстовое описание ошибки если не так</returns>
        public string WriteOutputsConfig()
        {
            string errtext = "Не удалось записать конфигурацию выходов в устройство";
            try
            {
                if (!IsOnline) throw new Exception("Данная операция возможна только в режиме онлайн");
                if (device.WriteOutputsConfiguration(OutputsConfig))
                {
                    return "";
                }
            }
            catch (Exception ex)
            {
                errtext += ": " + ex.Message;
            }
            return errtext;
        }

        /// <summary>
        /// Чтение конфигурации выходов из устройства
        /// </summary>
        /// <returns>Пустую строку если все хорошо, текстовое описание ошибки если не так</returns>
        public string ReadOutputsConfig()
        {
            string errtext = "Не удалось прочитать настройки выходов с устройства";
            try
            {
                // There is no IsOnline check here, unlike the other read methods.
                if (device.ReadOutputsConfiguration(ref conf.OutputsConfig))
                {
                    Notify();
                    return "";
                }
            }
            catch (Exception ex)
            {
                errtext += ": " + ex.Message;
            }
            return errtext;
        }

        public void SetDefaultConfig()
        {
            conf.UROV.SetDefault();
            for (int i = 0; i < БССДЗ.UIRS_COUNT; i++) UIR[i].SetDefault();

            // set all Outputs to defaults
            for (int mtz = 0; mtz < HW.БССДЗ.MTZ_COUNT; mtz++)
            {
                for (int fun = 0; fun < HW.БССДЗ.FUN_COUNT; fun++)
                {
                    for (int rl = 0; rl < HW.БССДЗ.OUTPUT_RL_COUNT; rl++)
                    {
                        conf.OutputsConfig[mtz][fun][rl] = false;
                    }
                }
            }
            Notify();
        }

        public bool ClearRegistrator() { return device.ClearRegistrator(); }

        /// <summary>
        /// Сохранить журнал в файл
        /// </summary>
        /// <param name="filename">путь к файлу</param>
        /// <returns>Пустую строку если все хорошо, текстовое описание ошибки если не так</returns>
        public string SaveJournalToFile(string filename)
        {
            try
            {
                string buffer = "";
                // One record per line, matching LoadJournalFromFile, which parses each line on its
                // own.
                foreach (var rec in Journal) buffer += rec.ToFileString() + "\r\n";
                File.WriteAllText(filename, buffer, Encoding.UTF8);
                return "";
            } 
            catch (Exception ex)
            {
                return "Не удалось сохранить журнал в файл "+filename+": "+ex.Message;
            }
        }

        /// <summary>
        /// Загрузить данные журнала из файла в this.Jounral
        /// </summary>
        /// <param name="filename">путь к файлу</param>
        /// <returns>Пустую строку если все хорошо, текстовое описание ошибки если не так</returns>
        public string LoadJournalFromFile(string filename)
        {
            string[] data;
            try
            {
                data = File.ReadAllLines(filename, Encoding.UTF8);
            } catch (Exception e)
            {
                return "Не удалось загрузить журнал из файла "+filename+": "+e.Message;
            }
            var records = new List<JournalRecord>();
            string err = "";
            // Bad lines are skipped and gathered into one message. Line numbers in that message
            // start from 0.
            for (int i = 0; i < data.Length; i++)
            {
                try
                {
                    records.Add(new JournalRecord(data[i]));
                } catch (Exception e)
                {
                    err += $"\nСтрока {i}: {e.Message}";
                }
            }
            Journal = records;
            Notify("Journal");
            if (err != "") err = "При загрузке из файла произошли следующие ошибки: " + err;
            // Long error text is cut to 255 characters so the message stays readable.
            if (err.Length > 256) err = err.Substring(0, 255) + "\n...";
            return err;
        }

        /// <summary>
        /// Сохранить всю текущую конфигурацию устройства (уставы УРОВ, УИР и конфигурацию выходов) в файл
        /// </summary>
        /// <param name="filename">путь к файлу</param>
        /// <returns>Пустую строку если все хорошо, текстовое описание ошибки если не так</returns>
        public string SaveDeviceConfigToFile(string filename)
        {
            int fi = 0;
            byte[] data = new byte[106];
            foreach (byte b in BitConverter.GetBytes(conf.UROV.Encode())) data[fi++] = b;
            foreach (var uir in conf.UIR) foreach (byte b in BitConverter.GetBytes(uir.Encode())) data[fi++] = b;
            foreach (byte b in device.EncodeOutputsConfiguration(conf.OutputsConfig)) data[fi++] = b;
            // GenCrc16 leaves out the last two bytes, so the CRC can be computed before they are
            // filled.
            foreach (byte b in BitConverter.GetBytes(GenCrc16(data))) data[fi++] = b;
            try { 
                File.WriteAllBytes(filename, data);
                return "";
            }
            catch (Exception ex)
            {
                return $"Не удалось записать настройки в файл {filename}: {ex.Message}";
            }
        }

        /// <summary>
        /// Загрузить всю сконфигурацию устройства из файла в this.conf
        /// </summary>
        /// <param name="filename">путь к файлу</param>
        /// <returns>Пустую строку если все хорошо, текстовое описание ошибки если не так</returns>
        public string LoadDeviceConfigFromFile(string filename)
        {
            try
            {
                byte[] data = File.ReadAllBytes(filename);
                // The length must be checked first, because the offsets below assume the 106-byte
                // layout.
                if (data.Length != 106) throw new Exception("неверная длина файла");
                UInt16 crc1 = GenCrc16(data);
                UInt16 crc2 = BitConverter.ToUInt16(data, data.Length - 2);
                if (crc1 != crc2) throw new Exception("ошибка CRC в файле");
                conf.UROV.Decode(BitConverter.ToUInt16(data, 0));
                for (int i = 0; i < UIR.Count; i++) conf.UIR[i].Decode(BitConverter.ToUInt16(data, 2 + i * 2));
                // The outputs block starts at offset 2+43*2 = 88.
                device.DecodeOutputsConfiguration(new List<byte>(data).GetRange(2 + UIR.Count * 2, 16), ref conf.OutputsConfig);
                Notify();
            }
            catch (Exception ex)
            {
                return "Не удалось прочитать настройки из файла " + filename + ": " + ex.Message;
            }
            return "";
        }

        /// <summary>
        /// CRC-16 with polynomial 0x1021 and initial value 0, over every byte except the last two.
        /// A buffer shorter than 2 gives 0.
        /// </summary>
        public UInt16 GenCrc16(byte[] buf)
        {
            int poly = 0x1021;
            UInt16 so = 0;
            UInt16 data;
            UInt16 n = 0;
            UInt16 d = so;
            for (UInt16 d2 = 0; d2 < buf.Length - 2; d2++)
            {
                UInt16 index = (UInt16)(buf[n] & 0xff);
                data = (UInt16)(((d >> 8) ^ index) << 8);
                UInt16 _crc = data;
                for (int i = 0; i < 8; i++)
                {
                    // Processes one bit per step. A set top bit means shift and XOR the
                    // polynomial, otherwise just shift.
                    _crc = ((_crc & 0x8000) != 0) ? (UInt16)((_crc << 1) ^ poly) : (UInt16)(_crc << 1);
                }
                d = (UInt16)((d << 8) ^ _crc);
                n++;
            }
            return d;
        }
    }
}
