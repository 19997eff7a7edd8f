// Stand-in for the БССДЗ relay unit, which is a device and is not rebuilt here: a Modbus RTU slave
// at address 1 on one end of a virtual null-modem pair, written from what RALBELIA and DalreRia send
// and decode. Start: dotnet run --project stubs/BSSDZ -- PORT
using System;
using System.Collections.Generic;
using System.IO.Ports;

namespace BSSDZ
{
    public class RelayUnit
    {
        const byte ADDRESS = 1;
        // Holding registers: 1..43 UIR words (0 unused), 44..51 outputs, 52 UROV, 53..56 clock,
        // 57..64 newest journal record, 65..72 the record the journal walk stands at.
        const int CLOCK = 53, LAST_REC = 57, CUR_REC = 65, TABLE_END = 73, CLEAR = 320;
        const int JOURNAL_SIZE = 128, COILS_COUNT = 256;
        const ushort EVENT_POWER = 0x372F, EVENT_SETTINGS = 0x362F;

        readonly SerialPort port;
        readonly ushort[] regs = new ushort[CLOCK];
        readonly bool[] coils = new bool[COILS_COUNT];
        readonly List<byte[]> journal = new List<byte[]>(); // newest first
        int walk, recordNumber;
        TimeSpan clockOffset;
        DateTime? clockSetAt;
        volatile bool running = true;

        public static void Main(string[] args)
        {
            if (args.Length != 1) { Console.WriteLine("usage: BSSDZ PORT"); return; }
            Console.WriteLine($"БССДЗ (стенд) на {args[0]}, адрес {ADDRESS}, 9600 8N1");
            new RelayUnit(args[0]).Run();
        }

        public RelayUnit(string portName)
        {
            port = new SerialPort(portName, 9600, Parity.None, 8, StopBits.One) { ReadTimeout = 100 };
            port.Open();
            AddRecord(EVENT_POWER);
        }

        public void Stop() => running = false;

        public void Run()
        {
            while (running)
            {
                try
                {
                    byte[] reply = Answer(ReadFrame());
                    if (reply != null) port.Write(reply, 0, reply.Length);
                }
                catch (TimeoutException) { } // no frame, or a frame cut short: dropped
            }
            port.Close();
        }

        byte[] ReadBytes(int n)
        {
            var b = new byte[n];
            for (int got = 0; got < n;) got += port.Read(b, got, n - got);
            return b;
        }

        byte[] ReadFrame()
        {
            var frame = new List<byte>(ReadBytes(2));
            byte func = frame[1];
            if (func >= 1 && func <= 6) frame.AddRange(ReadBytes(6));
            else if (func == 15 || func == 16)
            {
                frame.AddRange(ReadBytes(5));
                frame.AddRange(ReadBytes(frame[6] + 2));
            }
            else
            {
                // The length of an unknown request is not known: what follows it is dropped.
                System.Threading.Thread.Sleep(20);
                port.DiscardInBuffer();
                return frame.ToArray();
            }
            byte[] f = frame.ToArray();
            ushort crc = Checksum(f, f.Length - 2);
            return f[f.Length - 2] == (byte)crc && f[f.Length - 1] == (byte)(crc >> 8) ? f : null;
        }

        static ushort Checksum(byte[] data, int length)
        {
            int crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++) crc = (crc >> 1) ^ ((crc & 1) * 0xA001);
            }
            return (ushort)crc;
        }

        static byte[] Reply(byte func, params byte[] body)
        {
            var r = new List<byte> { ADDRESS, func };
            r.AddRange(body);
            ushort crc = Checksum(r.ToArray(), r.Count);
            r.Add((byte)crc);
            r.Add((byte)(crc >> 8));
            return r.ToArray();
        }

        static byte[] Error(byte func, byte code) => Reply((byte)(func | 0x80), code);

        byte[] Answer(byte[] f)
        {
            if (f == null || f[0] != ADDRESS) return null;
            byte func = f[1];
            if (f.Length < 8) return Error(func, 1);
            int a = f[2] << 8 | f[3], n = f[4] << 8 | f[5];
            byte[] echo = { f[2], f[3], f[4], f[5] };
            switch (func)
            {
                case 1:
                case 2:
                    return ReadCoils(func, a, n);
                case 3:
                case 4:
                    return ReadRegisters(func, a, n);
                case 5:
                    if (a >= COILS_COUNT) return Error(func, 2);
                    if (n != 0xFF00 && n != 0) return Error(func, 3);
                    coils[a] = n == 0xFF00;
                    return Reply(func, echo);
                case 15:
                    if (a + n > COILS_COUNT) return Error(func, 2);
                    if (f[6] != (n + 7) / 8) return Error(func, 3);
                    for (int i = 0; i < n; i++) coils[a + i] = (f[7 + i / 8] & (1 << i % 8)) != 0;
                    return Reply(func, echo);
                case 6:
                    return WriteRegisters(func, a, new[] { (ushort)n }) ?? Reply(func, echo);
                case 16:
                    if (f[6] != 2 * n) return Error(func, 3);
                    var values = new ushort[n];
                    for (int i = 0; i < n; i++) values[i] = (ushort)(f[7 + 2 * i] << 8 | f[8 + 2 * i]);
                    if (a == CLEAR && n == 1)
                    {
                        if (values[0] == 0x5555) journal.Clear();
                        return Reply(func, echo);
                    }
                    return WriteRegisters(func, a, values) ?? Reply(func, echo);
                default:
                    return Error(func, 1);
            }
        }

        /// <summary>
        /// Coils are packed eight to a byte, the first coil in the lowest bit, as Modbus sends them.
        /// </summary>
        byte[] ReadCoils(byte func, int a, int n)
        {
            if (n < 1 || a + n > COILS_COUNT) return Error(func, 2);
            var body = new byte[1 + (n + 7) / 8];
            body[0] = (byte)(body.Length - 1);
            for (int i = 0; i < n; i++) if (coils[a + i]) body[1 + i / 8] |= (byte)(1 << i % 8);
            return Reply(func, body);
        }

        byte[] ReadRegisters(byte func, int a, int n)
        {
            if (n < 1 || n > 125 || a + n > TABLE_END) return Error(func, 2);
            if (a == LAST_REC) walk = 0;
            else if (a == CUR_REC && walk < journal.Count) walk++;
            var body = new List<byte> { (byte)(2 * n) };
            for (int r = a; r < a + n; r++)
            {
                ushort v = r >= CUR_REC ? Word(Record(walk), r - CUR_REC)
                    : r >= LAST_REC ? Word(Record(0), r - LAST_REC)
                    : r >= CLOCK ? Word(ClockBytes(), r - CLOCK)
                    : regs[r];
                body.Add((byte)(v >> 8));
                body.Add((byte)v);
            }
            return Reply(func, body.ToArray());
        }

        /// <summary>
        /// Stores settings registers and sets the clock; returns an error reply, or null when the
        /// write is accepted.
        /// </summary>
        byte[] WriteRegisters(byte func, int a, ushort[] v)
        {
            int end = a + v.Length;
            // The clock is set only by a write of all four of its registers.
            bool clock = end > CLOCK;
            if (end > LAST_REC || (clock && (a > CLOCK || end < LAST_REC))) return Error(func, 2);
            if (clock)
            {
                int c = CLOCK - a;
                ushort ms = v[c], hourMinute = v[c + 1], monthDay = v[c + 2];
                try
                {
                    var t = new DateTime(2000 + v[c + 3], monthDay >> 8, monthDay & 0x1F, hourMinute >> 8, hourMinute & 0xFF, ms / 1000, ms % 1000);
                    clockOffset = t - DateTime.Now;
                    clockSetAt = DateTime.Now;
                }
                catch (ArgumentOutOfRangeException) { return Error(func, 3); }
            }
            if (a < CLOCK)
            {
                Array.Copy(v, 0, regs, a, Math.Min(end, CLOCK) - a);
                AddRecord(EVENT_SETTINGS);
            }
            return null;
        }

        static ushort Word(byte[] bytes, int i) => (ushort)(bytes[2 * i] << 8 | bytes[2 * i + 1]);

        byte[] Record(int i) => i < journal.Count ? journal[i] : new byte[16];

        /// <summary>
        /// The clock in the unit's layout: milliseconds within the minute, hours, minutes with bit 7
        /// set while the clock has not been set in the last 24 hours, month, day with the weekday
        /// (Monday 1 .. Sunday 7) in bits 5-7, 0, year minus 2000.
        /// </summary>
        byte[] ClockBytes()
        {
            DateTime t = DateTime.Now + clockOffset;
            bool synced = clockSetAt != null && DateTime.Now - clockSetAt.Value < TimeSpan.FromHours(24);
            int ms = t.Second * 1000 + t.Millisecond;
            int weekday = t.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)t.DayOfWeek;
            return new byte[] { (byte)(ms >> 8), (byte)ms, (byte)t.Hour, (byte)(t.Minute | (synced ? 0 : 0x80)),
                (byte)t.Month, (byte)(t.Day | weekday << 5), 0, (byte)(t.Year - 2000) };
        }

        /// <summary>
        /// A journal record: 104, 0, record number, time, event code, 0, 2 (start of the event).
        /// </summary>
        void AddRecord(ushort code)
        {
            recordNumber++;
            var r = new byte[16];
            r[0] = 104;
            r[2] = (byte)(recordNumber >> 8);
            r[3] = (byte)recordNumber;
            ClockBytes().CopyTo(r, 4);
            r[12] = (byte)(code >> 8);
            r[13] = (byte)code;
            r[15] = 2;
            journal.Insert(0, r);
            if (journal.Count > JOURNAL_SIZE) journal.RemoveAt(JOURNAL_SIZE);
        }
    }
}
