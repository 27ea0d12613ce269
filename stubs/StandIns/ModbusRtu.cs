// Stand-in for an MB-series analog output module on an RS-485 line (Modbus RTU): holding registers read with
// function 03 and written with function 06, frames checked with CRC-16; other functions answer exception 01,
// a bad read range exception 03.
// Each register is a 12-bit 0-20 mA output (4095 = 20 mA); each write is printed with its mA.
// Usage: modbus-rtu TTY [ID]   (TTY e.g. one end of `socat pty,raw,echo=0,link=A pty,raw,echo=0,link=B`; ID default 1)
namespace StandIns
{
    public static class ModbusRtu
    {
        public const double FullScale = 4095;

        /// <summary>The holding registers.</summary>
        public static readonly ushort[] Registers = new ushort[65536];

        public static double MilliAmps(ushort addr) => Registers[addr] * 20 / FullScale;

        public static int Run(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: modbus-rtu TTY [ID]");
                return 2;
            }
            byte id = args.Length > 1 ? byte.Parse(args[1]) : (byte)1;
            using var line = new FileStream(args[0], FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 0);
            Console.WriteLine($"Modbus RTU slave {id} on {args[0]}");
            var frame = new List<byte>();
            var buf = new byte[256];
            try
            {
                int n;
                while ((n = line.Read(buf, 0, buf.Length)) > 0)
                {
                    frame.AddRange(buf.Take(n));
                    // requests of functions 03 and 06 are 8 bytes: id, function, 2 x 2 bytes, CRC
                    while (frame.Count >= 8)
                    {
                        byte[] req = frame.Take(8).ToArray();
                        if (Crc16(req) != 0)
                        {
                            frame.RemoveAt(0);
                            continue;
                        }
                        frame.RemoveRange(0, 8);
                        if (req[0] == id)
                        {
                            line.Write(Reply(req));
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

        static byte[] Reply(byte[] req)
        {
            ushort addr = (ushort)(req[2] << 8 | req[3]);
            ushort val = (ushort)(req[4] << 8 | req[5]);
            var r = new List<byte> { req[0], req[1] };
            if (req[1] == 3 && val >= 1 && val <= 125 && addr + val <= 65536)
            {
                r.Add((byte)(val * 2));
                for (int i = 0; i < val; i++)
                {
                    r.Add((byte)(Registers[addr + i] >> 8));
                    r.Add((byte)Registers[addr + i]);
                }
            }
            else if (req[1] == 6)
            {
                Registers[addr] = val;
                Console.WriteLine($"register {addr} = {val} ({MilliAmps(addr):0.000} mA)");
                r.AddRange(req.Skip(2).Take(4));
            }
            else
            {
                r[1] |= 0x80;
                r.Add((byte)(req[1] == 3 ? 3 : 1));
            }
            ushort crc = Crc16(r.ToArray());
            r.Add((byte)crc);
            r.Add((byte)(crc >> 8));
            return r.ToArray();
        }

        static ushort Crc16(byte[] data)
        {
            ushort crc = 0xFFFF;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int i = 0; i < 8; i++)
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
            }
            return crc;
        }
    }
}
