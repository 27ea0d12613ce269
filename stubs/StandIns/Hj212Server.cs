// Stand-in for the HJ212 environmental platform (HJ212-2017 over TCP). Accepts the stations' connections,
// checks the length and CRC16 of every packet (##dddd DATA CRC \r\n, length and CRC over the characters of
// DATA, as ProHJ212 computes them) and prints it; answers each packet whose Flag asks for an answer (bit A)
// with CN=9014 carrying its QN; packs a line typed on standard input, e.g.
//   CN=2061;BeginTime=20260801100000;EndTime=20260801110000
// as a platform request (QN, ST, CN, PW, MN, Flag from the line, else a new QN, Flag=5 and the ST, PW, MN of
// the station's last packet; the other fields go to CP) and sends it to every connected station.
// Usage: hj212-server PORT
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace StandIns
{
    public class Hj212Server : IDisposable
    {
        class Station
        {
            public TcpClient Tcp;
            public Dictionary<string, string> Last = new Dictionary<string, string>();
        }

        /// <summary>Packets with a valid length and CRC, in order of arrival.</summary>
        public readonly List<string> Received = new List<string>();
        /// <summary>Packets with a wrong length or CRC.</summary>
        public int Bad;

        readonly TcpListener _listener;
        readonly List<Station> _stations = new List<Station>();

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public Hj212Server(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public static int Run(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: hj212-server PORT   (then type requests, e.g. CN=2061;BeginTime=yyyyMMddHHmmss;EndTime=yyyyMMddHHmmss)");
                return 2;
            }
            var server = new Hj212Server(int.Parse(args[0]));
            Console.WriteLine($"hj212-server listening on 127.0.0.1:{server.Port}");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim() != "")
                {
                    server.Request(line.Trim());
                }
            }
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
                var st = new Station { Tcp = tcp };
                lock (_stations) _stations.Add(st);
                Console.WriteLine($"connected {tcp.Client.RemoteEndPoint}");
                new Thread(() => Serve(st)) { IsBackground = true }.Start();
            }
        }

        void Serve(Station st)
        {
            try
            {
                var reader = new StreamReader(st.Tcp.GetStream(), Encoding.UTF8);
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line == "")
                    {
                        continue;
                    }
                    string error = Check(line);
                    if (error != null)
                    {
                        Interlocked.Increment(ref Bad);
                        Console.WriteLine($"<- BAD {error}: {line}");
                        continue;
                    }
                    Console.WriteLine("<- " + line);
                    var f = Fields(line.Substring(6, line.Length - 10));
                    st.Last = f;
                    lock (Received) Received.Add(line);
                    if (int.TryParse(Get(f, "Flag"), out int flag) && (flag & 1) == 1)
                    {
                        Send(st, $"QN={Get(f, "QN")};ST=91;CN=9014;PW={Get(f, "PW")};MN={Get(f, "MN")};Flag=4;CP=&&&&");
                    }
                }
            }
            catch (Exception) { }
            lock (_stations) _stations.Remove(st);
            Console.WriteLine("disconnected");
        }

        /// <summary>Sends a typed request to every connected station.</summary>
        public void Request(string line)
        {
            var head = new Dictionary<string, string>();
            var cp = new List<string>();
            foreach (var kv in line.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                string key = kv.Split('=')[0];
                if (key is "QN" or "ST" or "CN" or "PW" or "MN" or "Flag")
                    head[key] = kv.Substring(key.Length + 1);
                else
                    cp.Add(kv);
            }
            List<Station> stations;
            lock (_stations) stations = _stations.ToList();
            if (stations.Count == 0)
            {
                Console.WriteLine("no station connected");
            }
            foreach (var st in stations)
            {
                string v(string k, string def) => head.TryGetValue(k, out var s) ? s : def;
                Send(st, $"QN={v("QN", DateTime.Now.ToString("yyyyMMddHHmmssfff"))};ST={v("ST", Get(st.Last, "ST"))};CN={v("CN", "")};PW={v("PW", Get(st.Last, "PW"))};MN={v("MN", Get(st.Last, "MN"))};Flag={v("Flag", "5")};CP=&&{string.Join(";", cp)}&&");
            }
        }

        void Send(Station st, string data)
        {
            string packet = "##" + data.Length.ToString().PadLeft(4, '0') + data + Crc(data) + "\r\n";
            try
            {
                lock (st) st.Tcp.GetStream().Write(Encoding.UTF8.GetBytes(packet));
                Console.WriteLine("-> " + packet.TrimEnd());
            }
            catch (Exception ex)
            {
                Console.WriteLine("-> failed: " + ex.Message);
            }
        }

        /// <summary>null when the packet's length and CRC are right, else what is wrong.</summary>
        static string Check(string packet)
        {
            if (packet.Length < 10 || !packet.StartsWith("##"))
            {
                return "(no ##dddd header)";
            }
            string data = packet.Substring(6, packet.Length - 10);
            if (packet.Substring(2, 4) != data.Length.ToString().PadLeft(4, '0'))
            {
                return $"(length {packet.Substring(2, 4)}, data has {data.Length})";
            }
            if (packet.Substring(packet.Length - 4) != Crc(data))
            {
                return $"(CRC {packet.Substring(packet.Length - 4)}, computed {Crc(data)})";
            }
            return null;
        }

        /// <summary>HJ212-2017 CRC16 (poly 0xA001, high byte of the register shifted out first), 4 upper hex digits.</summary>
        static string Crc(string data)
        {
            int crc = 0xFFFF;
            foreach (char c in data)
            {
                crc = (crc >> 8) ^ c;
                for (int i = 0; i < 8; i++)
                {
                    crc = (crc & 1) == 1 ? (crc >> 1) ^ 0xA001 : crc >> 1;
                }
            }
            return crc.ToString("X4");
        }

        static Dictionary<string, string> Fields(string data)
        {
            var f = new Dictionary<string, string>();
            foreach (var kv in data.Replace("CP=&&", ";").Replace("&&", "").Split(';', ','))
            {
                int i = kv.IndexOf('=');
                if (i > 0)
                {
                    f.TryAdd(kv.Substring(0, i), kv.Substring(i + 1));
                }
            }
            return f;
        }

        static string Get(Dictionary<string, string> f, string key) => f.TryGetValue(key, out var v) ? v : "";

        public void Dispose()
        {
            _listener.Stop();
            lock (_stations) _stations.ForEach(s => s.Tcp.Close());
        }
    }
}
