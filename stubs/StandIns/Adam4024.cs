// Stand-in for an ADAM-4024 four-channel 4-20 mA output module on an RS-485 line (DCON protocol, commands end with CR):
// "$AAM" answers "!AA4024" (the module name); "#AACn+dd.ddd" sets channel n (0-3) to that many mA and answers ">",
// a bad channel or value answers "?AA"; commands for other addresses get no answer. Each output is printed.
// Usage: adam4024 TTY [AA]   (TTY e.g. one end of `socat pty,raw,echo=0,link=A pty,raw,echo=0,link=B`; AA default 01)
using System.Globalization;
using System.Text;

namespace StandIns
{
    public static class Adam4024
    {
        /// <summary>mA now on each output channel.</summary>
        public static readonly double[] Outputs = new double[4];

        public static int Run(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: adam4024 TTY [AA]");
                return 2;
            }
            string addr = args.Length > 1 ? args[1] : "01";
            using var line = new FileStream(args[0], FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 0);
            Console.WriteLine($"ADAM-4024 {addr} on {args[0]}");
            var cmd = new StringBuilder();
            var buf = new byte[256];
            try
            {
                int n;
                while ((n = line.Read(buf, 0, buf.Length)) > 0)
                {
                    for (int i = 0; i < n; i++)
                    {
                        if (buf[i] != '\r')
                        {
                            cmd.Append((char)buf[i]);
                            continue;
                        }
                        string answer = Answer(cmd.ToString(), addr);
                        cmd.Clear();
                        if (answer != null)
                        {
                            line.Write(Encoding.ASCII.GetBytes(answer + "\r"));
                        }
                    }
                }
            }
            catch (IOException)
            {
                // the line is gone (socat ended)
            }
            return 0;
        }

        static string Answer(string cmd, string addr)
        {
            if (cmd.Length < 4 || cmd.Substring(1, 2) != addr)
            {
                return null;
            }
            if (cmd == "$" + addr + "M")
            {
                return "!" + addr + "4024";
            }
            if (cmd[0] == '#' && cmd[3] == 'C' && cmd.Length > 5 && cmd[4] >= '0' && cmd[4] <= '3'
                && double.TryParse(cmd.Substring(5), NumberStyles.Float, CultureInfo.InvariantCulture, out double mA) && mA >= 0 && mA <= 20)
            {
                int chan = cmd[4] - '0';
                Outputs[chan] = mA;
                Console.WriteLine($"output {chan} = {mA:0.000} mA");
                return ">";
            }
            return "?" + addr;
        }
    }
}
