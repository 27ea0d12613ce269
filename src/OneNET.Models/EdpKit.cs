/*
 * Builds and parses EDP frames in growable byte buffers. Outgoing packets are assembled by writing
 * a type byte, a variable-length remaining length, and then fields in big-endian order. Incoming
 * bytes collect in a receive buffer, and GetEdpPacket cuts one complete frame at a time from its
 * front. The Unpack methods begin at the remaining-length field, so the type byte must already
 * have been consumed, as EdpPacketType does, on the same buffer. Every write helper refuses with
 * -2 once a buffer's read position has moved, so a buffer is filled first and read afterwards.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Text;

namespace OneNET.Models
{
    public partial class EdpKit
    {
        #region ErrorCode
        /// <summary>
        /// The Unpack methods return these codes as ints. Because they are all negative, callers
        /// can tell them apart from 0 for success, and from the non-negative connect return byte
        /// that UnpackConnectResp passes through.
        /// </summary>
        public enum ERROR_CODE
        {
            ERR_UNPACK_CONNRESP_REMAIN = -1000,
            ERR_UNPACK_CONNRESP_FLAG = -1001,
            ERR_UNPACK_CONNRESP_RTN = -1002,
            ERR_UNPACK_PUSHD_REMAIN = -1010,
            ERR_UNPACK_PUSHD_DEVID = -1011,
            ERR_UNPACK_PUSHD_DATA = -1012,
            ERR_UNPACK_SAVED_REMAIN = -1020,
            ERR_UNPACK_SAVED_TANSFLAG = -1021,
            ERR_UNPACK_SAVED_DEVID = -1022,
            ERR_UNPACK_SAVED_DATAFLAG = -1023,
            ERR_UNPACK_SAVED_JSON = -1024,
            ERR_UNPACK_SAVED_PARSEJSON = -1025,
            ERR_UNPACK_SAVED_BIN_DESC = -1026,
            ERR_UNPACK_SAVED_PARSEDESC = -1027,
            ERR_UNPACK_SAVED_BINLEN = -1028,
            ERR_UNPACK_SAVED_BINDATA = -1029,

            ERR_UNPACK_PING_REMAIN = -1030,	// PINGRESP
            ERR_UNPACK_CMDREQ = -1031,	// CMDREQ
            ERR_UNPACK_ENCRYPT_RESP = -1032,	// ENCRYPTRESP
            ERR_UNPACK_SAVEDATA_ACK = -1033,	// SAVEACK
            ERR_UNPACK_SAVED_STR_WITH_TIME = -1034,	// TYPE_5_STRING_WITH_TIME
            ERR_UNPACK_SAVED_FLOAT_WITH_TIME = -1035,	// TYPE_7_FLOAT_WITH_TIME


            ERR_UNPACK_UPDATE_RESP = -1040//UPDATERESP
        }
        #endregion

        #region CtrlFlag

        /// <summary>
        /// The type sits in the high nibble of the first frame byte, and the low nibble is zero.
        /// For example, PINGREQ is 0xC &lt;&lt; 4 = 0xC0 and CMDREQ is 0xA0. EdpPacketType casts
        /// the raw first byte, so a byte with low bits set gives a value that matches none of these
        /// members.
        /// </summary>
        public enum MSG_ID
        {
            CONNREQ = (0x1 << 4) + 0x00,
            CONNRESP = (0x2 << 4) + 0x00,
            PUSHDATA = (0x3 << 4) + 0x00,
            UPDATEREQ = (0x5 << 4) + 0x00,
            UPDATERESP = (0x6 << 4) + 0x00,
            SAVEDATA = (0x8 << 4) + 0x00,
            SAVEACK = (0x9 << 4) + 0x00,	// 注意：这个类型可以用于给设备端下发指令时的应答以及自定义设备端命令的回应
            CMDREQ = (0xA << 4) + 0x00,
            CMDRESP = (0xB << 4) + 0x00,
            PINGREQ = (0xC << 4) + 0x00,
            PINGRESP = (0xD << 4) + 0x00,
            ENCRYPTREQ = (0xE << 4) + 0x00,
            ENCRYPTRESP = (0xF << 4) + 0x00
        }
        #endregion

        #region TYPE

        /// <summary>
        /// This is the single data-type byte that follows the flag, device id and message id in a
        /// SAVEDATA body. PacketSavedataJson writes it from its type argument, and UnpackSavedata
        /// returns it through jb_flag.
        /// </summary>
        public enum SaveDataType
        {
            kTypeFullJson = 0x01,//全JSON格式
            kTypeBin = 0x02,//二进制格式
            kTypeSimpleJsonWithoutTime = 3,
            kTypeSimpleJsonWithTime = 4,
            kTypeString = 5,//适用于简单的字符串数据格式
            kTypeStringWithTime = 6,
            kTypeFloatWithTime = 7
        }
        #endregion

        /// <summary>
        /// Every new EdpBuff starts with this size for both its array and _capacity. CheckCapacity
        /// doubles from here when a write needs more room.
        /// </summary>
        static uint BUFFER_SIZE = 4096;//初始4K

        #region  EdpBuff
        /// <summary>
        /// Holds the valid bytes in _data from index 0 up to _write_pos. Reads move _read_pos
        /// forward but never past _write_pos. _capacity mirrors the array length so CheckCapacity
        /// knows when to grow.
        /// </summary>
        public class EdpBuff
        {
            public UInt32 _write_pos;
            public UInt32 _read_pos;
            public byte[] _data = new byte[BUFFER_SIZE];
            public UInt32 _capacity = BUFFER_SIZE;
        }
        #endregion

        public struct stFloatDPS
        {
            public ushort ds_id;
            public float f_data;
        }
        public struct stDataTime
        {
        }
        #region PACKET

        public class UpdateInfoList//更新软件包列表[未实现]
        {

        }
        #endregion

        /// <summary>
        /// WriteStr writes this at the start of each connect request as a length-prefixed string:
        /// 00 03 followed by the three ASCII bytes. PROTOCOL_VERSION follows as one raw byte.
        /// </summary>
        private String PROTOCOL_NAME = "EDP";
        private byte PROTOCOL_VERSION = 1;

        #region INIT

        static EdpKit _self = null;//静态、全局
        public EdpKit()
        {
        }

        /// <summary>
        /// Creates the shared instance on the first call and returns that same object afterwards.
        /// The public constructor still allows separate instances.
        /// </summary>
        public static EdpKit GetInstance()
        {
            if (_self == null)
            {
                _self = new EdpKit();
            }
            return _self;
        }
        #endregion

        //高低字节转换
        public byte MOSQ_MSB(int A)
        {
            // Takes bits 8 to 15 of A; for example, 300 (0x012C) gives 0x01. Higher bits are
            // masked away, so only the low 16 bits of A matter.
            return Convert.ToByte((A & 0xFF00) >> 8);
        }

        public byte MOSQ_LSB(int A)
        {
            // Keeps only the low 8 bits; for example, 300 (0x012C) gives 0x2C.
            return Convert.ToByte(A & 0x00FF);
        }

        private EdpBuff[] NewBuffer()
        {
            return null;
        }
        private void DeleteBuffer(ref EdpBuff buff)
        {

        }

        #region 缓冲区
        /// <summary>
        /// Doubles the capacity until len more bytes fit after _write_pos. It then allocates a new
        /// array and copies only the written bytes into it. For example, with capacity 4096,
        /// _write_pos 4000 and len 200, one doubling gives 8192. It returns -1 when more than 32
        /// doublings would be needed.
        /// </summary>
        private int CheckCapacity(ref EdpBuff buf, UInt32 len)
        {
            UInt32 new_capacity = buf._capacity;
            int count = 0;
            while ((new_capacity - buf._write_pos) < len)
            {
                new_capacity <<= 1;
                if (++count > 32)
                {
                    break;
                }
            }
            if (count > 32)
            {
                return -1;
            }
            // The array is replaced only when the loop actually grew the capacity, so a write that
            // already fits keeps the same array.
            if (new_capacity > buf._capacity)
            {
                byte[] data = new byte[new_capacity];
                Array.Copy(buf._data, data, buf._write_pos);
                buf._data = data; buf._capacity = new_capacity;
            }
            return 0;
        }
        #endregion

        #region READ
        /// <summary>
        /// Returns -1 without moving the cursor when no unread byte remains. Otherwise it stores
        /// the byte at _read_pos and advances by one.
        /// </summary>
        private int ReadByte(ref EdpBuff pkg, ref byte val)
        {
            if ((pkg._read_pos + 1) > pkg._write_pos)
            {
                return -1;
            }
            val = pkg._data[pkg._read_pos];
            pkg._read_pos++;
            return 0;
        }
        /// <summary>
        /// Checks that count bytes remain before allocating. On failure, val and the cursor are
        /// left unchanged. On success, val is a new array of exactly count bytes.
        /// </summary>
        private int ReadBytes(ref EdpBuff pkg, ref byte[] val, UInt32 count)
        {
            if ((pkg._read_pos + count) > pkg._write_pos)
            {
                return -1;
            }
            val = new byte[count];
            Array.Copy(pkg._data, pkg._read_pos, val, 0, count);
            pkg._read_pos += count;

            return 0;
        }

        /// <summary>
        /// Reads big-endian: the first byte is the high byte. For example, 0x01 0x2C gives 300. The
        /// cursor moves only when both bytes are present.
        /// </summary>
        private int ReadUint16(ref EdpBuff pkg, ref UInt16 val)
        {
            byte msb = 0;/* 最高位在低字节 */
            byte lsb = 0; /* 最低位在高字节 */
            if ((pkg._read_pos + 2) > pkg._write_pos)
            {
                return -1;
            }
            msb = pkg._data[pkg._read_pos];
            pkg._read_pos++;

            lsb = pkg._data[pkg._read_pos];
            pkg._read_pos++;


            val = Convert.ToUInt16((msb << 8) + lsb);
            return 0;
        }
        /// <summary>
        /// Reads big-endian, shifting the running value left by 8 and OR-ing in each byte. For
        /// example, 00 00 01 00 gives 256.
        /// </summary>
        private int ReadUint32(ref EdpBuff pkg, ref UInt32 val)
        {
            int ii = 0;
            uint value = 0;
            if ((pkg._read_pos + 4) > pkg._write_pos)
            {
                return -1;
            }
            // ii++ < 4 tests before incrementing, so the body runs exactly four times.
            for (; ii++ < 4;)
            {
                value = (value << 8) | pkg._data[pkg._read_pos];
                pkg._read_pos++;
            }
            val = value;
            return 0;
        }
        private int ReadFloat(ref EdpBuff pkg, ref float val)
        {
            return 0;
        }


        /// <summary>
        /// Reads a 2-byte big-endian byte count, then decodes that many bytes as UTF-8. If the
        /// count is larger than the bytes remaining, it returns -1 with the cursor already past the
        /// two-byte prefix.
        /// </summary>
        private int ReadStr(ref EdpBuff pkg, ref string val)
        {
            UInt16 length = 0;
            int iRet = ReadUint16(ref pkg, ref length);
            if (0 != iRet)
            {
                return iRet;
            }
            if (pkg._read_pos + length > pkg._write_pos)
            {
                return -1;
            }
            val = Encoding.UTF8.GetString(pkg._data, Convert.ToInt32(pkg._read_pos), length);
            pkg._read_pos += length;
            return 0;
        }
        private int ReadDataTime(ref EdpBuff pkg, ref stDataTime val)
        {
            return 0;
        }
        /// <summary>
        /// Decodes the variable-length size: each byte adds its low 7 bits times 128 to the power
        /// of its position, and a set high bit means another byte follows. For example, 0xC8 0x01
        /// gives 72 + 1 * 128 = 200. Reaching a fifth byte returns -1, so at most four bytes are
        /// accepted.
        /// </summary>
        private int ReadRemainlen(ref EdpBuff pkg, ref UInt32 len_val)
        {//解析出剩余长度～
            uint mult = 1;
            uint offset = 0;
            byte encodedByte = 0;
            len_val = 0;
            do
            {
                int iRet = ReadByte(ref pkg, ref encodedByte);
                if (iRet != 0)
                {
                    return iRet;
                }

                len_val += (Convert.ToUInt32(encodedByte & 127) * mult);
                mult *= 128;
                if (++offset > 4)
                {
                    return -1;
                }
            } while ((encodedByte & 128) != 0);
            return 0;
        }
        #endregion

        #region WRITE
        /// <summary>
        /// Returns -2 once the buffer has been read from, and -1 when it cannot grow. Otherwise it
        /// appends b and advances _write_pos.
        /// </summary>
        private int WriteByte(ref EdpBuff buf, byte b)
        {
            if (buf._read_pos != 0)
            {
                return -2;
            }

            if (CheckCapacity(ref buf, 1) != 0)
            {
                return -1;
            }
            buf._data[buf._write_pos] = b;
            buf._write_pos++;
            return 0;
        }
        /// <summary>
        /// Appends the first count bytes of bytes after the capacity check, with the same -2 and -1
        /// results as WriteByte.
        /// </summary>
        public int WriteBytes(ref EdpBuff buf, byte[] bytes, UInt32 count)
        {
            if (buf._read_pos != 0)
            {
                return -2;
            }
            if (CheckCapacity(ref buf, count) != 0)
            {
                return -1;
            }
            Array.Copy(bytes, 0, buf._data, buf._write_pos, count);
            buf._write_pos += count;
            return 0;
        }
        /// <summary>
        /// Writes big-endian: for example, 300 becomes 0x01 0x2C. The result is the sum of the two
        /// WriteByte results, so any failure gives a nonzero total.
        /// </summary>
        private int WriteUint16(ref EdpBuff buf, UInt16 val)
        {
            if (buf._read_pos != 0)
            {
                return -2;
            }
            return (WriteByte(ref buf, MOSQ_MSB(val)) + WriteByte(ref buf, MOSQ_LSB(val)));
        }
        /// <summary>
        /// Writes the four bytes most significant first; for example, 0x12345678 becomes 12 34 56
        /// 78. As with WriteUint16, the summed result is zero only if all four writes succeed.
        /// </summary>
        private int WriteUint32(ref EdpBuff buf, UInt32 val)
        {
            if (buf._read_pos != 0)
            {
                return -2;
            }
            return (WriteByte(ref buf, Convert.ToByte(((val >> 24) & 0xFF))) + WriteByte(ref buf, Convert.ToByte(((val >> 16) & 0xFF))) + WriteByte(ref buf, Convert.ToByte(((val >> 8) & 0xFF))) + WriteByte(ref buf, Convert.ToByte(val & 0xFF)));
        }
        /// <summary>
        /// The bytes come from BitConverter, so their order follows the machine's endianness rather
        /// than the fixed big-endian order of the integer writers.
        /// </summary>
        private int WriteFloat(ref EdpBuff pkg, float val)
        {
            if (pkg._read_pos != 0)
            {
                return -2;
            }
            if (CheckCapacity(ref pkg, 4) != 0)
            {
                return -1;
            }
            return WriteBytes(ref pkg, BitConverter.GetBytes(val), 4);
        }
        /// <summary>
        /// The length prefix is the UTF-8 byte count, not the character count. Convert.ToUInt16
        /// throws OverflowException for strings longer than 65535 bytes.
        /// </summary>
        private int WriteStr(ref EdpBuff buf, string str)
        {
            if (buf._read_pos != 0)
            {
                return -2;
            }
            byte[] str_bytes = Encoding.UTF8.GetBytes(str);
            return (WriteUint16(ref buf, Convert.ToUInt16(str_bytes.Length)) + WriteBytes(ref buf, str_bytes, Convert.ToUInt32(str_bytes.Length)));
        }
        /// <summary>
        /// Encodes the remaining length as the inverse of ReadRemainlen. For example, 200 gives 200
        /// % 128 = 72 with the continuation bit set (0xC8), then 1 (0x01). Values that need a fifth
        /// byte, that is above 268,435,455, return -1.
        /// </summary>
        private int WriteRemainlen(ref EdpBuff buf, UInt32 len_val)
        {//剩余长度
            uint val = len_val;
            int count = 0;
            byte encodedByte = 0;
            if (buf._read_pos != 0)
            {
                return -2;
            }
            do
            {
                encodedByte = Convert.ToByte((val % 128));
                val = val / 128;

                if (val > 0)
                    encodedByte = Convert.ToByte(encodedByte | 128);

                buf._data[buf._write_pos++] = encodedByte;
                count++;
            }
            while (val > 0 && count < 5);
            if (count == 5)
                return -1;

            return 0;
        }
        #endregion

        //判断报文是否完整
        private int IsPkgComplete(ref EdpBuff buf)
        {
            // Returns the whole frame length when the data from index 0 holds at least one
            // complete frame. It returns 0 when more bytes are needed, and -1 when the length
            // field runs past four bytes.
            byte[] data = buf._data;
            uint data_len = buf._write_pos;   // 已接收到数据
            uint remain_len = 0;
            uint mult = 1;
            uint multiplier = 1;
            uint tmp_len = 0;
            uint pos = 0;
            if (data_len <= 1)   // 小于1个字节，报文一定不全
            {
                return 0;
            }
            // multiplier counts the header bytes seen so far: the type byte plus each length byte.
            // pos indexes the length byte being read.
            do
            {
                if (multiplier > 4)
                {
                    return -1;
                }
                // The length byte at index multiplier is not yet present, so the caller must wait
                // for more data rather than treat the frame as broken.
                if (multiplier > (data_len - 1))  // 数据长度不够
                {
                    return 0;
                }

                multiplier++;
                pos++;
                remain_len += (Convert.ToUInt32(data[pos]) & 127) * mult;
                mult *= 128;
            }
            while ((data[pos] & 128) != 0);
            // For example, C0 00 gives 2 + 0 = 2. A type byte followed by length bytes 0xC8 0x01
            // gives 3 + 200 = 203.
            tmp_len = multiplier + remain_len;   // tmp_len 代表了整个帧长度
            if ((tmp_len) > data_len)  // 数据长度不够
            {
                return 0;
            }
            return Convert.ToInt32(tmp_len);
        }
        /// <summary>
        /// Copies the first complete frame into a new EdpBuff. It then shifts the leftover bytes
        /// down to index 0 so the next frame starts at the front. For example, with 10 bytes
        /// received and a 4-byte frame, bytes 4 to 9 move to 0 to 5 and _write_pos becomes 6. It
        /// returns null when buf has been read from, or when the frame is incomplete or malformed,
        /// so it can be called repeatedly until null.
        /// </summary>
        public EdpBuff GetEdpPacket(ref EdpBuff buf)//返回完整的EDP报文
        {
            int pkg_len = 0;
            EdpBuff pkg;

            if (buf._read_pos != 0)   // 缓冲区被读过，则不是完整的EDP报文
            {
                return null;
            }
            pkg_len = IsPkgComplete(ref buf);
            if (pkg_len <= 0)
            {
                return null;
            }
            pkg = new EdpBuff();
            WriteBytes(ref pkg, buf._data, (UInt32)pkg_len);
            for (int ii = 0; ii < (buf._write_pos - pkg_len); ii++)
            {
                buf._data[ii] = buf._data[pkg_len + ii];
            }
            buf._write_pos -= Convert.ToUInt32(pkg_len);
            return pkg;
        }

        /// <summary>
        /// Consumes the first byte, so it must run before any Unpack method on the same buffer. A
        /// read failure is ignored, so an empty packet yields (MSG_ID)0.
        /// </summary>
        public MSG_ID EdpPacketType(ref EdpBuff pkg)//返回EDP类型
        {
            byte type = 0;
            ReadByte(ref pkg, ref type);
            return (EdpKit.MSG_ID)type;
        }

        #region EDP Connect
        /// <summary>
        /// The fixed 9 counts the protocol name (2 + 3), the version byte, the flag byte 0x40 and
        /// the 2-byte timeout. For example, devid "123" and auth_key "abc" give 9 + 5 + 5 = 19. The
        /// default timeout of 300 is written as 01 2C.
        /// </summary>
        public EdpBuff PacketConnect1(String devid, String auth_key, UInt16 timeout = 300)//默认timeout时间300
        {
            EdpBuff send = new EdpBuff();
            uint remain_len = 0;
            WriteByte(ref send, Convert.ToByte(MSG_ID.CONNREQ));
            remain_len = Convert.ToUInt32(9 + (2 + devid.Length) + (2 + auth_key.Length));//剩余长度:包含报文可变包头+payload
            WriteRemainlen(ref send, remain_len);//剩余长度
            WriteStr(ref send, PROTOCOL_NAME);
            WriteByte(ref send, PROTOCOL_VERSION);//1 byte
                                                  /* 暂时不支持用户名 */
            WriteByte(ref send, 0x40);//clean_session不关心保持上传
            WriteUint16(ref send, timeout);/* timeout : 0.5 - 1.5 * timeout */
            WriteStr(ref send, devid);/* Client_Identifier */

            WriteStr(ref send, auth_key);
            return send;
        }

        /// <summary>
        /// The fixed 11 is the 9 header bytes of PacketConnect1 plus the two zero bytes written
        /// after the keep-alive. The flag byte here is 0xC0, and the keep-alive is fixed at 0x80.
        /// </summary>
        private EdpBuff PacketConnect2(String userid, String auth_info)
        {
            EdpBuff send = new EdpBuff();
            uint remain_len = 0;
            WriteByte(ref send, Convert.ToByte(MSG_ID.CONNREQ));
            remain_len = Convert.ToUInt32(11 + (2 + userid.Length) + (2 + auth_info.Length));

            WriteRemainlen(ref send, remain_len);/* 剩余长度 */
            WriteStr(ref send, PROTOCOL_NAME);
            WriteByte(ref send, PROTOCOL_VERSION);	// 1字节

            /* 暂时不支持用户名，必须输入userid */
            WriteByte(ref send, 0xC0);/* clean_session不关心保持上传 */

            /* 保活时间 */
            WriteUint16(ref send, 0x80);
            WriteByte(ref send, 0);/* 属性长度 */
            WriteByte(ref send, 0);/* 不指定鉴权方式 */
            WriteStr(ref send, userid);/* Client_ID*/
            WriteStr(ref send, auth_info);/* 鉴权信息 */
            return send;
        }

        /// <summary>
        /// Reads the length, one flag byte and one return byte, and requires that nothing follows.
        /// On success it returns the return byte (0 to 255), so a negative result always means an
        /// ERROR_CODE value.
        /// </summary>
        public int UnpackConnectResp(ref EdpBuff pkg)
        {
            byte flags = 0;
            byte rtn = 0;
            uint remain_len = 0;
            if (ReadRemainlen(ref pkg, ref remain_len) != 0)
            {
                return (int)ERROR_CODE.ERR_UNPACK_CONNRESP_REMAIN;
            }
            if (ReadByte(ref pkg, ref flags) != 0)
            {
                return (int)ERROR_CODE.ERR_UNPACK_CONNRESP_FLAG;
            }

            if (ReadByte(ref pkg, ref rtn) != 0)
            {
                return (int)ERROR_CODE.ERR_UNPACK_CONNRESP_RTN;
            }
            if (pkg._read_pos != pkg._write_pos)
            {
                return (int)ERROR_CODE.ERR_UNPACK_CONNRESP_REMAIN;
            }
            return rtn;
        }
        #endregion

        #region EDP PUSHDATA
        //推送转发
        private EdpBuff PacketPushdata(String dst_devid, String data, UInt32 data_len)
        {
            EdpBuff buf = new EdpBuff();

            return buf;
        }

        /* 第一个参数为标识包是否完整的包头，第二个为本函数解析出的设备ID */
        private int UnpackPushdata(ref EdpBuff pkg, ref String src_devid, ref String data, ref UInt32 data_len)
        {
            return 0;
        }

        #endregion

        #region EDP SAVEDATA

        /// <summary>
        /// Builds a SAVEDATA frame with this body: a flag byte, an optional device id string, an
        /// optional 2-byte message id, the type byte, and the JSON text as a length-prefixed UTF-8
        /// string.
        /// </summary>
        public EdpBuff PacketSavedataJson(String dst_devid, JObject json_obj, SaveDataType type, UInt16 msg_id)
        {
            EdpBuff buf = new EdpBuff();
            uint remain_len = 0;
            string str_json_obj = json_obj.ToString();
            uint json_str_len = 0;
            int json_flag = 0;

            /* 长度为type_len + json_len + json块固定消耗 */
            json_str_len = Convert.ToUInt32(Encoding.UTF8.GetBytes(str_json_obj).Length);
            // The terms are: flag byte, message id, device id with its prefix, type byte, and JSON
            // prefix plus text. For example, an empty JObject ("{}"), an empty dst_devid and
            // msg_id 0 give 1 + 0 + 0 + 1 + 2 + 2 = 6.
            remain_len = Convert.ToUInt32(1 + (msg_id > 0 ? 2 : 0) + (dst_devid.Length > 0 ? (2 + Encoding.UTF8.GetBytes(dst_devid).Length) : 0) + 1
                + 2 + json_str_len);

            WriteByte(ref buf, Convert.ToByte(MSG_ID.SAVEDATA));
            WriteRemainlen(ref buf, remain_len);
            // Bit 7 (0x80) marks a device id and bit 6 (0x40) a message id. These are the same
            // bits UnpackSavedata and UnpackSavedataAck test.
            json_flag |= (dst_devid.Length > 0 ? 1 << 7 : 0);
            json_flag |= (msg_id > 0 ? 1 << 6 : 0);

            WriteByte(ref buf, Convert.ToByte(json_flag));
            if (dst_devid.Length > 0)
            {
                WriteStr(ref buf, dst_devid);
            }
            if (msg_id > 0)
            {
                WriteUint16(ref buf, msg_id);
            }
            WriteByte(ref buf, Convert.ToByte(type));
            WriteStr(ref buf, str_json_obj);
            return buf;
        }

        private EdpBuff PacketSavedataInt(SaveDataType type, String dst_devid, String ds_id, int value, DateTime at, UInt16 msg_id)
        {
            EdpBuff buf = new EdpBuff();

            return buf;
        }
        private EdpBuff PacketSavedataDouble(SaveDataType type, String dst_devid, String ds_id, double value, DateTime at, UInt16 msg_id)
        {
            EdpBuff buf = new EdpBuff();

            return buf;
        }
        private EdpBuff PacketSavedataString(SaveDataType type, String dst_devid, String ds_id, String value, DateTime at, UInt16 msg_id)
        {
            EdpBuff buf = new EdpBuff();


            return buf;
        }

        private int UnpackSavedataInt(SaveDataType type, ref EdpBuff pkg, ref String ds_id, ref int value)
        {

            return 0;
        }
        private int UnpackSavedataDouble(SaveDataType type, ref EdpBuff pkg, ref String ds_id, ref double value)
        {

            return 0;
        }
        private int UnpackSavedataString(SaveDataType type, ref EdpBuff pkg, ref String ds_id, ref String value)
        {
            return 0;
        }

        /// <summary>
        /// Reads the length and flag byte. Only when bit 6 is set does it read a 2-byte message id
        /// and a result byte, and a message id of 0 is then rejected. Without bit 6, it returns 0
        /// and leaves msg_id and result unchanged.
        /// </summary>
        public int UnpackSavedataAck(ref EdpBuff pkg, ref UInt16 msg_id, ref byte result)
        {
            uint remain_len = 0;
            byte flag = 0;
            if (ReadRemainlen(ref pkg, ref remain_len) != 0)
            {
                return (int)ERROR_CODE.ERR_UNPACK_SAVEDATA_ACK;
            }
            if (ReadByte(ref pkg, ref flag) != 0)
            {
                return (int)ERROR_CODE.ERR_UNPACK_SAVEDATA_ACK;
            }
            if ((flag & 64) != 0) // 包含message id
            {
                if (ReadUint16(ref pkg, ref msg_id) != 0 || ReadByte(ref pkg, ref result) != 0)
                {
                    return (int)ERROR_CODE.ERR_UNPACK_SAVEDATA_ACK;
                }
                if (msg_id == 0)
                {	/* msg_id无实际意义 */
                    return (int)ERROR_CODE.ERR_UNPACK_SAVEDATA_ACK;
                }
            }
            return 0;
        }


        //保存字符串～主要用于仪器仪表的应用
        private EdpBuff PacketSavedataSimpleString(String dst_devid, String input, UInt16 msg_id)
        {
            EdpBuff buf = new EdpBuff();
            return buf;
        }
        private int UnpackSavedataSimpleString(ref EdpBuff pkg, ref String output)
        {
            return 0;
        }


        private EdpBuff PacketSavedataSimpleStringWithTime(String dst_devid, String input, stDataTime at, UInt16 msg_id)
        {
            EdpBuff buf = new EdpBuff();
            return buf;
        }
        private int UnpackSavedataSimpleStringWithTime(ref EdpBuff pkg, ref String output, stDataTime at)
        {
            return 0;
        }

        private EdpBuff PackSavedataFloatWithTime(String dst_devid, stFloatDPS[] input, int input_count, stDataTime at, UInt16 msg_id)
        {
            EdpBuff buf = new EdpBuff();
            return buf;
        }

        private int UnpackSavedataFloatWithTime(ref EdpBuff pkg, ref stFloatDPS[] output, ref int out_cout, stDataTime at)
        {
            return 0;
        }

        #region UnpacketSaveDataBin
        private EdpBuff PacketSavedataBin(String dst_devid, String desc_obj, byte[] bin_data, UInt32 bin_len, UInt16 msg_id)
        {
            EdpBuff buf = new EdpBuff();
            return buf;
        }

        private EdpBuff PacketSavedataBinStr(String dst_devid, String desc_str, byte[] bin_data, UInt32 bin_len, UInt16 msg_id)
        {
            EdpBuff buf = new EdpBuff();
            return buf;
        }
        #endregion

        /// <summary>
        /// Parses only the SAVEDATA header: the flag byte, an optional device id (bit 7), an
        /// optional message id (bit 6) and the data-type byte. It leaves the cursor at the payload
        /// so the caller can parse the body. The message id is read into a local value and not
        /// returned.
        /// </summary>
        public int UnpackSavedata(ref EdpBuff pkg, ref String src_devid, ref byte jb_flag)
        {
            uint remain_len = 0;
            byte flag = 0; /* 备注:数据是JSON还是二进制，等其他格式 */
            UInt16 cur_msg_id = 0;
            if (ReadRemainlen(ref pkg, ref remain_len) != 0)
            {
                return (int)ERROR_CODE.ERR_UNPACK_SAVED_REMAIN;
            }

            if (ReadByte(ref pkg, ref flag) != 0)
            {
                return (int)ERROR_CODE.ERR_UNPACK_SAVED_TANSFLAG;
            }
            if ((flag & 128) != 0) 
            {	/* 带有设备ID */
                if (ReadStr(ref pkg, ref src_devid) != 0)
                {
                    return (int)ERROR_CODE.ERR_UNPACK_SAVED_DEVID;
                }
            }
            else
            {
                src_devid = "";
            }
            if ((flag & 64) != 0) 
            {
                if (ReadUint16(ref pkg, ref cur_msg_id) != 0)
                {
                    return (int)ERROR_CODE.ERR_UNPACK_SAVED_DEVID;
                }
            }
            /* 数据格式，json还是二进制 */
            if (ReadByte(ref pkg, ref jb_flag) != 0)
            {
                return (int)ERROR_CODE.ERR_UNPACK_SAVED_DATAFLAG;
            }
            return 0;
        }

        private int UnpackSavedataJson(ref EdpBuff pkg, String json_obj)
        {
            return 0;
        }

        private int UnpackSavedataBin(ref EdpBuff pkg, String desc_obj, ref byte[] bin_data, ref uint bin_len)
        {
            return 0;
        }

        #region STR_BIN
        private int UnpackSavedataBinStr(ref EdpBuff pkg, ref String desc_str, ref byte[] bin_data, ref uint bin_len)
        {
            return 0;
        }
        #endregion
        #endregion 

        #region CMDREQ
        private EdpBuff PacketCmdResp(String cmdid, UInt16 cmdid_len, String resp, uint resp_len)
        {
            EdpBuff buf = new EdpBuff();

            return buf;
        }


        /// <summary>
        /// Expects this body: a 2-byte cmdid length, the cmdid bytes, a 4-byte req length, the req
        /// bytes, and nothing after. For example, 00 02 'a' 'b' 00 00 00 01 'x' gives cmdid "ab"
        /// and req "x". A failed length read returns the helper's -1 rather than ERR_UNPACK_CMDREQ.
        /// </summary>
        public int UnpackCmdReq(ref EdpBuff pkg, ref byte[] cmdid, ref UInt16 cmdid_len, ref byte[] req, ref uint req_len)
        {
            uint remain_len = 0;
            if (ReadRemainlen(ref pkg, ref remain_len) != 0)
            {
                return (int)ERROR_CODE.ERR_UNPACK_CMDREQ;
            }
            /* 找出cmdid */
            int ret = ReadUint16(ref pkg, ref cmdid_len);
            if (ret != 0)
            {
                return ret;
            }
            if (ReadBytes(ref pkg, ref cmdid, (cmdid_len)) != 0)
            {
                return (int)ERROR_CODE.ERR_UNPACK_CMDREQ;
            }
            /* 找出req */
            ret = ReadUint32(ref pkg, ref req_len);
            if (ret != 0)
            {
                return ret;
            }
            if (ReadBytes(ref pkg, ref req, (req_len)) != 0)
            {
                return (int)ERROR_CODE.ERR_UNPACK_CMDREQ;
            }
            if (pkg._read_pos != pkg._write_pos)
            {
                return (int)ERROR_CODE.ERR_UNPACK_CMDREQ;
            }
            return 0;
        }
        #endregion

        #region EDP PING

        //心跳机制
        public EdpBuff PacketPing()
        {
            EdpBuff buf = new EdpBuff();
            WriteByte(ref buf, Convert.ToByte(MSG_ID.PINGREQ));//MSG_ID Type
            WriteRemainlen(ref buf, 0);//Remaining Length
            return buf;
        }

        /// <summary>
        /// Accepts only an empty body. A valid length followed by any extra byte returns
        /// ERR_UNPACK_PING_REMAIN.
        /// </summary>
        public int UnpackPingResp(ref EdpBuff pkg)
        {
            uint remain_len = 0;
            if (ReadRemainlen(ref pkg, ref remain_len) != 0)
            {
                return (int)ERROR_CODE.ERR_UNPACK_PING_REMAIN;
            }
            if (pkg._read_pos != pkg._write_pos)
            {
                return (int)ERROR_CODE.ERR_UNPACK_PING_REMAIN;
            }
            return 0;
        }
        #endregion

        #region EDP APP UPDATE
        private void FreeUpdateInfolist(UpdateInfoList head)
        {

        }

        private EdpBuff PackUpdateReq(String softinfo, int len)
        {
            EdpBuff buf = new EdpBuff();

            return buf;
        }

        private EdpBuff PacketUpdateReq(UpdateInfoList head)
        {
            EdpBuff buf = new EdpBuff();

            return buf;
        }

        private int UnpackUpdateResp(ref EdpBuff pkg, ref UpdateInfoList head)
        {

            return 0;
        }
        #endregion
    }
}
