/*
 * Sends a text command over the serial port and returns one reply line. The bus mutex is held for
 * the whole exchange, so poll actions using the same mutex cannot interleave with it.
 */
using System.Threading;

namespace DalreRia
{
	public class ASCIIBus : SerialBus
	{
		public ASCIIBus(string name, LogService.ILogService log) : base(name, log, 1000, 5000, 100, 10) { }
		public string Transact(string cmd)
		{
			if (!AccessMutex.WaitOne(MUTEXWAIT))
			{ throw new MutexTimeoutException("Превышено время ожидания освобождения мьютекса"); }
			try
			{
				// Both buffers are cleared first so that ReadLine sees only the reply to this
				// command.
				Port.DiscardOutBuffer();
				Port.DiscardInBuffer();
				Port.Write(cmd);
				Thread.Sleep(CommInterDelay);
				return Port.ReadLine();
			}
			finally { AccessMutex.ReleaseMutex(); }
		}
	}
}
