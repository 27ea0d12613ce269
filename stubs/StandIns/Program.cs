// Stand-ins for what ProComm talks to and that is not part of it: the chromatograph workstation,
// the HJ212 and UniMind platforms, and the Modbus / ADAM devices. One verb each; each verb's file
// says at its top what it stands for.
namespace StandIns
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string verb = args.Length > 0 ? args[0] : "";
            string[] rest = args.Skip(1).ToArray();
            switch (verb)
            {
                case "workstation": return Workstation.Run(rest);
                case "hj212-server": return Hj212Server.Run(rest);
                case "modbus-tcp": return ModbusTcp.Run(rest);
                case "modbus-rtu": return ModbusRtu.Run(rest);
                case "adam4024": return Adam4024.Run(rest);
                case "unimind-server": return UniMindServer.Run(rest);
            }
            Console.Error.WriteLine("usage: StandIns workstation|hj212-server|modbus-tcp|modbus-rtu|adam4024|unimind-server ARGS...");
            return 2;
        }
    }
}
