using System.Collections.Generic;

namespace DalreRia.Modbus
{
    /// <summary>
    /// Register helpers that pack bits into a ushort. hbit and lbit bound the bits used.
    /// </summary>
    public interface IModbusRTUDevice
    {
        bool IsBusConnected { get; }
        bool IsResponding { get; }
        ushort PackBoolArray(bool[] bits);
        float TwoRegsToFloat(List<ushort> regsData);
        bool[] UnpackBoolArray(ushort v, int hbit = 15, int lbit = 0);
    }

    /// <summary>
    /// Standard Modbus function codes. WriteRegisters (16) is the one used by ClearRegistrator.
    /// </summary>
    public enum ModbusFunctions : byte
    {
        ReadCoils = 1,
        ReadDiscreteInputs = 2,
        ReadHoldingRegisters = 3,
        ReadInputRegisters = 4,
        WriteCoil = 5,
        WriteRegister = 6,
        WriteCoils = 15,
        WriteRegisters = 16,
    }

    /// <summary>
    /// Result codes of the bus calls; 0 means the device answered without an error.
    /// </summary>
    public enum ModbusError : byte
    {
        NO_ERROR = 0,
    }
}
