// Stand-in replacing the NModbus / NModbus.Serial NuGet packages: Modbus TCP and RTU masters (functions 03 and 06).
using System.IO.Ports;
using System.Net.Sockets;

namespace NModbus
{
    internal abstract class ModbusMasterBase : IModbusMaster
    {
        private readonly object _sync = new();

        /// <summary>Sends a request PDU (function + data) and returns the reply PDU.
        /// expectedLength is the PDU length of a normal (non-exception) reply.</summary>
        protected abstract byte[] Transact(byte slave, byte[] pdu, int expectedLength);

        public abstract void Dispose();

        private byte[] Request(byte slave, byte[] pdu, int expectedLength)
        {
            byte[] reply;
            // Each request is sent only once, so a time-out or a bad reply throws at once. NModbus
            // instead retries a failed request through its transport, three times by default.
            lock (_sync) reply = Transact(slave, pdu, expectedLength);
            if (reply.Length >= 2 && reply[0] == (pdu[0] | 0x80))
                throw new SlaveException(pdu[0], reply[1]);
            if (reply[0] != pdu[0])
                throw new IOException($"Modbus reply function 0x{reply[0]:X2} does not match request 0x{pdu[0]:X2}");
            if (reply.Length != expectedLength)
                throw new IOException($"Modbus reply length {reply.Length}, expected {expectedLength}");
            return reply;
        }

        public ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            if (numberOfPoints < 1 || numberOfPoints > 125)
                throw new ArgumentOutOfRangeException(nameof(numberOfPoints), "Must be 1..125");
            var reply = Request(slaveAddress,
                [0x03, (byte)(startAddress >> 8), (byte)startAddress, (byte)(numberOfPoints >> 8), (byte)numberOfPoints],
                2 + 2 * numberOfPoints);
            if (reply[1] != 2 * numberOfPoints)
                throw new IOException($"Modbus reply byte count {reply[1]}, expected {2 * numberOfPoints}");
            var result = new ushort[numberOfPoints];
            for (int i = 0; i < numberOfPoints; i++)
                result[i] = (ushort)((reply[2 + 2 * i] << 8) | reply[3 + 2 * i]);
            return result;
        }

        public void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value)
        {
            byte[] pdu = [0x06, (byte)(registerAddress >> 8), (byte)registerAddress, (byte)(value >> 8), (byte)value];
            var reply = Request(slaveAddress, pdu, 5);
            if (!reply.AsSpan().SequenceEqual(pdu))
                throw new IOException("Modbus write single register reply does not echo the request");
        }
    }

    internal sealed class ModbusTcpMaster : ModbusMasterBase
    {
        private readonly TcpClient _client;
        private ushort _transactionId;

        public ModbusTcpMaster(TcpClient client) => _client = client;

        protected override byte[] Transact(byte slave, byte[] pdu, int expectedLength)
        {
            var stream = _client.GetStream();
            if (stream.ReadTimeout == Timeout.Infinite) stream.ReadTimeout = 1000;
            ushort tid = ++_transactionId;
            int length = pdu.Length + 1;
            byte[] frame = [(byte)(tid >> 8), (byte)tid, 0, 0, (byte)(length >> 8), (byte)length, slave, .. pdu];
            stream.Write(frame);
            while (true)
            {
                var header = new byte[7];
                stream.ReadExactly(header); // a read time-out throws IOException
                int replyTid = (header[0] << 8) | header[1];
                int protocol = (header[2] << 8) | header[3];
                int replyLength = (header[4] << 8) | header[5];
                if (protocol != 0 || replyLength < 2 || replyLength > 254)
                    throw new IOException($"Invalid MBAP header (protocol {protocol}, length {replyLength})");
                var reply = new byte[replyLength - 1];
                stream.ReadExactly(reply);
                if (replyTid == tid) return reply;
                // Otherwise a late reply to an earlier (timed-out) request: drop it and keep reading.
            }
        }

        public override void Dispose() => _client.Close();
    }

    internal sealed class ModbusRtuMaster : ModbusMasterBase, IModbusSerialMaster
    {
        private readonly SerialPort _port;

        public ModbusRtuMaster(SerialPort port) => _port = port;

        protected override byte[] Transact(byte slave, byte[] pdu, int expectedLength)
        {
            if (_port.ReadTimeout == SerialPort.InfiniteTimeout) _port.ReadTimeout = 1000;
            byte[] frame = [slave, .. pdu, 0, 0];
            ushort crc = Crc16(frame.AsSpan(0, frame.Length - 2));
            frame[^2] = (byte)crc;
            frame[^1] = (byte)(crc >> 8);
            _port.DiscardInBuffer();
            _port.Write(frame, 0, frame.Length);

            var reply = new List<byte>();
            int total = 2;
            while (reply.Count < total)
            {
                reply.Add((byte)_port.ReadByte()); // a read time-out throws TimeoutException
                if (reply.Count == 2)
                    total = (reply[1] & 0x80) != 0 ? 5 : expectedLength + 3;
            }
            var bytes = reply.ToArray();
            if (Crc16(bytes) != 0) // CRC over data + received CRC is zero when valid
                throw new IOException("Modbus RTU reply CRC error");
            if (bytes[0] != slave)
                throw new IOException($"Modbus RTU reply from slave {bytes[0]}, expected {slave}");
            return bytes[1..^2];
        }

        internal static ushort Crc16(ReadOnlySpan<byte> data)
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

        public override void Dispose() => _port.Close();
    }
}
