// PLACEHOLDER: verb 'modbus-rtu', to be written.
namespace StandIns
{
    public static class ModbusRtu
    {
        public static int Run(string[] args)
        {
            throw new NotImplementedException();
        }
    }
}
