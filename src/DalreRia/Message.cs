namespace DalreRia
{
	/// <summary>
	/// Base for frames that keep their raw bytes and the checksum computed or received with them.
	/// </summary>
	public abstract class Message
	{
		public bool IsValid { get; protected set; }
		public bool IsCrcOk { get; protected set; }
		protected System.Collections.Generic.List<byte> RawData;
		/// <summary>
		/// Контрольная сумма, присоединяемая к сообщению
		/// </summary>
		protected byte[] CRCData = null;
	}
}
