// Stand-in for an instrument's Modbus TCP slave as ProHJ212 reads it when ModbusEnable: holding registers,
// function 03 (other functions get exception 01). A value with a decimal point is a float in two registers
// (addr, addr+1), encoded so that ProHJ212.ReadDataFromAddr reads it back; a whole number is one plain register
// (the flag register: 0 normal, 1 wrong, 2 fault; the run state at address 2: 1 running, 0 stop, 3 error, 4 check).
// Registers not given read 0. Prints each request.
// Usage: modbus-tcp PORT id:addr=value ...      e.g. modbus-tcp 5020 1:0=12.5 1:2=1 1:4=3.25 1:10=0
using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace StandIns
{
    public class ModbusTcp : IDisposable
    {
        readonly Dictionary<(byte, ushort), ushort> _regs = new Dictionary<(byte, ushort), ushort>();
        readonly TcpListener _listener;
        readonly List<TcpClient> _clients = new List<TcpClient>();

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public ModbusTcp(int port, IEnumerable<string> values)
        {
            foreach (var arg in values)
            {
                string[] kv = arg.Split('=', 2);
                string[] ia = kv[0].Split(':');
                byte id = byte.Parse(ia[0]);
                ushort addr = ushort.Parse(ia[1]);
                if (kv[1].Contains('.'))
                {
                    // ReadDataFromAddr takes the high and low byte of each register in turn as a little-endian float
                    byte[] b = BitConverter.GetBytes(float.Parse(kv[1], CultureInfo.InvariantCulture));
                    _regs[(id, addr)] = (ushort)(b[0] << 8 | b[1]);
                    _regs[(id, (ushort)(addr + 1))] = (ushort)(b[2] << 8 | b[3]);
                }
                else
                {
                    _regs[(id, addr)] = ushort.Parse(kv[1]);
                }
            }
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public static int Run(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: modbus-tcp PORT id:addr=value ...");
                return 2;
            }
            var slave = new ModbusTcp(int.Parse(args[0]), args.Skip(1));
            Console.WriteLine($"modbus-tcp listening on 127.0.0.1:{slave.Port}, {slave._regs.Count} registers");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        void Accept()
        {
            while (true)
            {
                TcpClient tcp;
                try { tcp = _listener.AcceptTcpClient(); }
                catch { return; }
                Console.WriteLine($"connected {tcp.Client.RemoteEndPoint}");
                lock (_clients) _clients.Add(tcp);
                new Thread(() => Serve(tcp)) { IsBackground = true }.Start();
            }
        }

        void Serve(TcpClient tcp)
        {
            try
            {
                var s = tcp.GetStream();
                var head = new byte[7];
                while (true)
                {
                    s.ReadExactly(head); // MBAP: transaction, protocol, length, unit id
                    var pdu = new byte[(head[4] << 8 | head[5]) - 1];
                    s.ReadExactly(pdu);
                    byte id = head[6];
                    byte[] reply;
                    if (pdu[0] == 0x03 && pdu.Length == 5)
                    {
                        int start = pdu[1] << 8 | pdu[2], count = pdu[3] << 8 | pdu[4];
                        reply = new byte[2 + 2 * count];
                        reply[0] = 0x03;
                        reply[1] = (byte)(2 * count);
                        var values = new List<ushort>();
                        for (int i = 0; i < count; i++)
                        {
                            ushort v = _regs.GetValueOrDefault((id, (ushort)(start + i)));
                            reply[2 + 2 * i] = (byte)(v >> 8);
                            reply[3 + 2 * i] = (byte)v;
                            values.Add(v);
                        }
                        Console.WriteLine($"read {id}:{start} x{count} -> {string.Join(",", values)}");
                    }
                    else
                    {
                        reply = new byte[] { (byte)(pdu[0] | 0x80), 0x01 };
                        Console.WriteLine($"function {pdu[0]} not served");
                    }
                    s.Write(new byte[] { head[0], head[1], 0, 0, (byte)((reply.Length + 1) >> 8), (byte)(reply.Length + 1), id }.Concat(reply).ToArray());
                }
            }
            catch (Exception) { }
            tcp.Close();
            Console.WriteLine("disconnected");
        }

        public void Dispose()
        {
            _listener.Stop();
            lock (_clients) _clients.ForEach(c => c.Close());
        }
    }
}
