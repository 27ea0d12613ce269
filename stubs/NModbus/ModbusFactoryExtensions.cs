// Stand-in replacing the NModbus.Serial NuGet package: RTU master creation over a SerialPort.
using System.IO.Ports;

namespace NModbus.Serial
{
    public static class ModbusFactoryExtensions
    {
        public static IModbusSerialMaster CreateRtuMaster(this IModbusFactory factory, SerialPort serialPort)
            => new ModbusRtuMaster(serialPort);
    }
}
