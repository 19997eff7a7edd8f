/*
 * Runs DeviceConfigurator's jobs against a RelayUnit reached through a UnitPair. Each test points
 * a configurator's ComPortName at the pair's PcPort, calls Connect, runs jobs that return an empty
 * string on success and an error text otherwise, then calls Disconnect. RelayUnit keeps its
 * registers, clock offset and journal for the life of the pair, so a second configurator on the
 * same pair reads back what the first one wrote. It adds a power-on record when it opens and one
 * settings record for each accepted write below its clock registers, and the journal counts below
 * rest on that.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DalreRia.LogService;
using RALBELIA.HW;

namespace RALBELIA.Tests
{
    /// <summary>
    /// The program's device jobs, run as MainWindow and CommWindow join them: Connect, the calls,
    /// Disconnect, against the relay-unit stand-in.
    /// </summary>
    public class DeviceJobsTests
    {
        /// <summary>
        /// Uses the caller's LogService when one is given, so a test can inspect the messages the
        /// jobs log.
        /// </summary>
        static DeviceConfigurator Configurator(UnitPair unit, LogService log = null) =>
            new DeviceConfigurator(log ?? new LogService()) { ComPortName = unit.PcPort };

        /// <summary>
        /// OutputsConfig is nested three lists deep; flattening it in order lets two configurations
        /// be compared value by value.
        /// </summary>
        static IEnumerable<bool> Flatten(List<List<List<bool>>> outputs) => outputs.SelectMany(f => f.SelectMany(rl => rl));

        [Fact]
        public void UploadThenDownloadGivesTheSameSettings()
        {
            using var unit = new UnitPair();
            var hw = Configurator(unit);
            hw.UIR[0].IsPollEnabled = true;
            hw.UIR[0].InputsSettings[1].FunctionS = "x";
            hw.UIR[42].InputsSettings[2].Function = 3;
            hw.UIR[42].InputsSettings[0].IsUIROutputEnabledWhenInputIsActive = true;
            hw.OutputsConfig[1][2][3] = true;
            hw.OutputsConfig[3][3][5] = true;
            hw.UROV.Delay1 = 120;
            hw.UROV.Delay2 = 30;
            // Connect has to succeed first, because the jobs refuse to run offline, as the last
            // test shows.
            Assert.True(hw.Connect());
            Assert.Equal("", hw.WriteUIRConfig());
            Assert.Equal("", hw.WriteOutputsConfig());
            Assert.Equal("", hw.WriteUROV());
            hw.Disconnect();

            // A separate configurator is used so that the compared values can only have come back
            // through the three reads.
            var fresh = Configurator(unit);
            Assert.True(fresh.Connect());
            Assert.Equal("", fresh.ReadUIRConfig());
            Assert.Equal("", fresh.ReadOutputsConfig());
            Assert.Equal("", fresh.ReadUROV());
            fresh.Disconnect();
            Assert.Equal(hw.UIR.Select(u => u.Encode()), fresh.UIR.Select(u => u.Encode()));
            Assert.Equal(Flatten(hw.OutputsConfig), Flatten(fresh.OutputsConfig));
            Assert.Equal((120, 30), (fresh.UROV.Delay1, fresh.UROV.Delay2));
        }

        [Fact]
        public void ClockIsSetAndReadBackSynced()
        {
            using var unit = new UnitPair();
            var log = new LogService();
            var hw = Configurator(unit, log);
            Assert.True(hw.Connect());
            // No clock write has happened yet, so RelayUnit's clockSetAt is null and ClockBytes
            // sets bit 7 of the minute byte, which is read as not synced.
            Assert.Equal("", hw.GetCurrentTime(out _, out bool synced));
            Assert.False(synced);
            // 16 March 2031 falls on a Sunday, so ClockBytes packs weekday 7 into bits 5-7 of the
            // day byte: 16 | 7 << 5 = 0xF0.
            var sunday = new DateTime(2031, 3, 16, 22, 59, 58);
            Assert.Equal("", hw.SetCurrentTime(sunday));
            Assert.Equal("", hw.GetCurrentTime(out DateTime read, out synced));
            hw.Disconnect();
            Assert.True(synced);
            // RelayUnit's clock runs on from the moment it was set, so the value read back can
            // only be at or after the value written; 5 s allows for the time between the two
            // calls.
            Assert.InRange((read - sunday).TotalSeconds, 0, 5);
            // The unit reports Sunday as 7: it must not be taken for a wrong weekday.
            Assert.DoesNotContain(log.Messages, m => m.Type == LogTypes.Error);
        }

        [Fact]
        public void JournalIsReadNewestFirstUpToItsLengthAndKeptInAFile()
        {
            using var unit = new UnitPair();
            var hw = Configurator(unit);
            Assert.True(hw.Connect());
            // The power-on record and one settings record a write: 65 records or more.
            for (int i = 0; i < 64; i++) Assert.Equal("", hw.WriteUROV());
            // With the default length the read stops at 64 records, although RelayUnit holds 65.
            Assert.Equal("", hw.ReadJournal());
            Assert.Equal(64, hw.Journal.Count);
            hw.IsJournalLength128 = true;
            Assert.Equal("", hw.ReadJournal());
            hw.Disconnect();
            Assert.Equal(65, hw.Journal.Count);
            // Newest first: numbers 65 down to 1, where 1 is the power-on record added when
            // RelayUnit opened.
            Assert.Equal(Enumerable.Range(1, hw.Journal.Count).Reverse(), hw.Journal.Select(r => r.RecordNumber));
            Assert.Equal("настройки вход", hw.Journal[0].AdditionalInfo);
            Assert.Equal("питание вкл", hw.Journal[64].AdditionalInfo);

            string file = Path.GetTempFileName();
            Assert.Equal("", hw.SaveJournalToFile(file));
            // The configurator that loads the file is never connected, so loading a journal file
            // does not need the device.
            var opened = new DeviceConfigurator();
            Assert.Equal("", opened.LoadJournalFromFile(file));
            File.Delete(file);
            Assert.Equal(hw.Journal.Select(r => r.ToFileString()), opened.Journal.Select(r => r.ToFileString()));
        }

        [Fact]
        public void ClearedJournalReadsEmpty()
        {
            using var unit = new UnitPair();
            var hw = Configurator(unit);
            Assert.True(hw.Connect());
            // RelayUnit empties its journal only on a one-register write of 0x5555 to register
            // 320. Past the end, Record gives 16 zero bytes, which have to read as no records.
            Assert.True(hw.ClearRegistrator());
            Assert.Equal("", hw.ReadJournal());
            hw.Disconnect();
            Assert.Empty(hw.Journal);
        }

        [Fact]
        public void SessionErrorsReachTheLogSubscribers()
        {
            // No RelayUnit is attached to this pair, so nothing answers and ReadUROV fails after
            // Connect has succeeded.
            using var silent = new UnitPair(withUnit: false);
            var log = new LogService();
            var messages = new List<string>();
            log.NewLogMessage += m => messages.Add(m.Message);
            var hw = Configurator(silent, log);
            Assert.True(hw.Connect());
            Assert.Equal("Ошибка чтения данных из устройства", hw.ReadUROV());
            hw.Disconnect();
            Assert.Contains(messages, m => m.EndsWith("ReadUROVConfig: Ошибка чтения конфигурации УРОВ из устройства: 255"));
        }

        [Fact]
        public void DeviceCallsWithoutConnectAreRefused()
        {
            // No Connect and no port name: both calls are refused with the offline text.
            var hw = new DeviceConfigurator();
            Assert.Equal("Данная операция возможна только в режиме онлайн", hw.ReadJournal());
            Assert.EndsWith("только в режиме онлайн", hw.SetCurrentTime(DateTime.Now));
        }
    }
}
