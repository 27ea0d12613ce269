/*
 * Tests EdpKit's EDP packet building and parsing against byte arrays assembled by hand. The
 * packets covered are connect request and response, save-data JSON with a two-byte remaining
 * length, save ack and command request, plus splitting a receive buffer into whole packets. Bytes
 * go into an EdpBuff through WriteBytes and come out up to _write_pos. Every Unpack call is
 * preceded by EdpPacketType on the same buffer, even where its result is not checked. Afterwards,
 * the buffer's read position shows how far the parse went.
 */
using System.Text;
using Newtonsoft.Json.Linq;
using OneNET.Models;
using Xunit;
using static OneNET.Models.EdpKit;

namespace ProComm.Tests
{
    // Packets built by hand from the OneNET EDP layout: type byte, remaining length
    // (7 bits a byte, bit 7 = more), then the packet's own fields; strings are a
    // 2-byte big-endian length and the bytes.
    public class EdpKitTests
    {
        /// <summary>
        /// One instance from GetInstance is shared by every test here.
        /// </summary>
        static readonly EdpKit Kit = EdpKit.GetInstance();

        /// <summary>
        /// The bytes are written through the kit's own WriteBytes, so _write_pos ends at b.Length,
        /// as it would after receiving them.
        /// </summary>
        static EdpBuff Buf(params byte[] b)
        {
            var buf = new EdpBuff();
            Kit.WriteBytes(ref buf, b, (uint)b.Length);
            return buf;
        }

        /// <summary>
        /// Only the bytes written so far, up to _write_pos, are taken, not the whole _data array.
        /// </summary>
        static byte[] Bytes(EdpBuff b) => b._data.Take((int)b._write_pos).ToArray();

        /// <summary>
        /// The length is two bytes, high byte first, so a 3-byte string gives 0x00 0x03 and then
        /// its bytes. A length above 65535 would lose its high bits in the byte casts.
        /// </summary>
        static byte[] Str(string s)
        {
            var b = Encoding.UTF8.GetBytes(s);
            return new byte[] { (byte)(b.Length >> 8), (byte)b.Length }.Concat(b).ToArray();
        }

        /// <summary>
        /// The parts are joined in the given order.
        /// </summary>
        static byte[] Cat(params byte[][] parts) => parts.SelectMany(p => p).ToArray();

        [Fact]
        public void ConnectRequestBytesAndResponseCodes()
        {
            // CONNREQ 0x10; protocol "EDP", version 1, flag 0x40 (auth key follows), keepalive 300, device id, key
            byte[] body = Cat(Str("EDP"), new byte[] { 1, 0x40, 0x01, 0x2C }, Str("5123"), Str("k=ey"));
            // The body is 5 + 4 + 6 + 6 = 21 bytes, under 128, so the remaining length is the
            // single byte 21. The keepalive bytes 0x01 0x2C are 300.
            Assert.Equal(Cat(new byte[] { 0x10, (byte)body.Length }, body), Bytes(Kit.PacketConnect1("5123", "k=ey")));

            // CONNRESP 0x20, remaining 2, flag, return code (6 = bad auth code)
            var resp = Buf(0x20, 0x02, 0x00, 0x06);
            // The type comes from the first byte alone; the parse then goes on from the same
            // buffer.
            Assert.Equal(MSG_ID.CONNRESP, Kit.EdpPacketType(ref resp));
            Assert.Equal(6, Kit.UnpackConnectResp(ref resp));

            // Remaining length 1 leaves only the flag byte, so the return code is missing and the
            // error code comes back as an int.
            var shortResp = Buf(0x20, 0x01, 0x00);
            Kit.EdpPacketType(ref shortResp);
            Assert.Equal((int)ERROR_CODE.ERR_UNPACK_CONNRESP_RTN, Kit.UnpackConnectResp(ref shortResp));
        }

        /// <summary>
        /// The 100-character value pushes the serialized JSON past 127 bytes, so the packet needs a
        /// two-byte remaining length.
        /// </summary>
        static JObject BigJson() => new JObject
        {
            ["datastreams"] = new JArray(new JObject
            {
                ["id"] = "temperature",
                ["datapoints"] = new JArray(new JObject { ["at"] = "2026-01-01 10:00:00", ["value"] = new string('x', 100) })
            })
        };

        [Fact]
        public void SaveDataJsonReadBackAndSaveAck()
        {
            JObject json = BigJson();
            // Message id 7 makes the flag carry the message id bit, as the expected bytes below
            // show.
            EdpBuff pkg = Kit.PacketSavedataJson("dev1", json, SaveDataType.kTypeFullJson, 7);

            // flag 0xC0: device id and message id present; then type 1 and the JSON string
            byte[] body = Cat(new byte[] { 0xC0 }, Str("dev1"), new byte[] { 0, 7, 1 }, Str(json.ToString()));
            // The length is checked first because the expected header below is only right for two
            // length bytes. For example, a body of 300 gives 0x80 | 44 = 0xAC, then 300 / 128 = 2.
            Assert.InRange(body.Length, 128, 16383);   // two-byte remaining length
            Assert.Equal(Cat(new byte[] { 0x80, (byte)(0x80 | body.Length % 128), (byte)(body.Length / 128) }, body), Bytes(pkg));

            string devid = null;
            byte jb = 0;
            Assert.Equal(MSG_ID.SAVEDATA, Kit.EdpPacketType(ref pkg));
            // A return of 0 means success; the device id and the type byte come back through the
            // refs.
            Assert.Equal(0, Kit.UnpackSavedata(ref pkg, ref devid, ref jb));
            Assert.Equal("dev1", devid);
            Assert.Equal((byte)SaveDataType.kTypeFullJson, jb);
            // After unpacking, the unread bytes are exactly the JSON string with its length
            // prefix, so the caller reads the JSON from the read position.
            Assert.Equal(Str(json.ToString()), pkg._data.Skip((int)pkg._read_pos).Take((int)(pkg._write_pos - pkg._read_pos)));

            // SAVEACK 0x90: flag 0x40 (message id follows), message id 7, result 1
            var ack = Buf(0x90, 0x04, 0x40, 0x00, 0x07, 0x01);
            ushort msgId = 0;
            byte result = 0;
            Assert.Equal(MSG_ID.SAVEACK, Kit.EdpPacketType(ref ack));
            // Flag 0x40 tells the parser a message id follows; it reads 0x0007 as 7 and then the
            // result byte.
            Assert.Equal(0, Kit.UnpackSavedataAck(ref ack, ref msgId, ref result));
            Assert.Equal(7, msgId);
            Assert.Equal(1, result);

            // message id 0 has no meaning
            ushort none = 0;
            // Except for the id, these are the same bytes as the ack above.
            var ack2 = Buf(0x90, 0x04, 0x40, 0x00, 0x00, 0x01);
            Kit.EdpPacketType(ref ack2);
            Assert.Equal((int)ERROR_CODE.ERR_UNPACK_SAVEDATA_ACK, Kit.UnpackSavedataAck(ref ack2, ref none, ref result));
        }

        [Fact]
        public void CommandRequestAndTruncatedOne()
        {
            // CMDREQ 0xA0: cmdid (2-byte length), request (4-byte length), binary bytes kept as they are
            byte[] req = { 0x00, 0xFF, 0x41 };
            // The request length is a 4-byte big-endian 3. The request bytes include 0x00 and 0xFF
            // so the test shows they come back byte for byte.
            byte[] body = Cat(Str("c-01"), new byte[] { 0, 0, 0, 3 }, req);
            var pkg = Buf(Cat(new byte[] { 0xA0, (byte)body.Length }, body));
            byte[] cmdid = null, got = null;
            ushort cmdidLen = 0;
            uint reqLen = 0;
            Assert.Equal(MSG_ID.CMDREQ, Kit.EdpPacketType(ref pkg));
            // cmdidLen is the id's byte count (4 for "c-01") and reqLen the request's (3).
            Assert.Equal(0, Kit.UnpackCmdReq(ref pkg, ref cmdid, ref cmdidLen, ref got, ref reqLen));
            Assert.Equal("c-01", Encoding.UTF8.GetString(cmdid));
            Assert.Equal(4, cmdidLen);
            Assert.Equal(req, got);
            Assert.Equal(3u, reqLen);

            // request length 3, only 2 bytes there
            var cut = Buf(Cat(new byte[] { 0xA0, (byte)(body.Length - 1) }, body.Take(body.Length - 1).ToArray()));
            // With the last body byte cut and the remaining length lowered to match, the header is
            // consistent, but the request is one byte short of its stated length.
            Kit.EdpPacketType(ref cut);
            Assert.Equal((int)ERROR_CODE.ERR_UNPACK_CMDREQ, Kit.UnpackCmdReq(ref cut, ref cmdid, ref cmdidLen, ref got, ref reqLen));
        }

        [Fact]
        public void GetEdpPacketTakesPingResponseAndKeepsHalfPacket()
        {
            // Empty device id and message id 0 give a shorter save packet, which is then cut in
            // half mid-packet.
            byte[] save = Bytes(Kit.PacketSavedataJson("", BigJson(), SaveDataType.kTypeFullJson, 0));
            int half = save.Length / 2;
            // rx holds a complete PINGRESP followed by the first half of the save packet.
            var rx = Buf(Cat(new byte[] { 0xD0, 0x00 }, save.Take(half).ToArray()));

            // PINGRESP 0xD0, remaining 0
            EdpBuff ping = Kit.GetEdpPacket(ref rx);
            // The first call returns only the two ping bytes as a packet of its own.
            Assert.Equal(new byte[] { 0xD0, 0x00 }, Bytes(ping));
            Assert.Equal(MSG_ID.PINGRESP, Kit.EdpPacketType(ref ping));
            Assert.Equal(0, Kit.UnpackPingResp(ref ping));

            // The half packet is not returned, and rx then holds just that half: the ping bytes
            // are removed from the buffer, not merely skipped.
            Assert.Null(Kit.GetEdpPacket(ref rx));
            Assert.Equal(save.Take(half), Bytes(rx));

            // Appending the rest completes the packet in place.
            Kit.WriteBytes(ref rx, save.Skip(half).ToArray(), (uint)(save.Length - half));
            Assert.Equal(save, Bytes(Kit.GetEdpPacket(ref rx)));
            // Taking the whole packet leaves rx empty, with _write_pos back at 0.
            Assert.Equal(0u, rx._write_pos);
        }
    }
}
