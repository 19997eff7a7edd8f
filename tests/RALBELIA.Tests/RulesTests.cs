/*
 * Exercises DeviceConfigurator's file jobs and the value types the device jobs encode, with no
 * port opened. The settings file is checked for its fixed 106-byte length and its CRC before it is
 * applied. Journal files are tab-separated text whose bad lines are reported and skipped.
 * UIRSetting and UROVConfig convert to and from one register word and reject values outside their
 * rules. JournalRecord texts come from the event code and the start sign of a 16-byte record laid
 * out as RelayUnit's AddRecord writes it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RALBELIA.HW;

namespace RALBELIA.Tests
{
    /// <summary>
    /// The rules that the jobs rest on: setting words, UROV delays, journal texts and the files.
    /// </summary>
    public class RulesTests
    {
        [Fact]
        public void SettingsFileRestoresTheSettings()
        {
            var hw = new DeviceConfigurator();
            hw.UIR[5].InputsSettings[0].FunctionS = "x";
            hw.UIR[5].IsPollEnabled = true;
            hw.OutputsConfig[2][1][4] = true;
            hw.UROV.Delay2 = 70;
            string file = Path.GetTempFileName();
            Assert.Equal("", hw.SaveDeviceConfigToFile(file));
            Assert.Equal(106, new FileInfo(file).Length);
            // Defaults are restored first, so the values asserted afterwards can only have come
            // from the file.
            hw.SetDefaultConfig();
            Assert.Equal("", hw.LoadDeviceConfigFromFile(file));
            File.Delete(file);
            // An input given as "x" has no numeric function, and after the file round trip its
            // Function is still null.
            Assert.Null(hw.UIR[5].InputsSettings[0].Function);
            Assert.True(hw.UIR[5].IsPollEnabled);
            Assert.True(hw.OutputsConfig[2][1][4]);
            Assert.Equal(70, hw.UROV.Delay2);
        }

        [Fact]
        public void SettingsFileOfWrongLengthOrCrcIsRefused()
        {
            var hw = new DeviceConfigurator();
            string file = Path.GetTempFileName();
            // One byte short of the 106 that a settings file must have, so the length check
            // refuses it before any CRC check.
            File.WriteAllBytes(file, new byte[105]);
            Assert.EndsWith("неверная длина файла", hw.LoadDeviceConfigFromFile(file));
            hw.SaveDeviceConfigToFile(file);
            byte[] data = File.ReadAllBytes(file);
            // Flipping one bit inside the saved data leaves the length right but breaks the CRC.
            data[10] ^= 0x01;
            File.WriteAllBytes(file, data);
            Assert.EndsWith("ошибка CRC в файле", hw.LoadDeviceConfigFromFile(file));
            File.Delete(file);
        }

        [Fact]
        public void BadJournalFileLineIsReportedAndSkipped()
        {
            var hw = new DeviceConfigurator();
            string file = Path.GetTempFileName();
            // The second line has no valid fields. The error names it as Строка 1, and the first
            // line is still loaded.
            File.WriteAllLines(file, new[] { "2030-01-02 03:04:05.006\t1\t00007\t0x372F\t2\tБССДЗ\tпитание вкл", "не запись" });
            string err = hw.LoadJournalFromFile(file);
            File.Delete(file);
            Assert.StartsWith("При загрузке из файла произошли следующие ошибки: \nСтрока 1: ", err);
            Assert.Equal(7, Assert.Single(hw.Journal).RecordNumber);
        }

        [Fact]
        public void UIRSettingWordEncodesAndDecodes()
        {
            var uir = new UIRSetting();
            uir.IsPollEnabled = true;
            uir.InputsSettings[0].Function = 0;
            uir.InputsSettings[1].Function = 1;
            uir.InputsSettings[2].FunctionS = "x";
            uir.InputsSettings[0].IsUIROutputEnabledWhenInputIsActive = true;
            Assert.Equal(0x9810, uir.Encode());

            var decoded = new UIRSetting(0x9810);
            Assert.Null(decoded.InputsSettings[2].Function);
            Assert.Equal("x", decoded.InputsSettings[2].FunctionS);
            Assert.Equal((byte)1, decoded.InputsSettings[1].Function);
            Assert.True(decoded.InputsSettings[0].IsUIROutputEnabledWhenInputIsActive);
            Assert.True(decoded.IsPollEnabled);

            // 0x0005 is refused as a UIR word, and so is the function text "4"; the refused text
            // leaves the earlier value "0" in place.
            Assert.Throws<ArgumentException>(() => new UIRSetting(0x0005));
            Assert.Throws<ArgumentException>(() => uir.InputsSettings[0].FunctionS = "4");
            Assert.Equal("0", uir.InputsSettings[0].FunctionS);
        }

        [Fact]
        public void UROVDelaysAreCheckedAndEncoded()
        {
            var urov = new UROVConfig();
            Assert.Throws<ArgumentException>(() => urov.Delay1 = 510);
            Assert.Throws<ArgumentException>(() => urov.Delay1 = -10);
            Assert.Throws<ArgumentException>(() => urov.Delay2 = 15);
            Assert.Equal(0x3232, urov.Encode());
            // The asserted words fit each delay in tenths in one byte: 120 becomes 0x0C in the low
            // byte and 30 becomes 0x03 in the high byte.
            Assert.Equal(0x030C, new UROVConfig(120, 30).Encode());
            var decoded = new UROVConfig(0x030C);
            Assert.Equal((120, 30), (decoded.Delay1, decoded.Delay2));
            Assert.Throws<ArgumentException>(() => new UROVConfig(0x0033));
        }

        static JournalRecord Record(ushort code, byte sign = 2)
        {
            // Built as AddRecord builds one: 104 in byte 0, record number 9 in bytes 2-3, event
            // code in bytes 12-13, start sign in byte 15. The time bytes are zero, and the date is
            // passed in separately.
            var bytes = new List<byte>(new byte[16]) { [0] = 104, [3] = 9, [12] = (byte)(code >> 8), [13] = (byte)code, [15] = sign };
            return new JournalRecord(bytes, new DateTime(2030, 1, 2), true);
        }

        [Theory]
        [InlineData(0x292C, 2, "МТЗ-1", "пуск")]
        [InlineData(0x2B2C, 1, "МТЗ-3", "стоп")]
        [InlineData(0x352F, 2, "БССДЗ", "сброс")]
        [InlineData(0x372F, 1, "БССДЗ", "питание выкл")]
        [InlineData(0x362F, 2, "БССДЗ", "настройки вход")]
        [InlineData(0x052D, 2, "ЦБ выход вкл", "RL1 RL3")]
        [InlineData(0x2005, 2, "УИР:05", "Работа УИР в норме")]
        [InlineData(0x2205, 2, "УИР:05 вход 2", "обнаружено ДЗ")]
        [InlineData(0x3005, 1, "УИР:05", "связь восстановлена")]
        [InlineData(0x3305, 2, "УИР:05 вход 3", "тест ошибка")]
        [InlineData(0x3405, 2, "УИР:05", "выход вкл")]
        public void JournalRecordTexts(int code, byte sign, string message, string info)
        {
            // Sign 1 turns the same event into its ending text. 0x372F reads as power off here,
            // while the journal read of RelayUnit's sign-2 power record gives power on.
            var r = Record((ushort)code, sign);
            Assert.Equal((message, info), (r.Message, r.AdditionalInfo));
            Assert.Equal(9, r.RecordNumber);
        }

        [Fact]
        public void JournalRecordWithABadStartSignIsRefused()
        {
            // Only start signs 1 and 2 appear in the accepted cases, and 3 is refused when the
            // record is built.
            Assert.Throws<ArgumentException>(() => Record(0x372F, 3));
        }
    }
}
