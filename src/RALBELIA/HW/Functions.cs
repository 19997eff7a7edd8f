/*
 * Packs and unpacks device settings and journal entries to and from the raw words the device uses.
 * UIRSetting holds a poll flag and three InputSetting objects and maps them onto one 16-bit word.
 * UROVConfig maps two millisecond delays onto the two bytes of a 16-bit word. JournalRecord builds
 * a readable entry from either a raw byte list or a tab-separated log line, and writes itself back
 * as such a line. Decoding goes through the validating property setters, so a word with an
 * out-of-range field throws ArgumentException, and those setters raise change notices through
 * Notifier.
 */
using System;

namespace RALBELIA.HW
{
    /// <summary>
    /// класс, содержащий настройки 1 УИР
    /// </summary>
    public class UIRSetting : Notifier
    {
        /// <summary>
        /// количество входов всегда = 3
        /// </summary>
        public const int INPUTS_COUNT = 3;

        /// <summary>
        /// содержит настройку для 1 входа блока УИР
        /// </summary>
        public class InputSetting : Notifier
        {
            /// <summary>
            /// наибольший номер функции
            /// </summary>
            public const int MAX_FUNC_NUMBER = 3;

            /// <summary>
            /// funcS holds func as text: "x" for null, otherwise the digit. The Function and
            /// FunctionS setters both update these two fields together, so the two properties stay
            /// in step.
            /// </summary>
            private string funcS;
            private byte? func;
            private bool isoutenabled;

            /// <summary>
            /// вкл/выкл выход УИР при получении сигнала
            /// </summary>
            public bool IsUIROutputEnabledWhenInputIsActive { get => isoutenabled; set { isoutenabled = value; Notify(); } }

            /// <summary>
            /// срабатывание при ДЗ в секции номер; если null, то вход отключен
            /// </summary>
            public byte? Function
            {
                get => func;
                set
                {
                    // Null means the input is off. Only 0-3 is accepted otherwise, so 4 or more
                    // throws before either field changes.
                    if (value.HasValue && value.Value > MAX_FUNC_NUMBER)
                    {
                        throw new ArgumentException("Номер функции может быть x или 0-3");
                    }
                    func = value;
                    funcS = func == null ? "x" : func.Value.ToString();
                    // Both names are announced because FunctionS changes whenever Function does.
                    Notify("FunctionS");
                    Notify();
                }
            }

            /// <summary>
            /// версия функции для привязки интерфейса
            /// </summary>
            public string FunctionS
            {
                get => funcS;
                set
                {
                    // Only the exact text "x" turns the input off; any other text must parse as a
                    // byte no greater than 3.
                    if (value == "x")
                    {
                        func = null;
                        funcS = "x";
                    }
                    else
                    {
                        byte result;
                        // TryParse fails on text such as "a" or "300", and a parsed value above 3,
                        // such as "5", is also rejected; in both cases func and funcS keep their
                        // old values.
                        if (!byte.TryParse(value, out result) || result > MAX_FUNC_NUMBER)
                        {
                            throw new ArgumentException("Номер функции может быть x или 0-3");
                        }
                        func = result;
                        // The text is stored re-formatted from the parsed byte, so an entry of
                        // "02" is kept as "2".
                        funcS = result.ToString();
                    }
                    Notify();
                    Notify("Function");
                }
            }

            public InputSetting()
            {
                Notify(null);
            }
        }

        /// <summary>
        /// настройки для входов УИР
        /// </summary>
        public InputSetting[] InputsSettings { get; protected set; } = new InputSetting[INPUTS_COUNT];

        /// <summary>
        /// флаг для опроса УИРа
        /// </summary>
        private bool ispollenabled;
        /// <summary>
        /// флаг опроса. определяет будет ли обмениваться с УИРом
        /// </summary>
        public bool IsPollEnabled { get => ispollenabled; set { ispollenabled = value; Notify(); } }

        /// <summary>
        /// The array starts with INPUTS_COUNT null slots, and Encode and Decode dereference every
        /// slot, so both constructors run this before anything else.
        /// </summary>
        private void Init()
        {
            for (int i = 0; i < InputsSettings.Length; i++)
            {
                InputsSettings[i] = new InputSetting();
            }
        }

        public void SetDefault()
        {
            // 0x0210 decodes to polling off, inputs 0, 1 and 2 on functions 0, 1 and 2, and no UIR
            // outputs enabled.
            Decode(0x0210);
        }

        public UIRSetting()
        {
            Init();
            SetDefault();
        }
        public UIRSetting(ushort data)
        {
            Init();
            Decode(data);
        }

        /// <summary>
        /// кодирует в двухбайтовое слово из бит
        /// </summary>
        public ushort Encode()
        {
            // Bit 15 is the poll flag. Bits 4i to 4i+3 hold input i: bit 3 of that nibble marks an
            // input with no function, and bits 0-2 hold the function number. Bit 12+i enables the
            // output for input i. Example: polling on, input 0 on function 2, input 1 off, and
            // input 2 on function 0 with its output enabled give 0x8000 | 0x0002 | 0x0080 | 0x4000
            // = 0xC082.
            ushort ret = (ushort)(ispollenabled ? 0x8000 : 0);
            for (int i = 0; i < InputsSettings.Length; i++)
            {
                if (!InputsSettings[i].Function.HasValue)
                {
                    ret |= (ushort)(0x0008 << (i * 4));
                }
                else
                {
                    ret |= (ushort)(InputsSettings[i].Function.Value << (i * 4));
                }
                if (InputsSettings[i].IsUIROutputEnabledWhenInputIsActive)
                {
                    ret |= (ushort)(0x0001 << (12 + i));
                }
            }
            return ret;
        }

        /// <summary>
        /// декодирует из двухбайтового слова в биты
        /// </summary>
        public void Decode(ushort data)
        {
            // The poll flag is written to the field directly, so it raises no notice of its own;
            // the Notify(null) at the end is what reports it.
            ispollenabled = ((0x8000 & data) != 0);
            for (int i = 0; i < InputsSettings.Length; i++)
            {
                // When bit 3 of the input's nibble is set, the input is off whatever the lower
                // three bits hold.
                if (((0x0008 << (4 * i)) & data) != 0)
                {
                    InputsSettings[i].Function = null;
                }
                else
                {
                    // Only bits 0-2 are kept. A nibble of 4-7 therefore passes 4-7 to the Function
                    // setter, which throws ArgumentException; by then the poll flag and the
                    // earlier inputs have already changed.
                    InputsSettings[i].Function = (byte)(7 & (data >> (4 * i)));
                }
                InputsSettings[i].IsUIROutputEnabledWhenInputIsActive = ((0x0001 << (12 + i)) & data) != 0;
            }
            Notify(null);
        }
    }


    /// <summary>
    /// уставки для УРОВ
    /// </summary>
    public class UROVConfig : Notifier
    {
        /// <summary>
        /// Delays are in milliseconds. checkDelay keeps them at 0-500 in steps of 10, so each fits
        /// in one byte as a count of 10 ms units.
        /// </summary>
        private int delay1;
        private int delay2;

        public UROVConfig()
        {
            SetDefault();
        }
        /// <summary>
        /// Delay1 is assigned first, so if Delay2 fails checkDelay, Delay1 has already changed when
        /// the exception leaves.
        /// </summary>
        public UROVConfig(int delay1ms, int delay2ms)
        {
            Delay1 = delay1ms;
            Delay2 = delay2ms;
        }
        public UROVConfig(ushort data)
        {
            Decode(data);
        }

        public void SetDefault()
        {
            Delay1 = 500;
            Delay2 = 500;
        }

        /// <summary>
        /// The range check runs first. Integer division then catches values that are not multiples
        /// of 10: for example, 255 / 10 * 10 = 250, which differs from 255.
        /// </summary>
        private void checkDelay(int value)
        {
            if (value < 0 || value > 500)
            {
                throw new ArgumentException(string.Format("Задержка должна быть в диапазоне 0-500 мс, задается {0}.", value));
            }
            if (value / 10 * 10 != value)
            {
                throw new ArgumentException(string.Format("Задержка задается с шагом 10 мс. Заданное значение {0} не кратно 10.", value));
            }
        }

        public int Delay1
        {
            set
            {
                checkDelay(value);
                delay1 = value;
                Notify();
            }
            get => delay1;
        }
        public int Delay2
        {
            set
            {
                checkDelay(value);
                delay2 = value;
                Notify();
            }
            get => delay2;
        }

        /// <summary>
        /// кодирует настройки в два байта
        /// </summary>
        public ushort Encode()
        {
            // The low byte is Delay1 / 10 and the high byte is Delay2 / 10; division binds tighter
            // than the shift. Example: Delay1 500 and Delay2 120 give 50 = 0x32 and 12 = 0x0C, so
            // the word is 0x0C32.
            return (ushort)((delay2 / 10 << 8) | (delay1 / 10));
        }

        /// <summary>
        /// декодирует настройки из двух байт
        /// </summary>
        public void Decode(ushort data)
        {
            // BitConverter returns the bytes in machine order, so on a little-endian machine d[0]
            // is the low byte, matching Encode. Each byte times 10 goes through a setter, so a
            // byte above 50 (for example 0x33 = 510 ms) throws ArgumentException.
            byte[] d = BitConverter.GetBytes(data);
            Delay1 = d[0] * 10;
            Delay2 = d[1] * 10;
        }

        /// <summary>
        /// показывает уставки УРОВ
        /// </summary>
        public override string ToString()
        {
            return string.Format("Задержка1: {0} мс, Задержка2: {1} мс", Delay1, Delay2);
        }
    }

    /// <summary>
    /// запись 1 в журнале устройства
    /// </summary>
    public class JournalRecord : Notifier
    {
        /// <summary>
        /// Set only for entries decoded as UIR events, to the low byte of the event code; it stays
        /// null for every other entry.
        /// </summary>
        public int? UIRNumber { get; protected set; } = null;
        public string AdditionalInfo { get; protected set; } = null;

        public int RecordNumber { get; protected set; }
        public DateTime Time { get; protected set; }
        private const string timeFormat = "yyyy-MM-dd HH:mm:ss.fff";
        /// <summary>
        /// удобная для отображения строка, в которой время записано в формате yyyy-MM-dd HH:mm:ss.fff
        /// </summary>
        public string STime { get => Time.ToString(timeFormat); }
        public ushort EventCode { get; protected set; }
        /// <summary>
        /// The raw start sign is kept for ToFileString: 2 means the event started, 1 that it ended.
        /// </summary>
        private ushort EventStartedSign;
        /// <summary>
        /// начало события, false -возврат/окончание события
        /// </summary>
        public bool IsEventStarted { get; protected set; }
        /// <summary>
        /// расшифровка в удобный текст
        /// </summary>
        public string Message { get; protected set; } = string.Empty;

        /// <summary>
        /// создает запись журнала из строки запсии журнала в файле-логе
        /// </summary>
        public JournalRecord(string fileline)
        {
            // Expects the tab-separated fields that ToFileString writes: time, sync flag, record
            // number, event code in hex, start sign. The message and extra text after them are not
            // read; Init rebuilds them from the event code. Convert with base 16 accepts the 0x
            // prefix that ToFileString writes. A missing or malformed field throws from the call
            // that reads it.
            var splt = fileline.Split('\t');
            Init(Convert.ToUInt16(splt[2]),
                DateTime.ParseExact(splt[0], timeFormat, System.Globalization.CultureInfo.InvariantCulture),
                Convert.ToInt32(splt[1]) == 1,
                Convert.ToUInt16(splt[3], 16),
                Convert.ToUInt16(splt[4]));
        }

        /// <summary>
        /// строку записи журнала превращает в строку для записи в log-файл 
        /// </summary>
        public string ToFileString()
        {
            // The sync flag is written as "1" or "0" to match the == 1 test in the string
            // constructor, and the record number is padded to five digits.
            return string.Join("\t", new System.Collections.Generic.List<string>()
            {
                STime, IsTimeSyncedWithinLast24hrs ? "1":"0",
                RecordNumber.ToString("00000"),
                string.Format("0x{0:X}", EventCode),
                EventStartedSign.ToString(),
                Message, AdditionalInfo
            });
        }

        public bool IsTimeSyncedWithinLast24hrs { get; protected set; }

        private void Init(int recordNumber, DateTime time, bool isTimeSynced, ushort eventCode, ushort eventStartedSign)
        {
            RecordNumber = recordNumber;
            Time = time;

            IsTimeSyncedWithinLast24hrs = isTimeSynced;

            EventCode = eventCode;

            // Any start sign other than 1 or 2 throws before the event code is decoded.
            if (eventStartedSign == 0x02) { IsEventStarted = true; }
            else if (eventStartedSign == 0x01) { IsEventStarted = false; }
            else
            {
                throw new ArgumentException(string.Format("Неизвестный признак начала события: {0}", eventStartedSign));
            }
            EventStartedSign = eventStartedSign;

            UIRNumber = null;
            // On a little-endian machine, b[0] is the low byte and b[1] the high byte of the event
            // code.
            byte[] b = BitConverter.GetBytes(EventCode);

            switch (eventCode)
            {
                // The high byte minus 40 gives the stage number: 0x292C has high byte 0x29 = 41,
                // giving МТЗ-1, and 0x2A2C and 0x2B2C give 2 and 3.
                case 0x292C:
                    Message = string.Format("МТЗ-{0}", b[1] - 40);
                    AdditionalInfo = IsEventStarted ? "пуск" : "стоп";
                    break;
                case 0x2A2C:
                    Message = string.Format("МТЗ-{0}", b[1] - 40);
                    AdditionalInfo = IsEventStarted ? "пуск" : "стоп";
                    break;
                case 0x2B2C:
                    Message = string.Format("МТЗ-{0}", b[1] - 40);
                    AdditionalInfo = IsEventStarted ? "пуск" : "стоп";
                    break;
                case 0x352F:
                    Message = "БССДЗ";
                    AdditionalInfo = "сброс";
                    break;
                case 0x372F:
                    Message = "БССДЗ";
                    AdditionalInfo = IsEventStarted ? "питание вкл" : "питание выкл";
                    break;
                case 0x362F:
                    Message = "БССДЗ";
                    AdditionalInfo = IsEventStarted ? "настройки вход" : "настройки выход";
                    break;
                default:
                    // A low byte of 0x2D marks an output relay event. Its high byte is a relay
                    // mask, with bit i for RL(i+1); for example, high byte 0x05 sets bits 0 and 2
                    // and appends " RL1 RL3".
                    if (b[0] == 0x2D)
                    {
                        Message = "ЦБ выход вкл";
                        for (int i = 0; i < БССДЗ.OUTPUT_RL_COUNT; i++)
                        {
                            if ((b[1] & (1 << i)) > 0)
                            {
                                AdditionalInfo += string.Format(" RL{0}", i + 1);
                            }
                        }
                        if (!string.IsNullOrEmpty(AdditionalInfo))
                        {
                            // Drops the leading space before the first name, giving "RL1 RL3". An
                            // all-zero mask leaves AdditionalInfo null.
                            AdditionalInfo = AdditionalInfo.Substring(1);
                        }
                        break;
                    }
                    // Every other code is read as a UIR event, with the low byte as the UIR number
                    // and the high byte as the event kind. Example: 0x2205 gives Message "УИР:05
                    // вход 2". A high byte not listed below leaves AdditionalInfo null and Message
                    // without an input.
                    UIRNumber = b[0];
                    Message = "УИР:" + b[0].ToString("00");
                    switch (b[1])
                    {
                        case 0x20:
                            AdditionalInfo = "Работа УИР в норме";
                            break;
                        case 0x21:
                        case 0x22:
                        case 0x23:
                            Message += string.Format(" вход {0}", b[1] - 0x20);
                            AdditionalInfo = "обнаружено ДЗ";
                            break;
                        case 0x30:
                            AdditionalInfo = IsEventStarted ? "связь потеряна" : "связь восстановлена";
                            break;
                        case 0x31:
                        case 0x32:
                        case 0x33:
                            Message += string.Format(" вход {0}", b[1] - 0x30);
                            AdditionalInfo = IsEventStarted ? "тест ошибка" : "тест норма";
                            break;
                        case 0x34:
                            AdditionalInfo = "выход вкл";
                            break;
                    }
                    break;
            }
        }

        /// <summary>
        /// Takes the record number from bytes 2-3 and the event code from bytes 12-13, both high
        /// byte first, and the start sign from byte 15. The time and sync flag come from the
        /// caller. The list needs at least 16 bytes.
        /// </summary>
        public JournalRecord(System.Collections.Generic.List<byte> bytes, DateTime dt, bool istymesynced)
        {
            Init(bytes[2] << 8 | bytes[3],
                dt, istymesynced,
                (ushort)(bytes[12] << 8 | bytes[13]),
                bytes[15]);
        }
    }
}
