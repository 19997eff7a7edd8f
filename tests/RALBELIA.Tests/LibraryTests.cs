/*
 * Runs DalreRia's buses and device calls over a UnitPair. Either RelayUnit answers on the far end,
 * or the test opens the UnitPort end itself through Peer and plays the device with hand-built
 * frames. TestDevice makes ModbusRTUDevice's protected calls public, Bus attaches a NetSerialPort
 * at 9600 baud to a ModbusRTU, and Frame appends the CRC that a reply needs. Tests that play the
 * device run that side on its own thread through OnPeer and await it at the end, so a failure on
 * that side fails the test. Each test that connects calls Finish at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DalreRia;
using DalreRia.Modbus;

namespace RALBELIA.Tests
{
    /// <summary>
    /// A device class as a caller of the library writes one; it opens the protected calls.
    /// </summary>
    class TestDevice : ModbusRTUDevice
    {
        /// <summary>
        /// Unit address 1, the same address RelayUnit answers to; frames for any other address get
        /// no reply from it.
        /// </summary>
        public TestDevice(ModbusRTU bus) : base(bus, 1) { }
        public byte ForceCoils(ushort a, bool[] v) => ModbusForceMultipleCoils(a, v);
        public byte ForceCoils(ushort a, int n, byte[] data) => ModbusForceMultipleCoils(a, n, data);
        public byte ForceCoil(ushort a, bool v) => ModbusForceCoil(a, v);
        public byte ReadCoils(ushort a, ushort n, out List<bool> v) => ModbusReadCoils(a, n, out v);
        public byte ReadCoil(ushort a, out bool v) => ModbusReadCoil(a, out v);
        public byte ReadInputs(ushort a, ushort n, out List<bool> v) => ModbusReadDiscreteInputs(a, n, out v);
        public Dictionary<ushort, byte> WriteRegisters(Dictionary<ushort, ushort> v) => ModbusWriteRegisters(v);
        public byte WriteRegisters(ushort a, List<ushort> v, int chunk) => ModbusWriteMultipleRegisters(a, v, chunk);
        public byte ReadInputRegister(ushort a, out ushort v) => ModbusReadInputRegister(a, out v);
        public byte ReadInputRegisters(ushort a, ushort n, out List<ushort> v) => ModbusReadInputRegisters(a, n, out v);
        public byte ReadHoldingRegisters(ushort a, ushort n, out List<ushort> v, int chunk) => ModbusReadHoldingRegisters(a, n, out v, chunk);
        /// <summary>
        /// Read and Write turn the byte result (0 on success) into a bool, the shape
        /// RegisterParameter takes as its reader and writer.
        /// </summary>
        public bool Read(ushort a, out ushort v) => ModbusReadHoldingRegister(a, out v) == 0;
        public bool Write(ushort a, ushort v) => ModbusWriteRegister(a, v) == 0;
    }

    /// <summary>
    /// DalreRia's jobs through a ModbusRTU bus on a socat pair, with the stand-in or the test itself
    /// on the other end.
    /// </summary>
    public class LibraryTests
    {
        /// <summary>
        /// A path in the temp folder that no serial port opens, for buses that must never connect.
        /// </summary>
        static readonly string NoPort = Path.Combine(Path.GetTempPath(), "no-such-port");

        static ModbusRTU Bus(string port)
        {
            var bus = new ModbusRTU("test");
            bus.AttachPort(new NetSerialPort(port, 9600, SerialPortParity.None, SerialPortStopBits.One), 9600);
            return bus;
        }

        /// <summary>
        /// BitConverter gives the CRC in host byte order, low byte first on little-endian machines.
        /// That is the order RelayUnit's ReadFrame checks and the order ModbusRTUMessage.Assemble
        /// produces.
        /// </summary>
        static byte[] Frame(params byte[] b) => b.Concat(BitConverter.GetBytes(CRC.Crc16(b))).ToArray();

        static SerialPort Peer(UnitPair pair)
        {
            // The 5 s read timeout makes the device side throw, instead of hanging, when no
            // request arrives.
            var peer = new SerialPort(pair.UnitPort, 9600) { ReadTimeout = 5000 };
            peer.Open();
            return peer;
        }

        /// <summary>
        /// Runs the peer's side on a thread of its own, so that it answers in time while the thread
        /// pool is busy with other tests.
        /// </summary>
        static Task OnPeer(Action peerSide) => Task.Factory.StartNew(peerSide, TaskCreationOptions.LongRunning);

        /// <summary>
        /// Answers each 8-byte request that arrives at the peer with the next reply.
        /// </summary>
        static Task Answer(SerialPort peer, params byte[][] replies) => OnPeer(() =>
        {
            foreach (byte[] reply in replies)
            {
                // Eight bytes is the length of every request these tests send to Answer: address,
                // function, two address bytes, two count or value bytes, and two CRC bytes.
                peer.BaseStream.ReadExactly(new byte[8]);
                peer.Write(reply, 0, reply.Length);
            }
        });

        [Fact]
        public void CoilsAreForcedAndReadBack()
        {
            using var unit = new UnitPair();
            var bus = Bus(unit.PcPort);
            Assert.True(bus.Connect());
            var d = new TestDevice(bus);
            bool[] coils = { true, false, true, true, false, false, false, true, false, true, false, false, false, false, false, true };
            // Sixteen coils starting at coil 8 go out as a force-multiple request with a byte
            // count of 2. RelayUnit rejects the request unless the count equals (n + 7) / 8.
            Assert.Equal(0, d.ForceCoils(8, coils));
            // The first coil of a byte is its lowest bit, as on any Modbus device.
            Assert.Equal(0, d.ForceCoils(30, 3, new byte[] { 0x05 }));
            // Coil 9 is the second in the array, which is why coils[1] is set before the
            // comparison.
            Assert.Equal(0, d.ForceCoil(9, true));
            Assert.Equal(0, d.ReadCoils(8, 16, out List<bool> read));
            coils[1] = true;
            Assert.Equal(coils, read);
            Assert.Equal(0, d.ReadCoil(32, out bool on));
            Assert.True(on);
            // RelayUnit answers function 2 from the same coil table as function 1, so the discrete
            // inputs show the coils forced above.
            Assert.Equal(0, d.ReadInputs(30, 3, out List<bool> inputs));
            Assert.Equal(new[] { true, false, true }, inputs);
            // All 256 coils in one request: the byte count is 32, and a + n = 256 is still inside
            // RelayUnit's COILS_COUNT.
            bool[] all = Enumerable.Range(0, 256).Select(i => i % 3 == 0).ToArray();
            Assert.Equal(0, d.ForceCoils(0, all));
            Assert.Equal(0, d.ReadCoils(0, 256, out List<bool> back));
            Assert.Equal(all, back);
            bus.Finish();
        }

        [Fact]
        public void RegistersAreWrittenAndReadBack()
        {
            using var unit = new UnitPair();
            var bus = Bus(unit.PcPort);
            Assert.True(bus.Connect());
            var d = new TestDevice(bus);
            // Register 52 lies below the clock registers that start at 53, so RelayUnit stores the
            // value and adds a settings record.
            Assert.True(d.Write(52, 0x1234));
            // An empty dictionary means that no register reported an error code.
            Assert.Empty(d.WriteRegisters(new Dictionary<ushort, ushort> { [1] = 0x8210, [2] = 7 }));
            var values = Enumerable.Range(0, 20).Select(i => (ushort)(i * 300)).ToList();
            // Registers 10..29, written with a chunk size of 8, which is smaller than the 20
            // values. The largest value, 19 * 300 = 5700, fits in a ushort.
            Assert.Equal(0, d.WriteRegisters(10, values, 8));
            // RelayUnit serves functions 3 and 4 from the same table, so an input-register read
            // returns the holding value written above.
            Assert.Equal(0, d.ReadInputRegister(52, out ushort one));
            Assert.Equal(0x1234, one);
            Assert.Equal(0, d.ReadInputRegisters(1, 2, out List<ushort> two));
            Assert.Equal(new ushort[] { 0x8210, 7 }, two);
            Assert.Equal(0, d.ReadHoldingRegisters(10, 20, out List<ushort> chunked, 8));
            Assert.Equal(values, chunked);

            // A one-register read reply is 7 bytes: address, function, byte count 2, two data
            // bytes and the CRC.
            byte[] reply = new byte[7];
            Assert.True(d.Transact(new ModbusRTUMessage(1, 52, ModbusFunctions.ReadHoldingRegisters, 1).Assemble().ToArray(), ref reply, 7));
            Assert.Equal(Frame(1, 3, 2, 0x12, 0x34), reply);
            bus.Finish();
        }

        [Fact]
        public void PollingRunsTheActionsInTurn()
        {
            using var unit = new UnitPair();
            var bus = Bus(unit.PcPort);
            var d = new TestDevice(bus);
            var started = new List<int>();
            var finished = new List<int>();
            int reads = 0;
            bus.PollActionStarted += i => started.Add(i);
            bus.PollActionFinished += i => finished.Add(i);
            // Action 0 reads and counts its successes; action 1 writes. Two reads mean the actions
            // have run at least 0, 1, 0.
            bus.AddAction(() => { if (d.Read(52, out _)) reads++; });
            bus.AddAction(() => d.Write(52, 5));
            // Connect is never called here; the asserts that follow expect Start to leave the bus
            // connected and the device responding.
            bus.Start();
            Assert.True(SpinWait.SpinUntil(() => reads >= 2, 5000));
            Assert.True(bus.IsConnected);
            Assert.True(d.IsResponding);
            bus.Stop();
            // After Stop the device no longer counts as responding.
            Assert.False(d.IsResponding);
            Assert.Equal(new[] { 0, 1, 0 }, started.Take(3));
            Assert.Equal(new[] { 0, 1, 0 }, finished.Take(3));
            // An action that throws ends the polling, and Stop finds it ended.
            bus.AddAction(() => throw new InvalidOperationException());
            bus.Start();
            Assert.True(SpinWait.SpinUntil(() => !bus.IsPolling, 5000));
            bus.Stop();
            bus.Finish();
        }

        [Fact]
        public void PollingAMissingPortRetriesWithoutRunningActions()
        {
            // The port never opens, so PollActionStarted keeps firing on each retry while the
            // action itself never runs.
            var bus = Bus(NoPort);
            int runs = 0, tries = 0;
            bus.PollActionStarted += i => tries++;
            bus.AddAction(() => runs++);
            bus.Start();
            Assert.True(SpinWait.SpinUntil(() => tries >= 3, 5000));
            bus.Stop();
            Assert.Equal(0, runs);
            Assert.False(bus.IsConnected);
        }

        [Fact]
        public async Task TextBusReturnsTheAnsweredLine()
        {
            using var pair = new UnitPair(withUnit: false);
            using var peer = Peer(pair);
            // The peer reads exactly the 5 bytes of "*IDN?". It answers with the command echoed
            // and a newline, and Transact has to return the line without the newline.
            var bus = new ASCIIBus("text", null);
            bus.AttachPort(new NetSerialPort(pair.PcPort, 9600, SerialPortParity.None, SerialPortStopBits.One), 9600);
            Assert.True(bus.Connect());
            var answer = OnPeer(() =>
            {
                var cmd = new byte[5];
                peer.BaseStream.ReadExactly(cmd);
                peer.Write("OK " + System.Text.Encoding.ASCII.GetString(cmd) + "\n");
            });
            Assert.Equal("OK *IDN?", bus.Transact("*IDN?"));
            await answer;
            bus.Finish();
        }

        [Fact]
        public void RegisterParameterKeepsItsValueWhenACallFails()
        {
            using var unit = new UnitPair();
            var bus = Bus(unit.PcPort);
            Assert.True(bus.Connect());
            var d = new TestDevice(bus);
            // The parameter reads and writes register 52 through the device, which RelayUnit
            // stores.
            var p = new RegisterParameter<ushort>(52, d.Read, d.Write);
            Assert.True(p.Write(0x0A0B));
            // The register is changed behind the parameter, so the later Read must fetch the new
            // value rather than keep 0x0A0B.
            Assert.True(d.Write(52, 0x0C0D));
            Assert.True(p.Read());
            Assert.Equal(0x0C0D, p.Value);

            // RelayUnit rejects register 400 both ways: a read fails its a + n > TABLE_END check,
            // and a write fails end > LAST_REC. So both calls fail and Value keeps the 7 set
            // locally.
            var outside = new RegisterParameter<ushort>(400, d.Read, d.Write);
            outside.SetValue(7);
            Assert.False(outside.Read());
            Assert.False(outside.Write(8));
            Assert.Equal(7, outside.Value);
            bus.Finish();
        }

        [Fact]
        public async Task RepliesArrivingInPiecesAreReadWhole()
        {
            using var pair = new UnitPair(withUnit: false);
            using var peer = Peer(pair);
            var bus = Bus(pair.PcPort);
            Assert.True(bus.Connect());
            var d = new TestDevice(bus);
            byte[] reply = Frame(1, 3, 2, 0x12, 0x34);
            // The same split reply is sent twice: once for d.Read and once for the raw Transact.
            // Each time 4 bytes are sent, then after a 300 ms pause the remaining 3.
            var answer = OnPeer(() =>
            {
                for (int i = 0; i < 2; i++)
                {
                    peer.BaseStream.ReadExactly(new byte[8]);
                    peer.Write(reply, 0, 4);
                    Thread.Sleep(300);
                    peer.Write(reply, 4, 3);
                }
            });
            Assert.True(d.Read(52, out ushort value));
            Assert.Equal(0x1234, value);
            byte[] raw = new byte[7];
            Assert.True(d.Transact(new ModbusRTUMessage(1, 52, ModbusFunctions.ReadHoldingRegisters, 1).Assemble().ToArray(), ref raw, 7));
            Assert.Equal(reply, raw);
            await answer;
            bus.Finish();
        }

        [Fact]
        public void WriteReplyKeepsSixteenBitAddressAndCount()
        {
            using var pair = new UnitPair(withUnit: false);
            using var peer = Peer(pair);
            var port = new NetSerialPort(pair.PcPort, 9600, SerialPortParity.None, SerialPortStopBits.One);
            port.Open();
            // A function-15 reply for address 0x012C = 300 and count 0x0100 = 256. Both values
            // need their high byte, so a parser that kept only one byte would read 44 and 0.
            peer.Write(Frame(1, 15, 1, 0x2C, 1, 0), 0, 8);
            var reply = new ModbusRTUMessage();
            reply.Receive(port);
            port.Close();
            Assert.True(reply.IsCrcOk);
            Assert.Equal((300, 256), (reply.Address, reply.CoilsCount));
        }

        [Fact]
        public void RtuFrameCarriesTheModbusCrc()
        {
            // Reading ten holding registers from address 0 at unit 1; the CRC 0xCDC5 goes out low
            // byte first as C5 CD.
            Assert.Equal(new byte[] { 1, 3, 0, 0, 0, 0x0A, 0xC5, 0xCD }, new ModbusRTUMessage(1, 0, ModbusFunctions.ReadHoldingRegisters, 10).Assemble());
        }

        [Fact]
        public async Task ExceptionsAreRetriedAndDeviceErrorsAreNot()
        {
            using var pair = new UnitPair(withUnit: false);
            using var peer = Peer(pair);
            var bus = Bus(pair.PcPort);
            Assert.True(bus.Connect());
            var request = new ModbusRTUMessage(1, 0, ModbusFunctions.ReadHoldingRegisters, 1);
            var data = new List<byte>();
            // Nothing answers, so the call throws TimeoutException, and the peer's 24 waiting
            // bytes show the 8-byte request was sent three times.
            Assert.Throws<TimeoutException>(() => bus.ModbusFunction(request, ref data));
            Assert.Equal(3 * 8, peer.BytesToRead);
            peer.DiscardInBuffer();

            // An exception reply (0x83 with code 2) is returned to the caller as 2. The peer
            // finding no more bytes 100 ms later shows it was not resent.
            var answer = Answer(peer, Frame(1, 0x83, 2));
            Assert.Equal(2, bus.ModbusFunction(request, ref data));
            await answer;
            Thread.Sleep(100);
            Assert.Equal(0, peer.BytesToRead);
            bus.Finish();
        }

        [Fact]
        public async Task WrongEchoAndWrongCrcCountAsErrorsAgainstTheThreshold()
        {
            using var pair = new UnitPair(withUnit: false);
            using var peer = Peer(pair);
            var bus = Bus(pair.PcPort);
            // Threshold 1: the device still counts as responding at one error and stops at two, as
            // the asserts trace.
            var d = new TestDevice(bus) { ErrorCountThreshold = 1 };
            bus.AddAction(() => Thread.Sleep(1));
            // Polling is started with an idle action only so that the bus connects through Start.
            bus.Start();
            byte[] badCrc = Frame(1, 3, 2, 0, 42);
            // Flipping the high CRC byte makes the otherwise valid reply fail its CRC check.
            badCrc[6] ^= 0xFF;
            var answer = Answer(peer, Frame(1, 3, 2, 0, 42), Frame(1, 6, 0, 52, 0, 0), badCrc, badCrc, badCrc);
            Assert.True(SpinWait.SpinUntil(() => bus.IsConnected, 5000));

            Assert.True(d.Read(0, out ushort value));
            Assert.Equal(42, value);
            Assert.Equal(0, d.ErrorsCount);
            // The reply echoes value 0 for a write of 0x1234, so the write fails and counts one
            // error.
            Assert.False(d.Write(52, 0x1234));
            Assert.Equal(1, d.ErrorsCount);
            Assert.True(d.IsResponding);
            // The three bad-CRC replies are all used up by this one read, and ErrorsCount rises by
            // one for the whole read.
            Assert.False(d.Read(0, out _));
            Assert.Equal(2, d.ErrorsCount);
            Assert.False(d.IsResponding);
            await answer;
            bus.Finish();
        }

        [Fact]
        public async Task BusDelaysFollowTheBaudRate()
        {
            var port = new NetSerialPort(NoPort, 9600, SerialPortParity.None, SerialPortStopBits.One);
            var bus = new ModbusRTU("bus");
            bus.AttachPort(port, 9600);
            // At 1200 baud, eight times slower than 9600, both delays are eight times larger (32
            // and 800). At 115200 they stop at 1 and 25 instead of shrinking twelvefold.
            Assert.Equal((4, 100), (bus.CommDelay, bus.CommInterDelay));
            port.SetSpeed(115200);
            Assert.Equal((1, 25), (bus.CommDelay, bus.CommInterDelay));
            port.SetSpeed(1200);
            Assert.Equal((32, 800), (bus.CommDelay, bus.CommInterDelay));
            // A write to a port that is not open fails to the caller.
            await Assert.ThrowsAsync<InvalidOperationException>(() => port.WriteAsync(new byte[1], 0, 1));
        }
    }
}
