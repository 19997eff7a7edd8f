/*
 * Caches a register value that is read or written through supplied delegates. Value and IsInited
 * change only when the delegate reports success, so a failed read keeps the last good value.
 */
namespace DalreRia
{
	public class RegisterParameterReadonly<ValueType> where ValueType : unmanaged
	{
		public delegate bool ReadFunc(ushort regAddress, out ValueType data);
		protected ReadFunc readFunc;
		public bool IsInited { get; protected set; } 
		public ValueType Value { get; protected set; }
		protected readonly ushort regAddr;
		/// <summary>
		/// Marks the value as initialized without calling the read or write delegate.
		/// </summary>
		public void SetValue(ValueType newValue)
		{ IsInited = true; Value = newValue; }
		public RegisterParameterReadonly(ushort reg, ReadFunc readFunction)
		{ regAddr = reg; readFunc = readFunction; }
		public virtual bool Read()
		{
			bool result = readFunc(regAddr, out ValueType value);
			if (result) { Value = value; IsInited = true; }
			return result;
		}
	}

	public class RegisterParameter<ValueType> : RegisterParameterReadonly<ValueType> where ValueType : unmanaged
	{
		public delegate bool WriteFunc(ushort regAddress, ValueType data);
		protected WriteFunc writeFunc;
		private ushort writeRegAddr;

		/// <summary>
		/// Writes go to reg_write when it is given, and to the read register otherwise.
		/// </summary>
		public RegisterParameter(ushort reg, ReadFunc readFunction, WriteFunc writeFunction, ushort? reg_write = null) : base(reg, readFunction)
		{ writeFunc = writeFunction; writeRegAddr = reg_write == null ? reg : reg_write.Value; }

		public virtual bool Write(ValueType value)
		{
			bool result = writeFunc(writeRegAddr, value);
			if (result) { Value = value; IsInited = true; }
			return result;
		}
	}
}
