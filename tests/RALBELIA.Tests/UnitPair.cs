using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using BSSDZ;

namespace RALBELIA.Tests
{
    /// <summary>
    /// A socat null-modem pair with the relay-unit stand-in running on one end (UnitPort), unless a
    /// test answers there itself; PcPort is the other end.
    /// </summary>
    public sealed class UnitPair : IDisposable
    {
        readonly string dir = Directory.CreateTempSubdirectory("bssdz").FullName;
        readonly Process socat;
        readonly RelayUnit unit;
        readonly Thread thread;

        public string PcPort => Path.Combine(dir, "pc");
        public string UnitPort => Path.Combine(dir, "unit");

        public UnitPair(bool withUnit = true)
        {
            socat = Process.Start("socat", $"pty,raw,echo=0,link={UnitPort} pty,raw,echo=0,link={PcPort}");
            for (int i = 0; i < 50 && !(File.Exists(UnitPort) && File.Exists(PcPort)); i++) Thread.Sleep(100);
            if (!withUnit) return;
            unit = new RelayUnit(UnitPort);
            thread = new Thread(unit.Run);
            thread.Start();
        }

        public void Dispose()
        {
            unit?.Stop();
            thread?.Join();
            socat.Kill();
            socat.WaitForExit();
            Directory.Delete(dir, true);
        }
    }
}
