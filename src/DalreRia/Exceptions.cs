/*
 * Defines the exceptions the bus code throws: mutex wait timeouts, replies of the wrong shape and
 * checksum mismatches. Each one has a default Russian message that a caller may replace.
 */
using System;

namespace DalreRia
{
	[Serializable]
	internal class MutexTimeoutException : Exception
	{		public MutexTimeoutException(string descr = "Превышено время ожидания освобождения мьютекса") : base(descr)
		{		}
	}
	[Serializable]
	internal class WrongResponseException : Exception
	{		public WrongResponseException(string descr = "Полученн неверный ответ от устройства") : base(descr)
		{		}
	}
	[Serializable]
	internal class CRCErrorException : Exception
	{		public CRCErrorException(string descr = "Ошибка CRC") : base(descr)
		{		}
	}
}
