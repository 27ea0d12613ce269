// Stand-in replacing the NModbus NuGet package: public interfaces, factory and slave exception.
namespace NModbus
{
    public interface IModbusMaster : IDisposable
    {
        ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
        void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value);
    }

    public interface IModbusSerialMaster : IModbusMaster { }

    public interface IModbusFactory
    {
        IModbusMaster CreateMaster(System.Net.Sockets.TcpClient client);
    }

    public class ModbusFactory : IModbusFactory
    {
        public ModbusFactory() { }

        public IModbusMaster CreateMaster(System.Net.Sockets.TcpClient client) => new ModbusTcpMaster(client);
    }

    /// <summary>Thrown when the slave answers with an exception reply (function code | 0x80).</summary>
    public class SlaveException : Exception
    {
        public byte FunctionCode { get; }
        public byte SlaveExceptionCode { get; }

        public SlaveException(byte functionCode, byte exceptionCode)
            : base($"Modbus slave exception: function 0x{functionCode:X2}, exception code {exceptionCode}")
        {
            FunctionCode = functionCode;
            SlaveExceptionCode = exceptionCode;
        }
    }
}
