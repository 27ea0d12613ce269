// PLACEHOLDER: verb 'modbus-tcp', to be written.
namespace StandIns
{
    public static class ModbusTcp
    {
        public static int Run(string[] args)
        {
            throw new NotImplementedException();
        }
    }
}
