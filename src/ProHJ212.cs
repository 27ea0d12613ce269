/*
 * Uploads monitoring results to one or more HJ212 servers over TCP and answers their re-upload
 * requests. After GetInstance, Init loads the XML configuration and starts a file-scan thread. Run
 * then starts a refresh loop and, if enabled, a Modbus polling loop. Both loops write measured
 * values, averages and flags into the shared Cfg.Items list, and the packet builders read that
 * list back under the Status lock. Packets are framed as "##", a four-digit body length, the body,
 * a four-hex-digit CRC and CRLF, and all senders share one socket guarded by _socketLock.
 */
using NModbus;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Modules;
namespace PelteTor.Communication
{
    public class ProHJ212
    {
        /// <summary>
        /// The member name, not its number, is written after "-Flag=" in packets via ToString. The
        /// numbers matter only where a checked-file DataType integer is cast to this enum in
        /// GetT212DataPac, e.g. 2 becomes C.
        /// </summary>
        public enum HJ212DataFlag
        {
            [Description("电源故障")]
            P = 0,
            [Description("停运")]
            F = 1,
            [Description("校验")]
            C = 2,
            [Description("维护")]
            M = 3,
            [Description("超测上限")]
            T = 4,
            [Description("故障")]
            D = 5,
            [Description("正常")]
            N = 6,
        }
        /// <summary>
        /// Return codes carried in the ExeRtn field of the answer built by GetExeRtnString; the
        /// numeric value is written, e.g. EXECUTE_SUCCESS as 1.
        /// </summary>
        public enum ExeRtnValue
        {
            EXECUTE_SUCCESS = 1,    //执行成功
            EXECUTE_FAIL = 2,       //执行失败
            COND_ERROR = 3,         //条件错误
            COMM_TIMEOUT = 4,       //通信超时
            SYS_BUSY = 5,           //系统忙
            SYS_ERROR = 6,          //系统错误
            NO_DATA = 100,          //没有数据
        }
        /// <summary>
        /// Return codes carried in the QnRtn field by GetQnRtnString, written as integers.
        /// </summary>
        public enum QnRtnValue
        {
            PREPARE_EXECUTE = 1,    //命令/请求已成功接收，可以执行
            REQUEST_REJECTED = 2,   //请求超始时间或结束时间已超过当前时间
            PW_ERROR = 3,           //密码错误
            MN_ERROR = 4,           //系统编号错误
            ST_ERROR = 5,           //请求命令对象类型错误
            FLAG_ERROR = 6,         //标识位错误
            QN_ERROR = 7,           //QN有重复
            CN_ERROR = 8,           //请求命令错误
            CRC_ERROR = 9,          //CRC校验错误
            UNKNOWN_ERROR = 100,    //其他错误
        }
        /// <summary>
        /// Destination of packets: the main server in ProHJ212Cfg.ServerCfg and each entry of
        /// OtherServers. MN and Password are written into packet bodies as text, which lets
        /// PeriodSend rewrite a main-server packet for another server by string replacement.
        /// </summary>
        public class HJ212ServerCfg
        {
            [XmlAttribute("Name")]
            public string Name = "";
            [XmlAttribute("IP")]
            public string IP = "127.0.0.1";
            [XmlAttribute("Port")]
            public int Port = 502;
            [XmlAttribute("MN")]
            public string MN = "";
            [XmlAttribute("Password")]
            public string Password = "";
        }
        /// <summary>
        /// One parsed line of a checked-data text file, produced by GetCheckItems: DataTime and
        /// DataType come from tab fields 1 and 2, and Items maps each name to its raw value text.
        /// </summary>
        public class CheckedDataItem
        {
            public DateTime DataTime;
            public int DataType;
            public Dictionary<string, string> Items;
        }
        /// <summary>
        /// One uploaded factor. Value holds the latest reading and AvgValue the hourly average;
        /// which one goes into a packet depends on isAvg. Items with FromModbus set are overwritten
        /// by ModbusRefresh from two-register floats at AddrValue and AddrAvgValue and a
        /// one-register flag at AddrFlag on slave ModbusId; other items are filled from database
        /// rows matched by Name. Code is the key written into packets, and an item with an empty
        /// Code is left out of live packets.
        /// </summary>
        public class HJ212Item
        {
            [XmlAttribute("Name")]
            public string Name = "";
            [XmlAttribute("Code")]
            public string Code = "";
            [XmlAttribute("Value")]
            public double Value = 0;
            [XmlAttribute("AvgValue")]
            public double AvgValue = 0;
            [XmlAttribute("Time")]
            public string Time = "";
            [XmlAttribute("Flag")]
            public HJ212DataFlag Flag = HJ212DataFlag.N;
            [XmlAttribute("FromModbus")]
            public bool FromModbus = false;
            [XmlAttribute("AddrValue")]
            public ushort AddrValue = 0;
            [XmlAttribute("AddrAvgValue")]
            public ushort AddrAvgValue = 0;
            [XmlAttribute("AddrFlag")]
            public ushort AddrFlag = 0;
            [XmlAttribute("ModbusId")]
            public byte ModbusId = 1;
            [XmlAttribute("DataType")]
            public HJ212ItemType DataType = HJ212ItemType.Parameter;
            [XmlAttribute("StringValue")]
            public string StringValue = "";
        }
        /// <summary>
        /// Settings loaded by Init from UsrCfg/ProComm_HJ212UsrCfg.xml and written back by SaveCfg.
        /// The CnCode fields choose the CN written for each packet kind, and DataReUpload compares
        /// incoming CN values against CnCode_rt and CnCode_1h.
        /// </summary>
        public class ProHJ212Cfg
        {
            public string mST = "22";
            public string CnCode_rt = "2011";
            public string CnCode_5min = "2051";
            public string CnCode_1h = "2061";
            public string CnCode_1d = "2031";
            public string CnCode_his = "2082";
            /// <summary>
            /// Overwritten with this same value at the start of each PeriodSend, so a different
            /// configured pattern lasts only until the first periodic send. Packet builders derive
            /// the average and period formats from it by replacing its m and s letters.
            /// </summary>
            public string DTformat = "yyyyMMddHHmmss";
            public bool SendDayData = false;
            public HJ212ServerCfg ServerCfg = new HJ212ServerCfg();
            public List<HJ212ServerCfg> OtherServers = new List<HJ212ServerCfg>();
            public List<HJ212Item> Items = new List<HJ212Item>();
            /// <summary>
            /// Seconds to sleep between scans of CheckDataPath; ThreadFileScan multiplies it by
            /// 1000.
            /// </summary>
            public int FileScanPeriod = 30;
            public string CheckDataPath = "F:/审核后数据";
            /// <summary>
            /// When false, senders disconnect and drop socket212 after a normal exchange. When true
            /// the socket stays open, which is also the state in which DataReUpload can read server
            /// requests on it.
            /// </summary>
            public bool KeepConnect = false;
            /// <summary>
            /// When true, TCPSendData skips a packet whose server, DataTime and CN equal those of
            /// the last packet that got a reply, and reports it as sent.
            /// </summary>
            public bool UnRepeat = false;
            public bool SendAvgData = true;
            public bool SendReviewedData = false;
            /// <summary>
            /// When false, GetRegData returns an empty string and TCPSendData sends no registration
            /// packet before the data.
            /// </summary>
            public bool UseRegData = true;
            /// <summary>
            /// Optional numeric format string for values, e.g. "0.00" turns 1.5 into "1.50"; empty
            /// means the default double ToString.
            /// </summary>
            public string DataFormat = "";
            /// <summary>
            /// If set, new sockets are bound to this local address with port 0, so the system picks
            /// the local port.
            /// </summary>
            public string LocalIP = "";
            /// <summary>
            /// Number of attempts at the main server in PeriodSend; other servers get one attempt
            /// each, and 0 means the main server is not tried.
            /// </summary>
            public int SendTryTimes = 3;
            public string CNetName = "未知驱动";
            public int RefreshPeriod = 60;              //数采模块刷新过程数据时间，单位为秒
            public bool ModbusEnable = false;
            /// <summary>
            /// Used as a modulus on the clock minute: 15 fires at minutes 0, 15, 30 and 45.
            /// </summary>
            public int UpLoadMinute = 15;               //自动上传时间，分钟
            /// <summary>
            /// Also decides between pushing each new result at once (false, from DataRefresh) and
            /// sending on the minute grid (true, from Thread_RefreshData), and whether live packets
            /// label values -Avg=.
            /// </summary>
            public bool UpLoadPeriod = true;           //是否按照上传时间段上传
            public string ModbusIP = "127.0.0.1";
            public int ModbusPort = 502;
        }
        /// <summary>
        /// Runtime state shared by the threads. The object itself is the lock taken by
        /// ModbusRefresh, ThreadModbusMaster and the packet builders, so a Modbus poll and the
        /// assembly of a packet do not run at the same time.
        /// </summary>
        public class ProHJ212Status
        {
            public bool SendSuccess = false;
            /// <summary>
            /// True until the first pass of Thread_RefreshData ends; on that pass it forces an
            /// immediate live, hourly and, if enabled, daily send.
            /// </summary>
            public bool IsFirstTime = true;
            /// <summary>
            /// Last clock minute in which a periodic live send happened; one grid minute spans many
            /// 2-second loop passes, and this keeps it to one send.
            /// </summary>
            public int LastMinute = -1;
            /// <summary>
            /// Set after the hourly send at minute 0 and cleared at any later minute, so the hourly
            /// packet goes out once per hour.
            /// </summary>
            public bool AvgHourSent = false;
            public bool AvgDaySent = false;
            public IModbusMaster? TCPMaster = null;
            public IModbusFactory ModbusFactory = new ModbusFactory();
            public TcpClient? MasterTcpClient = null;
            /// <summary>
            /// Channel names that had results in the recent past, filled by Run; when non-empty,
            /// DataRefresh reads the latest result of each channel separately.
            /// </summary>
            public List<string> DataChannels = new List<string>();
        }
        private string _cfgPath = "";
        public ProHJ212Status Status { get; set; } = new ProHJ212Status();
        private ProHJ212Cfg _cfg;
        public ProHJ212Cfg Cfg
        {
            get
            {
                return _cfg;
            }
            set
            {
                _cfg = value;
            }
        }
        /// <summary>
        /// QN of the last built data packet; TCPSendData compares it with the QN in the server's
        /// reply.
        /// </summary>
        private string QN_sended = "";
        private DateTime _lasttime = System.DateTime.Now;
        /// <summary>
        /// Insert timestamp of the newest database row already processed; empty until the first
        /// DataRefresh.
        /// </summary>
        private string _lastInsertDate = "";
        private Thread _threadRefreshData;
        public event EventHandler? DataChanged;
        /// <summary>
        /// Timestamp of the newest result, set by DataRefresh. PeriodSend sends nothing while it is
        /// empty, and the private GetSendData_T212 parses it as the packet time.
        /// </summary>
        private string LastDataTime = "";
        /// <summary>
        /// Holds the key built in TCPSendData, in the form
        /// host:port,DataTime=&lt;time&gt;,CN=&lt;cn&gt;, and is set only when a reply to the data
        /// arrived.
        /// </summary>
        private string LastOKSendDate = "";       //上一次发送成功的服务器、数据时间和CN
        static ProHJ212? _self = null;
        /// <summary>
        /// Creates the shared instance on the first call and returns the same one afterwards; Init
        /// has to run on it before any sending, since _cfg stays null until then.
        /// </summary>
        public static ProHJ212 GetInstance()
        {
            if (_self == null)
            {
                _self = new ProHJ212();
            }
            return _self;
        }
        /// <summary>
        /// Loads the configuration, falling back to defaults when the file reads as null, then
        /// starts the background scan thread at lowest priority. Returns false only after logging
        /// an exception.
        /// </summary>
        public bool Init()
        {

            try
            {
                _cfgPath = mConfig.GetRootPath() + "/UsrCfg/ProComm_HJ212UsrCfg.xml";
                _cfg = mConfig.XmlRead(_cfgPath, typeof(ProHJ212Cfg), false) as ProHJ212Cfg;
                if (_cfg == null)
                {
                    _cfg = new ProHJ212Cfg();
                }
                // The scan thread starts here rather than in Run, so checked files are sent even
                // when Run is never called.
                Thread threadCheck = new Thread(this.ThreadFileScan);
                threadCheck.Name = "HJ212Scan";
                threadCheck.IsBackground = true;
                threadCheck.Priority = ThreadPriority.Lowest;
                threadCheck.Start();
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
            return false;
        }

        /// <summary>
        /// Replaces the live configuration when a new one is given, then writes it to the path Init
        /// computed; the other threads read _cfg directly, so they see the new object on their next
        /// access.
        /// </summary>
        public bool SaveCfg(ProHJ212Cfg cfg = null)
        {
            if (cfg != null)
                _cfg = cfg;
            return mConfig.XmlWrite(_cfgPath, _cfg);
        }
        /// <summary>
        /// 主动运行程序。
        /// </summary>

        public void Run()
        {
            // Looks for channels with data in the last 2 days, widening to 2 months and then to 2
            // years when nothing is found. If all three come back empty, DataRefresh queries by
            // the overall last result date instead of per channel.
            try
            {
                var db = Sqliter.GetInstance();
                Status.DataChannels = db.GetChannelsFromDateRange(DateTime.Now.AddDays(-2).ToString("yyyy-MM-dd HH:mm:ss"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                if (Status.DataChannels.Count == 0)
                {
                    Status.DataChannels = db.GetChannelsFromDateRange(DateTime.Now.AddMonths(-2).ToString("yyyy-MM-dd HH:mm:ss"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                }
                if (Status.DataChannels.Count == 0)
                {
                    Status.DataChannels = db.GetChannelsFromDateRange(DateTime.Now.AddYears(-2).ToString("yyyy-MM-dd HH:mm:ss"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                }
                Logger.Log.Info($"[HJ212] DataChannels:{string.Join(',', Status.DataChannels)}");
                // Each call to Run starts another refresh loop over the same shared state; the
                // thread is a background one, so it ends with the process.
                _threadRefreshData = new Thread(this.Thread_RefreshData);
                _threadRefreshData.Name = "HJ212Run";
                _threadRefreshData.IsBackground = true;
                _threadRefreshData.Start();
                // The Modbus loop is started only when enabled at Run time; ThreadModbusMaster
                // checks the flag again before each poll.
                if (Cfg.ModbusEnable)
                {
                    Task.Run(() =>
                    {
                        ThreadModbusMaster();
                    });
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Error(ex);
            }
        }
        public CNetState GetState()
        {
            try
            {
                return CNetState.DISCONNECT;
            }
            catch (Exception ex)
            {
                Logger.Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
            return CNetState.DISCONNECT;
        }
        /// <summary>
        /// Reads a 32-bit float held in the holding registers at addr and addr+1 on slave id. It
        /// tries up to three times with a 1-second pause after each failure and rethrows the third
        /// failure to the caller.
        /// </summary>
        private double ReadDataFromAddr(byte id, ushort addr)
        {
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    var values = Status.TCPMaster.ReadHoldingRegisters(id, addr, 2);
                    // The two bytes BitConverter gives for each register are swapped, the first
                    // register's pair is placed before the second's, and the four bytes are
                    // decoded as a float in the machine's byte order, then rounded to 4 decimals.
                    byte[] bytes1 = BitConverter.GetBytes(values[0]);
                    byte[] bytes2 = BitConverter.GetBytes(values[1]);
                    byte[] bytes3 = new byte[bytes1.Length + bytes2.Length];
                    byte temp = bytes1[0];
                    bytes1[0] = bytes1[1];
                    bytes1[1] = temp;
                    temp = bytes2[0];
                    bytes2[0] = bytes2[1];
                    bytes2[1] = temp;
                    bytes1.CopyTo(bytes3, 0);
                    bytes2.CopyTo(bytes3, bytes1.Length);
                    var f = BitConverter.ToSingle(bytes3, 0);
                    return Math.Round(f, 4);
                }
                catch (Exception ex)
                {
                    if (i >= 2)
                    {
                        //最后一次仍然失败后抛出异常
                        throw ex;
                    }
                }
                Thread.Sleep(1000);
            }
            return 0;
        }
        public void ModbusRefresh()
        {
            try
            {
                // Holding the Status lock keeps ThreadModbusMaster from replacing the client
                // mid-poll and keeps packet builders from reading half-updated items.
                lock (Status)
                {
                    byte id = 1;
                    // Each Modbus item is first reset to 0 with flag M. An item whose reads fail,
                    // or every Modbus item when there is no connection, is then reported as 0 with
                    // M instead of a stale reading.
                    foreach (var item in Cfg.Items)
                    {
                        if (item.FromModbus)
                        {
                            item.Value = 0;
                            item.AvgValue = 0;
                            item.Flag = HJ212DataFlag.M;
                        }
                    }
                    var master = Status.TCPMaster;
                    if (master == null || Status.MasterTcpClient == null)
                    {
                        Logger.Log.Error("Status.TCPMaster or Status.MasterTcpClient is null");
                        return;
                    }
                    foreach (var item in Cfg.Items)
                    {
                        if (item.FromModbus)
                        {
                            // id ends up as the slave of the last Modbus item in the list, and the
                            // run-state register below is read from that slave only.
                            id = item.ModbusId;
                            try
                            {
                                item.Value = ReadDataFromAddr(item.ModbusId, item.AddrValue);
                            }
                            catch (Exception ex)
                            {
                                //标定超时或评级改变等情况推出，正常，避免发送数据冲撞
                                if (Status.MasterTcpClient != null && Status.MasterTcpClient.Connected == true)
                                {
                                    // A failed value read on a client that still reports connected
                                    // closes and drops the client, so ThreadModbusMaster
                                    // reconnects on its next pass; the item is skipped and keeps 0
                                    // with flag M.
                                    Logger.Log.Error($"Read Data {item.Name} from Modbus {item.ModbusId}:{item.AddrValue} Error");
                                    Logger.Log.Error(ex);
                                    Status.MasterTcpClient.Close();
                                    Status.MasterTcpClient = null;
                                    continue;
                                }
                            }
                            try
                            {
                                item.AvgValue = ReadDataFromAddr(item.ModbusId, item.AddrAvgValue);
                            }
                            catch (Exception ex)
                            {
                                Logger.Log.Error($"Read AvgValue {item.Name} from Modbus {item.ModbusId}:{item.AddrAvgValue} Error");
                                Logger.Log.Error(ex);
                                continue;
                            }
                            try
                            {
                                // The flag register holds a ResultFlag number: WRONG maps to C and
                                // anything else to N, and FAULT additionally forces both values to
                                // 0 while the flag stays N.
                                var flag = AConvert.ToInt32(master.ReadHoldingRegisters(item.ModbusId, item.AddrFlag, 1)[0]);
                                if (flag == (int)ResultFlag.WRONG)
                                {
                                    item.Flag = HJ212DataFlag.C;
                                }
                                else
                                {
                                    item.Flag = HJ212DataFlag.N;
                                    //仪表故障，直接赋予0值，避免发送其他正常不一致数据。
                                    if (flag == (int)ResultFlag.FAULT)
                                    {
                                        item.AvgValue = 0;
                                        item.Value = 0;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.Log.Error($"Read Flag {item.Name} from Modbus {item.ModbusId}:{item.AddrFlag} Error");
                                Logger.Log.Error(ex);
                            }

                        }
                    }
                    try
                    {
                        // Register 2 of that slave holds a RUNState. Error, stop or check zeroes
                        // both values of every Modbus item on that slave, while their flags stay
                        // as read. Any failure in this step is ignored.
                        var runstate = AConvert.ToInt32(master.ReadHoldingRegisters(id, 2, 1)[0]);
                        if (runstate == (int)RUNState.RUN_ERROR || runstate == (int)RUNState.RUN_STOP || runstate == (int)RUNState.RUN_CHECK)
                        {
                            foreach (var item in Cfg.Items)
                            {
                                if (item.FromModbus && item.ModbusId == id)
                                {
                                    item.AvgValue = item.Value = 0;
                                }
                            }
                        }
                    }
                    catch { }
                }
            }
            catch(Exception ex)
            {
                Logger.Log.Error(ex);
            }
        }
        /// <summary>
        /// Parses a framed packet into an HJ212Message. The text after the last '&amp;' is the CRC,
        /// characters 2 to 5 the length, and the body between header and last '&amp;' is split at
        /// "CP=&amp;&amp;" into header fields and CP items. For
        /// "##0012QN=1;CN=9;CP=&amp;&amp;A=1&amp;&amp;ABCD" the CRC is ABCD, the length 12, QN and
        /// CN are filled and CPs holds "A=1". Returns null after logging when parsing throws, e.g.
        /// for text without any '&amp;'.
        /// </summary>
        public static HJ212Message? DeserializePackage(string str)
        {
            try
            {
                HJ212Message message = new HJ212Message();
                str = str.TrimEnd('\r', '\n');
                var idx = str.LastIndexOf('&');
                message.CRC = str.Substring(idx + 1);
                message.Length = AConvert.ToInt32(str.Substring(2, 4));
                str = str.Substring(6, idx + 1 - 6);
                var head = str;
                var cpStr = "";
                idx = str.IndexOf("CP=&&");
                if (idx >= 0)
                {
                    head = str.Substring(0, idx);
                    cpStr = str.Substring(idx + 5).TrimEnd('&');
                }
                {
                    // Header fields are split on ';' and at the first '='. A repeated key keeps
                    // its last value, keys other than the six below are ignored, and matching is
                    // case-sensitive, so the field must be spelled Flag.
                    var arr = head.Split(';').ToList();
                    //4、		系统标志符：<ST>回应命令的功能号
                    //5、		请求命令：<CN>上位机请求的命令
                    //6、		密码标识符：<PW>HJ212通信密码
                    //7、		设备唯一标识：<MN>现场机编号
                    //9、		是否应答：<FLAG>该标识位由24位二进制数构成，如果第3位为1则表示需要现场机应答，其他二进制位数为备用。
                    var datas = new Dictionary<string, string>();
                    foreach (var item in arr)
                    {
                        idx = item.IndexOf("=");
                        if (idx >= 0)
                        {
                            datas[item.Substring(0, idx)] = item.Substring(idx + 1);
                        }
                    }
                    foreach (var item in datas)
                    {
                        switch (item.Key)
                        {
                            case "QN":
                                message.QN = item.Value;
                                break;
                            case "ST":
                                message.ST = item.Value;
                                break;
                            case "MN":
                                message.MN = item.Value;
                                break;
                            case "CN":
                                message.CN = item.Value;
                                break;
                            case "PW":
                                message.PW = item.Value;
                                break;
                            case "Flag":
                                message.Flag = item.Value;
                                break;
                            default:
                                break;
                        }
                    }
                }
                if (!string.IsNullOrEmpty(cpStr))
                {
                    // CP items are split on ';' only, so an item such as X-Rtd=1,X-Flag=N stays
                    // one string; callers search the list by prefix or substring.
                    message.CPs = cpStr.Split(';').ToList();
                }
                return message;
            }
            catch (Exception ex)
            {
                Logger.Log.Error(ex);
            }
            return null;
        }
        /// <summary>
        /// Handles a server's history request arriving on socket212. It does nothing unless the
        /// socket exists and is connected, which between sends is the case when KeepConnect is
        /// true. It waits up to about 500 one-millisecond sleeps for at least 5 bytes, reads
        /// whatever is available, and needs a CN plus BeginTime and EndTime CP items in
        /// yyyyMMddHHmmss form.
        /// </summary>
        public void DataReUpload()
        {
            lock (_socketLock)
            try
            {
                if (socket212 == null)
                {
                    return;
                }
                if (!socket212.Connected)
                {
                    return;
                }
                if (socket212.Available < 5)
                {
                    int time = 0;
                    while (socket212.Available < 5 && time < 500)
                    {
                        time++;
                        Thread.Sleep(1);
                    }
                    if (socket212.Available <= 0)
                    {
                        return;
                    }
                }
                var recbuff = new byte[socket212.Available];
                socket212.Receive(recbuff);
                string str = System.Text.Encoding.Default.GetString(recbuff);
                Logger.Log.Info($"收到数据：{HidePassword(str)}");
                var msg = DeserializePackage(str);
                if (msg == null)
                {
                    return;
                }
                if (string.IsNullOrEmpty(msg.CN))
                {
                    return;
                }
                if (msg.CPs.Count == 0)
                {
                    return;
                }
                var beginCp = msg.CPs.Find((a) => { return a.Contains("BeginTime="); });
                if (beginCp == null)
                {
                    return;
                }
                var endCp = msg.CPs.Find((a) => { return a.Contains("EndTime="); });
                if (endCp == null)
                {
                    return;
                }
                var starttime = DateTime.ParseExact(beginCp.Replace("BeginTime=", ""), "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
                var endtime = DateTime.ParseExact(endCp.Replace("EndTime=", ""), "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
                var time1 = starttime;
                // The request is acknowledged with PREPARE_EXECUTE before any data and closed with
                // EXECUTE_SUCCESS after the loop, both sent to the main server. These nested calls
                // take _socketLock again on the same thread, which Monitor allows.
                TCPSendWithoutWait(_cfg.ServerCfg.IP, _cfg.ServerCfg.Port, GetQnRtnString(_cfg.ServerCfg.MN, _cfg.ServerCfg.Password, QnRtnValue.PREPARE_EXECUTE));
                Thread.Sleep(1000);
                // Steps through the requested range inclusively: one minute at a time for
                // CnCode_rt, one hour at a time for CnCode_1h; any other CN ends the loop without
                // sending data. Example: 10:00 to 10:59 under CnCode_rt makes 60 calls, and
                // DataReUpload_Minute sends only those on the UpLoadMinute grid.
                while (time1 <= endtime)
                {
                    if (msg.CN == _cfg.CnCode_rt)
                    {
                        DataReUpload_Minute(time1);
                        time1 = time1.AddMinutes(1);
                    }
                    else if (msg.CN == _cfg.CnCode_1h)
                    {
                        DataReUpload_Avg(time1);
                        time1 = time1.AddHours(1);
                    }
                    else
                    {
                        break;
                    }
                }
                Thread.Sleep(1000);
                TCPSendWithoutWait(_cfg.ServerCfg.IP, _cfg.ServerCfg.Port, GetExeRtnString(_cfg.ServerCfg.MN, _cfg.ServerCfg.Password, ExeRtnValue.EXECUTE_SUCCESS));
            }
            catch (Exception ex)
            {
                Logger.Log.Error(ex);
            }
        }
        /// <summary>
        /// Resends one live packet for the given minute. It returns at once unless UpLoadPeriod is
        /// on and the minute is a multiple of UpLoadMinute, so with 15 only :00, :15, :30 and :45
        /// are resent.
        /// </summary>
        public void DataReUpload_Minute(DateTime time)
        {
            var dt = Convert.ToDateTime(time.ToString("yyyy-MM-dd HH:mm:00"));
            if (!_cfg.UpLoadPeriod || dt.Minute % _cfg.UpLoadMinute != 0)
            {
                return;
            }
            // Items come from mConfig.Clone of the configured list and each starts with flag F.
            // The Flag check below lets only the first database row per name fill an item, and
            // items without a row are sent with F.
            var items = mConfig.Clone(_cfg.Items);
            items.ForEach(a => { a.Flag = HJ212DataFlag.F; });
            var query = Sqliter.GetInstance();
            // Rows from the two hours up to the minute, at most 1000. Value and AvgValue both take
            // the concentration column, and column 17 decides between C for ResultFlag.WRONG and N
            // otherwise.
            var datas = query.GetRecord(dt.AddHours(-2), dt, 0, 1000, true);
            foreach (DataRow row in datas.Rows)
            {
                string name = row[(int)ResultDef.DataName].ToString();
                if (string.IsNullOrEmpty(name))
                {
                    continue;
                }
                var item = items.Find(a => a.Name == name);
                if (item == null)
                {
                    continue;
                }
                if (item.Flag != HJ212DataFlag.F)
                {
                    continue;
                }
                item.Value = AConvert.ToDouble(row[(int)IntegrationId.Concentration].ToString());
                item.AvgValue = AConvert.ToDouble(row[(int)IntegrationId.Concentration].ToString());
                item.Time = row[(int)ResultRecordId.BOTime].ToString();
                if (AConvert.ToInt32(row[17].ToString()) == (int)ResultFlag.WRONG)
                {
                    item.Flag = HJ212DataFlag.C;
                }
                else
                {
                    item.Flag = HJ212DataFlag.N;
                }
            }
            var CnCode = _cfg.CnCode_rt;
            // isHistory true keeps the full DataTime format and skips the RUN_ERROR zeroing. The
            // packet is logged with the password masked and a [Success] or [Failed] prefix taken
            // from TCPSendData.
            var str = GetSendData_T212(_cfg.ServerCfg.MN, _cfg.ServerCfg.Password, false, dt.ToString("yyyy-MM-dd HH:mm:ss"), CnCode, items, true);
            if (TCPSendData(_cfg.ServerCfg.IP, _cfg.ServerCfg.Port, str, GetRegData(_cfg.ServerCfg.MN, _cfg.ServerCfg.Password)))
            {
                str = "[Success]" + str;
            }
            else
            {
                str = "[Failed]" + str;
            }
            Logger.Log.Info(HidePassword(str));
        }
        /// <summary>
        /// Resends the hourly average for the hour containing time. Items start at 0 with flag F
        /// and are filled from hour-average rows of the preceding hour, at most 100, with the first
        /// row per name winning. isAvg true writes -Avg= values and a DataTime whose minutes and
        /// seconds are zeros.
        /// </summary>
        public void DataReUpload_Avg(DateTime time)
        {
            var dt = Convert.ToDateTime(time.ToString("yyyy-MM-dd HH:00:00"));
            var items = mConfig.Clone(_cfg.Items);
            items.ForEach(a => { a.Flag = HJ212DataFlag.F; a.Value = 0; a.AvgValue = 0; });
            var query = Sqliter.GetInstance();
            var datas = query.GetAvgHourRecord(dt.AddHours(-1), dt, 0, 100);
            foreach (DataRow row in datas.Rows)
            {
                string name = row[(int)ResultDef.DataName].ToString();
                if (string.IsNullOrEmpty(name))
                {
                    continue;
                }
                var item = items.Find(a => a.Name == name);
                if (item == null)
                {
                    continue;
                }
                if (item.Flag != HJ212DataFlag.F)
                {
                    continue;
                }
                item.Value = AConvert.ToDouble(row[(int)IntegrationId.Concentration].ToString());
                item.AvgValue = AConvert.ToDouble(row[(int)IntegrationId.Concentration].ToString());
                item.Time = row[(int)ResultRecordId.BOTime].ToString();
                if (AConvert.ToInt32(row[17].ToString()) == (int)ResultFlag.WRONG)
                {
                    item.Flag = HJ212DataFlag.C;
                }
                else
                {
                    item.Flag = HJ212DataFlag.N;
                }


            }
            var CnCode = _cfg.CnCode_1h;
            var str = GetSendData_T212(_cfg.ServerCfg.MN, _cfg.ServerCfg.Password, true, dt.ToString("yyyy-MM-dd HH:mm:ss"), CnCode, items, true);
            if (TCPSendData(_cfg.ServerCfg.IP, _cfg.ServerCfg.Port, str, GetRegData(_cfg.ServerCfg.MN, _cfg.ServerCfg.Password)))
            {
                str = "[Success]" + str;
            }
            else
            {
                str = "[Failed]" + str;
            }
            Logger.Log.Info(HidePassword(str));
        }
        /// <summary>
        /// Refreshes Parameter items from the state table by item name. The state text is parsed
        /// into both Value and AvgValue, a FAULT or ERROR state becomes flag D and any other state
        /// N. Items without a state row keep their values.
        /// </summary>
        public void UpdateDataFromStateTables()
        {
            try
            {
                var query = Sqliter.GetInstance();
                foreach (var item in Cfg.Items)
                {
                    if (item.DataType == HJ212ItemType.Parameter)
                    {
                        var sdata = query.GetStateData(item.Name);
                        if (sdata == null)
                            continue;
                        item.Value = item.AvgValue = AConvert.ToDouble(sdata.StateText);
                        var state = (DataState)sdata.StateId;
                        item.Flag = state switch
                        {
                            DataState.FAULT => HJ212DataFlag.D,
                            DataState.ERROR => HJ212DataFlag.D,
                            _ => HJ212DataFlag.N,
                        };
                    }
                }
            }
            catch(Exception ex)
            {
                Logger.Log.Error(ex);
            }
        }
        /// <summary>
        /// Copies result rows into the live items. Several items may share a Name, e.g. an
        /// Area-type item reading the area column beside one reading concentration, and all of them
        /// are updated from the same row. AvgValue is left alone, and a later row with the same
        /// name overwrites an earlier one.
        /// </summary>
        public void UpdateDataFromDataTables(DataTable datas)
        {
            foreach (DataRow row in datas.Rows)
            {
                string name = row[(int)ResultDef.DataName].ToString();
                if (string.IsNullOrEmpty(name))
                {
                    continue;
                }
                var items = _cfg.Items.FindAll(a => a.Name == name);
                if (items == null || items.Count == 0)
                {
                    continue;
                }
                foreach (var item in items)
                {
                    if (item.DataType == HJ212ItemType.Area)
                    {
                        item.Value = AConvert.ToDouble(row[(int)IntegrationId.Area].ToString());
                    }
                    else
                    {
                        item.Value = AConvert.ToDouble(row[(int)IntegrationId.Concentration].ToString());
                    }
                    item.Time = row[(int)ResultRecordId.BOTime].ToString();
                    if (AConvert.ToInt32(row[17].ToString()) == (int)ResultFlag.WRONG)
                    {
                        item.Flag = HJ212DataFlag.C;
                    }
                    else
                    {
                        item.Flag = HJ212DataFlag.N;
                    }
                }
            }
            // The SampleName item takes its text from the first row of the table, not from a row
            // matched by name; an empty table leaves it unchanged.
            var sampleNameItem = _cfg.Items.Find(a => { return a.DataType == HJ212ItemType.SampleName; });
            if (sampleNameItem != null)
            {
                if (datas.Rows.Count > 0)
                {
                    sampleNameItem.StringValue = datas.Rows[0][(int)ResultRecordId.SampleName].ToString();
                    sampleNameItem.Flag = HJ212DataFlag.N;
                }
            }
        }
        /// <summary>
        /// 数据刷新
        /// </summary>
        /// <param name="forceRefresh">即使没有获取到新的数据也要更新数据,用于发送平均值</param>
        public bool DataRefresh(bool forceRefresh = false)
        {
            // Detects new results by comparing the newest insert date with the one held in
            // _lastInsertDate; a call with no remembered date forces a refresh. Returns true on
            // every path, including after a logged exception.
            try
            {
                if (string.IsNullOrWhiteSpace(_lastInsertDate))
                {
                    _lastInsertDate = Sqliter.GetInstance().GetLastInsertDate();
                    forceRefresh = true;
                }
                var laterRowDate = Sqliter.GetInstance().GetLaterInsertDate(_lastInsertDate);
                if (!string.IsNullOrWhiteSpace(laterRowDate) && _lastInsertDate != laterRowDate)
                {
                    Logger.Log.Info($"最新数据从{_lastInsertDate}更新到{laterRowDate}");
                    forceRefresh = true;
                }
                if (forceRefresh)
                {
                    if (!string.IsNullOrWhiteSpace(laterRowDate))
                    {
                        _lastInsertDate = laterRowDate;
                    }
                    Thread.Sleep(2000);
                    // LastDataTime is the newest result date overall. With no known channels it
                    // also selects the rows; with channels, each channel's own latest date is
                    // used, so a channel that lags the others still contributes its last rows.
                    LastDataTime = Sqliter.GetInstance().GetLastResultDate();
                    var dt = Convert.ToDateTime(LastDataTime);
                    if (Status.DataChannels.Count == 0)
                    {
                        var datas = Sqliter.GetInstance().GetRecord(dt, dt, 0, 1000);
                        UpdateDataFromDataTables(datas);
                    }
                    else
                    {
                        foreach (var channel in Status.DataChannels)
                        {
                            var dt1 = Convert.ToDateTime(Sqliter.GetInstance().GetLastResultDateFromChannel(channel));
                            var datas = Sqliter.GetInstance().GetRecord(dt1, dt1, 0, 1000);
                            UpdateDataFromDataTables(datas);
                        }
                    }
                    if (_cfg.SendAvgData)
                    {
                        // Hour averages from 1.5 hours before the newest result to half an hour
                        // before now fill AvgValue only. For a newest result at 10:20 read at
                        // 10:25 the range is 08:50 to 09:55. Find updates just the first item with
                        // the name, and a name matched by several rows ends with the last one.
                        var datas = Sqliter.GetInstance().GetAvgHourRecord(dt.AddHours(-1.5), DateTime.Now.AddHours(-0.5), 0, 1000);
                        foreach (DataRow row in datas.Rows)
                        {
                            string name = row[(int)ResultDef.DataName].ToString();
                            if (string.IsNullOrEmpty(name))
                            {
                                continue;
                            }
                            var item = _cfg.Items.Find(a => a.Name == name);
                            if (item == null)
                            {
                                continue;
                            }

                            item.AvgValue = AConvert.ToDouble(row[(int)IntegrationId.Concentration].ToString());
                        }
                    }
                    UpdateDataFromStateTables();
                    // With UpLoadPeriod off, each detected batch of new results is sent right away
                    // instead of waiting for the minute grid.
                    if (!_cfg.UpLoadPeriod)
                    {
                        PeriodSend(false);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
            return true;
        }
        /// <summary>
        /// modbus 主设备用来连续读取并刷新
        /// </summary>
        private void ThreadModbusMaster()
        {
            // Polls about every 5 seconds (2 s before, 3 s after). Under the Status lock it
            // rebuilds the connection whenever the client or master is missing or reports
            // disconnected: the old master is disposed, the old client closed, and a new TcpClient
            // connects synchronously with a 2-second receive timeout. A failed connect throws, is
            // logged, and is retried on the next pass.
            while (true)
            {
                Thread.Sleep(2000);
                try
                {
                    lock (Status)
                    {
                        if (Status.MasterTcpClient == null || Status.TCPMaster == null || Status.MasterTcpClient.Connected == false)
                        {
                            if (Status.TCPMaster != null)
                            {
                                Status.TCPMaster.Dispose();
                            }
                            if (Status.MasterTcpClient != null)
                            {
                                Logger.Log.Error($"HJ212 Modbus Connected Failed to {Status.MasterTcpClient.Connected}");
                                Status.MasterTcpClient.Close();
                            }
                            Status.MasterTcpClient = new System.Net.Sockets.TcpClient(Cfg.ModbusIP, Cfg.ModbusPort);
                            Status.MasterTcpClient.ReceiveTimeout = 2000;
                            Status.TCPMaster = Status.ModbusFactory.CreateMaster(Status.MasterTcpClient);
                            Logger.Log.Error($"HJ212 Modbus Retry Connection to {Cfg.ModbusIP}:{Cfg.ModbusPort}");
                        }
                    }
                    // ModbusRefresh takes the Status lock itself, so the reconnect above and the
                    // poll run as two separate locked steps.
                    if (Cfg.ModbusEnable)
                    {
                        ModbusRefresh();
                    } 
                }
                catch (Exception ex)
                {
                    Logger.Log.Error(ex);
                }
                Thread.Sleep(3000);
            }
        }
        private void Thread_RefreshData()
        {
            // Main loop, about every 2 seconds plus the time of its work: it first serves any
            // pending server request, then pulls new results, then does the scheduled sends.
            // Exceptions are logged and the loop carries on.
            while (true)
            {
                try
                {
                    Thread.Sleep(2000);
                    DataReUpload();
                    DataRefresh();
                    //实时数据

                    var time = System.DateTime.Now;
                    // A live packet goes out once in each minute on the UpLoadMinute grid, and on
                    // the first pass. Example: with UpLoadMinute 15, the first pass at 10:30 sends
                    // and sets LastMinute to 30, and later passes within 10:30 are skipped.
                    if ((Cfg.UpLoadPeriod && time.Minute % Cfg.UpLoadMinute == 0 && time.Minute != Status.LastMinute) || Status.IsFirstTime)
                    {
                        PeriodSend(false);
                        Status.LastMinute = time.Minute;
                    }
                    if (Cfg.SendAvgData)
                    {
                        // The hourly average is sent on the first pass that sees minute 0, and on
                        // the very first pass; any minute after 0 rearms it.
                        if (((time.Minute == 0 && !Status.AvgHourSent) || Status.IsFirstTime))
                        {
                            PeriodSend(true);
                            Status.AvgHourSent = true;
                        }
                        else if (time.Minute > 0)
                        {
                            Status.AvgHourSent = false;
                        }
                    }
                    if (Cfg.SendDayData)
                    {
                        // The daily packet uses CnCode_1d and a DataTime of midnight today, built
                        // from the previous day's hour averages by GetDayDataItems, and goes
                        // through PeriodSend so the other servers get it too. It fires at 00:00
                        // and on the first pass.
                        if (((time.Minute == 0 && time.Hour == 0 && !Status.AvgDaySent) || Status.IsFirstTime))
                        {

                            var str = GetSendData_T212(_cfg.ServerCfg.MN, _cfg.ServerCfg.Password, true, System.DateTime.Now.ToString("yyyy-MM-dd 00:00:00"), _cfg.CnCode_1d, GetDayDataItems(System.DateTime.Now));
                            PeriodSend(true, str);
                            Status.AvgDaySent = true;
                        }
                        else if (time.Minute > 0)
                        {
                            Status.AvgDaySent = false;
                        }
                    }
                    Status.IsFirstTime = false;
                }
                catch (Exception ex)
                {
                    Logger.Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
                }
            }
        }
        /// <summary>
        /// Sends one packet to the main server with up to SendTryTimes attempts, then once to each
        /// other server. Empty sendData or regData are built here from the live items. Nothing is
        /// sent until DataRefresh has set LastDataTime.
        /// </summary>
        public void PeriodSend(bool isAvg, string sendData = "", string regData = "")
        {
            try
            {
                if (string.IsNullOrEmpty(LastDataTime))
                {
                    return;
                }
                Cfg.DTformat = "yyyyMMddHHmmss";
                if (string.IsNullOrEmpty(sendData))
                {
                    sendData = GetSendData_T212(_cfg.ServerCfg.MN, _cfg.ServerCfg.Password, isAvg);
                }
                if (string.IsNullOrEmpty(regData))
                {
                    regData = GetRegData(_cfg.ServerCfg.MN, _cfg.ServerCfg.Password);
                }
                // SendSuccess is cleared, then set when an attempt returns true; TCPSendData also
                // sets it when the reply QN matches.
                Status.SendSuccess = false;
                for (var retry = 0; retry < _cfg.SendTryTimes; retry++)
                {
                    if (TCPSendData(_cfg.ServerCfg.IP, _cfg.ServerCfg.Port, sendData, regData))
                    {
                        Status.SendSuccess = true;
                        break;
                    }
                    else
                    {
                        Logger.Log.Error($"第{retry + 1}次发送失败");
                    }
                }
                foreach (var item in _cfg.OtherServers)
                {
                    // The main-server packet is rewritten for each other server by replacing its
                    // MN= and PW= text, and RePack then recomputes the length and CRC, since both
                    // depend on the changed body. Example: an MN two characters longer raises the
                    // length field by 2. A failure is logged per server and does not stop the
                    // rest.
                    var str = RePack(sendData.Replace("MN=" + _cfg.ServerCfg.MN, "MN=" + item.MN).Replace("PW=" + _cfg.ServerCfg.Password, "PW=" + item.Password));
                    var regStr = RePack(regData.Replace("MN=" + _cfg.ServerCfg.MN, "MN=" + item.MN).Replace("PW=" + _cfg.ServerCfg.Password, "PW=" + item.Password));
                    try
                    {
                        TCPSendData(item.IP, item.Port, str, regStr);
                    }
                    catch (Exception ex)
                    {
                        Logger.Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
                    }

                }
            }
            catch (Exception ex)
            {
                Logger.Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
        }
        /// <summary>
        /// 发送扫描到的文件
        /// </summary>
        private void ThreadFileScan()
        {
            // Every FileScanPeriod seconds, sends every line of the .txt files in CheckDataPath.
            // Other servers go first without moving files and the main server goes last with
            // moving on, so the files are still in place for each other server before they are
            // moved away.
            try
            {
                while (true)
                {
                    Thread.Sleep(1000 * _cfg.FileScanPeriod);
                    try
                    {
                        string path = _cfg.CheckDataPath.Trim();
                        if (path != "" && Directory.Exists(path))
                        {
                            string[] files = Directory.GetFiles(path, "*.txt");
                            foreach (var item in _cfg.OtherServers)
                            {
                                try
                                {
                                    SendCheckedFiles(files, item.IP, item.Port, item.MN, item.Password, false);
                                }
                                catch (Exception ex)
                                {
                                    Logger.Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
                                }
                            }
                            SendCheckedFiles(files, _cfg.ServerCfg.IP, _cfg.ServerCfg.Port, _cfg.ServerCfg.MN, _cfg.ServerCfg.Password);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
        }


        /// <summary>
        /// Parses one tab-separated line: field 1 is the data time, field 2 an integer data type,
        /// field 3 is skipped, and each later field containing '=' is a name=value pair. Example:
        /// fields "a", a time, "6", "b", "X=1.2" give DataType 6 and item X with value text 1.2.
        /// </summary>
        private CheckedDataItem GetCheckItems(string[] str)
        {
            string testName = "";
            var testItemDicts = new Dictionary<string, string>();
            var retDat = new CheckedDataItem();
            retDat.DataTime = DateTime.Parse(str[1]);
            retDat.DataType = int.Parse(str[2]);
            for (int i = 4; i < str.Length; i++)
            {
                if (str[i].Contains("="))
                {
                    var arrData = str[i].Split(new char[] { '=' });
                    // Full-width commas in names become ASCII commas before the name is used as a
                    // key. A name seen twice is logged and only its first value is kept; the value
                    // text is stored as read from the file.
                    testName = arrData[0].Replace('，', ',');

                    if (!testItemDicts.ContainsKey(testName))
                    {
                        //判断是否数值
                        double val = 0;
                        try
                        {
                            val = Convert.ToDouble(arrData[1]);
                        }
                        catch
                        {
                            //还不是数值
                        }

                        string valStr = val.ToString();
                        if (!string.IsNullOrEmpty(_cfg.DataFormat))
                        {
                            valStr = val.ToString(_cfg.DataFormat);
                        }
                        testItemDicts.Add(testName, arrData[1]);
                    }
                    else
                    {
                        Logger.Log.Error("错误：" + arrData[0] + "有重复项");
                    }
                }
            }
            retDat.Items = testItemDicts;
            return retDat;
        }
        //生成CRC校验码

        private string GetCrc(string data)
        {
            // CRC-16 over the character codes of the body. For each character, crc is first
            // reduced to its upper byte (crc >> 8 & 255) and XORed with the character, then
            // shifted right eight times, XORing 0xA001 whenever the bit shifted out was 1.
            int crc = 0xFFFF;
            int poly = 0xA001;
            int ch = 0;

            for (int i = 0; i < data.Length; i++)
            {
                ch = Convert.ToInt32(data[i]);
                crc = (crc >> 8) & 255;
                crc ^= ch;
                for (int x = 0; x < 8; x++)
                {
                    int lowBit = crc % 2;
                    crc >>= 1;
                    if (lowBit == 1) crc ^= poly;
                }
            }
            // Formatted as four uppercase hex digits, zero padded, e.g. 0x1a2 becomes 01A2.
            return crc.ToString("x").PadLeft(4, '0').ToUpper();
        }
        /// <summary>
        /// 换了MN和密码的数据包重算长度和CRC
        /// </summary>
        private string RePack(string packet)
        {
            // Drops the 6-character ##nnnn header and the 4-character CRC from the trimmed packet
            // and reframes the remaining body. For a trimmed packet of 100 characters the body is
            // characters 6 to 95, 90 long, so the new header is ##0090.
            if (string.IsNullOrEmpty(packet))
            {
                return packet;
            }
            var data = packet.Substring(6, packet.TrimEnd('\r', '\n').Length - 10);
            return "##" + data.Length.ToString().PadLeft(4, '0') + data + GetCrc(data) + "\r\n";
        }
        /// <summary>
        /// 日志中隐藏报文里的密码
        /// </summary>
        private static string HidePassword(string packet)
        {
            // Masks each PW value up to its ';' terminator in log text; a PW not followed by ';'
            // is left as it is.
            if (string.IsNullOrEmpty(packet))
            {
                return packet;
            }
            return Regex.Replace(packet, "PW=[^;]*;", "PW=******;");
        }
        /// <summary>
        /// 获取请求应答数据包
        /// </summary>

        public string GetQnRtnString(string mn, string mPwd, QnRtnValue value)
        {
            // Builds the request-answer packet with a millisecond-precision QN. The length is
            // counted after the closing && is appended and the CRC covers that same body, while
            // the debug log is written before the && is added.
            string pactLength = "";
            string crcCode = "";
            StringBuilder sb = new StringBuilder("");
            try
            {
                sb.Append("QN=" + System.DateTime.Now.ToString("yyyyMMddHHmmssfff") + ";ST=91;");
                sb.Append("CN=9011;");
                sb.Append("PW=" + mPwd + ";");
                sb.Append("MN=" + mn + ";");
                sb.Append("Flag=4;");
                sb.Append("CP=&&");
                sb.Append("QnRtn=" + ((int)value).ToString());
                Logger.Log.Debug(HidePassword(sb.ToString()));
                sb.Append("&&");
                pactLength = "##" + sb.Length.ToString().PadLeft(4, '0');
                crcCode = GetCrc(sb.ToString());
            }
            catch (Exception ex)
            {
                Logger.Log.Error("GetQnRtnString 错误：" + ex.Message);
            }
            return pactLength + sb.ToString() + crcCode + "\r\n";
        }
        public string GetExeRtnString(string mn, string mPwd, ExeRtnValue value)
        {
            // Same layout as GetQnRtnString, differing in the fixed CN and in the ExeRtn field
            // carrying the numeric result, e.g. 1 for EXECUTE_SUCCESS.
            string pactLength = "";
            string crcCode = "";
            StringBuilder sb = new StringBuilder("");
            try
            {
                sb.Append("QN=" + System.DateTime.Now.ToString("yyyyMMddHHmmssfff") + ";ST=91;");
                sb.Append("CN=9012;");
                sb.Append("PW=" + mPwd + ";");
                sb.Append("MN=" + mn + ";");
                sb.Append("Flag=4;");
                sb.Append("CP=&&");
                sb.Append("ExeRtn=" + ((int)value).ToString());
                Logger.Log.Debug(HidePassword(sb.ToString()));
                sb.Append("&&");
                pactLength = "##" + sb.Length.ToString().PadLeft(4, '0');
                crcCode = GetCrc(sb.ToString());
            }
            catch (Exception ex)
            {
                Logger.Log.Error("GetExeRtnString 错误：" + ex.Message);
            }
            return pactLength + sb.ToString() + crcCode + "\r\n";
        }



        /// <summary>
        /// 获取注册数据包
        /// </summary>
        public string GetRegData(string mn, string mPwd)
        {
            // Registration packet sent ahead of data. With UseRegData off it returns an empty
            // string, which TCPSendData treats as no registration. Its DataTime is the current
            // time including milliseconds.
            string pactLength = "";
            string crcCode = "";
            StringBuilder sb = new StringBuilder("");
            try
            {
                if (!_cfg.UseRegData)
                {
                    return "";
                }
                Logger.Log.Debug("开始制作注册数据包");
                sb.Append("QN=" + System.DateTime.Now.ToString("yyyyMMddHHmmssfff") + ";ST=" + Cfg.mST + ";");
                sb.Append("CN=3019;");
                sb.Append("PW=" + mPwd + ";");
                sb.Append("MN=" + mn + ";");
                sb.Append("Flag=5;");
                sb.Append("CP=&&");
                sb.Append("DataTime=" + System.DateTime.Now.ToString("yyyyMMddHHmmssfff"));
                Logger.Log.Debug(HidePassword(sb.ToString()));
                sb.Append("&&");
                pactLength = "##" + sb.Length.ToString().PadLeft(4, '0');
                crcCode = GetCrc(sb.ToString());
            }
            catch (Exception ex)
            {
                Logger.Log.Error("GetSRegData_T212 错误：" + ex.Message);
            }
            return pactLength + sb.ToString() + crcCode + "\r\n";
        }
        /// <summary>
        /// 获取实时数据包,均值数据包也制作在其中
        /// </summary>
        /// <param name="isAvg">是否为均值数据</param>
        public string GetSendData_T212(string mn, string mPwd, bool isAvg, string dataTime, string cncode, List<HJ212Item> hJ212Items, bool isHistory = false)
        {
            // Builds a data packet for an explicit time, CN and item list, as used for re-uploads
            // and the daily packet. A missing RunState or RUN_ERROR marks the device as not
            // running.
            string pactLength = "";
            string crcCode = "";
            string qn = "";
            //是否为运行实时数据
            bool isRtData = false;
            var rs = Sqliter.GetInstance().GetStateData("RunState");
            if (rs == null || rs.StateId == (int)RUNState.RUN_ERROR)
            {
                isRtData = false;
            }
            else
            {
                isRtData = true;
            }
            string df = _cfg.DTformat;
            // For averages each lowercase m and s becomes a literal 0, so yyyyMMddHHmmss gives
            // yyyyMMddHH0000 and MM keeps the month. For a non-history live packet on the period
            // grid, mm becomes the current minute digits and ss becomes 00, e.g. minute 5 gives
            // yyyyMMddHH0500.
            if (isAvg)
            {
                df = df.Replace("m", "0");
                df = df.Replace("s", "0");
            }
            else if (!isHistory && Cfg.UpLoadPeriod)
            {
                df = df.Replace("mm", System.DateTime.Now.Minute.ToString("00"));
                df = df.Replace("s", "0");
            }

            StringBuilder sb = new StringBuilder("");
            try
            {
                lock (Status)
                {
                    DateTime dt = DateTime.Parse(dataTime);
                    // When the device is not running and this is not a history packet, the time
                    // becomes now, and the configured items in _cfg.Items that are not read over
                    // Modbus get 0 with flag N; the list passed in is affected only if it is that
                    // same list.
                    if (isRtData == false && !isHistory)
                    {
                        Logger.Log.Info("Current state of the device is RUN_ERROR, change all values to ZERO.");
                        dt = DateTime.Now;
                        foreach (var item in _cfg.Items)
                        {
                            if (item.FromModbus == false)
                            {
                                item.AvgValue = 0;
                                item.Value = 0;
                                item.Flag = HJ212DataFlag.N;
                            }
                        }
                    }
                    Logger.Log.Debug("开始制作实时数据T212数据包");
                    qn = System.DateTime.Now.ToString("yyyyMMddHHmmssfff");
                    sb.Append("QN=" + qn + ";ST=" + Cfg.mST + ";");
                    sb.Append("CN=" + cncode + ";");
                    sb.Append("PW=" + mPwd + ";");
                    sb.Append("MN=" + mn + ";");
                    sb.Append("Flag=5;");
                    sb.Append("CP=&&");
                    sb.Append("DataTime=" + dt.ToString(df) + ";");
                    Logger.Log.Debug(HidePassword(sb.ToString()));
                    // Each item with a Code adds one segment, e.g. X-Rtd=1.5,X-Flag=N; averages
                    // and period-grid sends use -Avg= instead, and a SampleName item writes
                    // X-EFlag=text. Items without a Code are logged and left out.
                    foreach (var item in hJ212Items)
                    {
                        var code = item.Code;
                        var value = isAvg ? item.AvgValue : item.Value;
                        string valueStr = value.ToString();
                        if (!string.IsNullOrEmpty(_cfg.DataFormat))
                        {
                            valueStr = value.ToString(_cfg.DataFormat);
                        }
                        var ct = "none";
                        if (string.IsNullOrEmpty(code))
                        {
                            Logger.Log.Error("SendRtData 错误：" + code + "不在 CONST.ParT212Code内");
                        }
                        else
                        {
                            ct = item.Code;
                            if (item.DataType == HJ212ItemType.SampleName)
                            {
                                sb.Append(item.Code + $"-EFlag={item.StringValue};");
                            }
                            else
                            {
                                string dataStr = "-Rtd=";
                                if (isAvg)
                                {
                                    dataStr = "-Avg=";
                                }
                                else if (Cfg.UpLoadPeriod)
                                    dataStr = "-Avg=";
                                sb.Append(ct + $"{dataStr}{valueStr},{ct}-Flag={item.Flag};");
                            }
                        }
                    }
                    // Drops the last ';' so the CP block ends right before &&; with no item
                    // segments it drops the one after DataTime.
                    sb.Remove(sb.Length - 1, 1);
                    sb.Append("&&");
                    pactLength = "##" + sb.Length.ToString().PadLeft(4, '0');
                    crcCode = GetCrc(sb.ToString());
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Error("GetSendRtData_T212 错误：" + ex.Message + ex.InnerException + ex.StackTrace);
            }
            var str = pactLength + sb.ToString() + crcCode + "\r\n";
            // The QN is remembered for TCPSendData to match against the server's reply.
            QN_sended = qn;
            return str;
        }
        private List<HJ212Item> GetDayDataItems(DateTime t)
        {
            // Items for the daily packet start at 0 with flag F and are filled from hour-average
            // rows between midnight of the previous day and midnight of t's day, at most 100 rows,
            // with the first row per name winning.
            var time = t.Date;
            var items = mConfig.Clone(_cfg.Items);
            items.ForEach(a => { a.Flag = HJ212DataFlag.F; a.Value = 0; a.AvgValue = 0; });
            var query = Sqliter.GetInstance();
            var datas = query.GetAvgHourRecord(time.AddDays(-1), time, 0, 100);
            foreach (DataRow row in datas.Rows)
            {
                string name = row[(int)ResultDef.DataName].ToString();
                if (string.IsNullOrEmpty(name))
                {
                    continue;
                }
                var item = items.Find(a => a.Name == name);
                if (item == null)
                {
                    continue;
                }
                if (item.Flag != HJ212DataFlag.F)
                {
                    continue;
                }
                item.Value = AConvert.ToDouble(row[(int)IntegrationId.Concentration].ToString());
                item.AvgValue = AConvert.ToDouble(row[(int)IntegrationId.Concentration].ToString());
                item.Time = row[(int)ResultRecordId.BOTime].ToString();
                if (AConvert.ToInt32(row[17].ToString()) == (int)ResultFlag.WRONG)
                {
                    item.Flag = HJ212DataFlag.C;
                }
                else
                {
                    item.Flag = HJ212DataFlag.N;
                }
            }
            return items;
        }
        /// <summary>
        /// 制作实时或均值数据
        /// </summary>
        private string GetSendData_T212(string mn, string mPwd, bool isAvg)
        {
            // Builds the live or hourly packet from the configured items and LastDataTime,
            // choosing CnCode_1h or CnCode_rt by isAvg.
            string pactLength = "";
            string crcCode = "";
            string qn = "";
            //是否为运行实时数据
            bool isRtData = false;
            var rs = Sqliter.GetInstance().GetStateData("RunState");
            if (rs == null || rs.StateId == (int)RUNState.RUN_ERROR)
            {
                isRtData = false;
            }
            else
            {
                isRtData = true;
            }
            string df = _cfg.DTformat;
            if (isAvg)
            {
                df = df.Replace("m", "0");
                df = df.Replace("s", "0");
            }
            else if (Cfg.UpLoadPeriod)
            {
                df = df.Replace("mm", System.DateTime.Now.Minute.ToString("00"));
                df = df.Replace("s", "0");
            }

            StringBuilder sb = new StringBuilder("");
            try
            {
                lock (Status)
                {
                    DateTime dt = DateTime.Parse(LastDataTime);
                    if (isRtData == false)
                    {
                        Logger.Log.Info("Current state of the device is RUN_ERROR, change all values to ZERO.");
                        dt = DateTime.Now;
                        foreach (var item in _cfg.Items)
                        {
                            if (item.FromModbus == false)
                            {
                                item.AvgValue = 0;
                                item.Value = 0;
                                item.Flag = HJ212DataFlag.N;
                            }
                        }
                    }
                    // The packet time stays the newest result time only for a live packet with
                    // UpLoadPeriod off and the device running; averages and period-grid sends use
                    // the current time, whose minutes the format has already fixed.
                    if (_cfg.UpLoadPeriod && !isAvg)
                    {
                        dt = DateTime.Now;
                    }
                    if (isAvg)
                    {
                        dt = DateTime.Now;
                    }
                    Logger.Log.Debug("开始制作实时数据T212数据包");
                    qn = System.DateTime.Now.ToString("yyyyMMddHHmmssfff");
                    sb.Append("QN=" + qn + ";ST=" + Cfg.mST + ";");
                    if (isAvg)
                    {
                        sb.Append("CN=" + _cfg.CnCode_1h + ";");
                    }
                    else
                    {
                        sb.Append("CN=" + _cfg.CnCode_rt + ";");
                    }
                    sb.Append("PW=" + mPwd + ";");
                    sb.Append("MN=" + mn + ";");
                    sb.Append("Flag=5;");
                    sb.Append("CP=&&");
                    sb.Append("DataTime=" + dt.ToString(df) + ";");
                    Logger.Log.Debug(HidePassword(sb.ToString()));
                    foreach (var item in Cfg.Items)
                    {
                        var code = item.Code;
                        var value = isAvg ? item.AvgValue : item.Value;
                        string valueStr = value.ToString();
                        if (!string.IsNullOrEmpty(_cfg.DataFormat))
                        {
                            valueStr = value.ToString(_cfg.DataFormat);
                        }
                        var ct = "none";
                        if (string.IsNullOrEmpty(code))
                        {
                            Logger.Log.Error("SendRtData 错误：" + code + "不在 CONST.ParT212Code内");
                        }
                        else
                        {
                            ct = item.Code;
                            if (item.DataType == HJ212ItemType.SampleName)
                            {
                                sb.Append(item.Code + $"-EFlag={item.StringValue};");
                            }
                            else
                            {
                                // Unlike the public overload, a period-grid live packet keeps
                                // -Rtd= while CnCode_rt is still the default 2011; averages always
                                // use -Avg=.
                                string dataStr = "-Rtd=";
                                if (isAvg)
                                {
                                    dataStr = "-Avg=";
                                }
                                else if (Cfg.UpLoadPeriod && _cfg.CnCode_rt != "2011")
                                    dataStr = "-Avg=";
                                sb.Append(ct + $"{dataStr}{valueStr},{ct}-Flag={item.Flag};");
                            }
                        }
                    }
                    sb.Remove(sb.Length - 1, 1);
                    sb.Append("&&");
                    pactLength = "##" + sb.Length.ToString().PadLeft(4, '0');
                    crcCode = GetCrc(sb.ToString());
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Error("GetSendRtData_T212 错误：" + ex.Message + ex.InnerException + ex.StackTrace);
            }
            var str = pactLength + sb.ToString() + crcCode + "\r\n";
            QN_sended = qn;
            return str;
        }


        /// <summary>
        /// 得到T212历史当前数据包
        /// </summary>
        private string GetT212DataPac(string Str, string mn, string mPwd, bool isAvg)
        {
            // Turns one checked-file line into a history packet under CnCode_his. Only names
            // matching a configured item are written, using that item's Code, the value text as
            // found in the file and a flag from the line's DataType, e.g. 6 gives N. The Status
            // lock is held while building.
            string dataFlag = "";
            string pactLength = "";
            string crcCode = "";
            StringBuilder sb = new StringBuilder("");
            try
            {
                lock (Status)
                {
                    string df = _cfg.DTformat;
                    if (isAvg)
                    {
                        df = df.Replace("m", "0");
                        df = df.Replace("s", "0");
                    }
                    string[] strs = Str.Split('\t');
                    var checkeditem = GetCheckItems(strs);
                    dataFlag = ((HJ212DataFlag)(checkeditem.DataType)).ToString();
                    sb.Append("QN=" + System.DateTime.Now.ToString("yyyyMMddHHmmssfff") + ";ST=" + Cfg.mST + ";");
                    sb.Append("CN=" + Cfg.CnCode_his + ";");
                    sb.Append("PW=" + mPwd + ";");
                    sb.Append("MN=" + mn + ";");
                    sb.Append("Flag=5;");
                    sb.Append("CP=&&");
                    sb.Append("DataTime=" + checkeditem.DataTime.ToString(df) + ";");

                    foreach (var item in checkeditem.Items)
                    {
                        string key = item.Key.ToString();
                        string value = item.Value.ToString();

                        //判断试验目前是否在列表中存在
                        var pos = Cfg.Items.FindIndex(a => a.Name == key);
                        if (pos >= 0)
                        {
                            if (Cfg.Items[pos].DataType == HJ212ItemType.SampleName)
                            {
                                sb.Append(Cfg.Items[pos].Code + $"-EFlag={Cfg.Items[pos].StringValue};");
                            }
                            else
                            {
                                var ct = Cfg.Items[pos].Code.ToString();
                                string dataStr = "-Rtd=";
                                if (isAvg)
                                    dataStr = "-Avg=";
                                sb.Append(ct + $"{dataStr}{value},{ct}-Flag={dataFlag};");
                            }
                        }
                        else
                        {
                            Logger.Log.Error("ParT212Code不包含：" + key);
                        }
                    }
                    sb.Remove(sb.Length - 1, 1);
                    sb.Append("&&");
                    pactLength = "##" + sb.Length.ToString().PadLeft(4, '0');
                    crcCode = GetCrc(sb.ToString());
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Error("GetT212DataPac 错误：" + ex.Message);
            }
            return pactLength + sb.ToString() + crcCode + "\r\n";
        }
        /// <summary>
        /// 直接发送数据，不检查反馈
        /// 反馈数据由固定的报警发送
        /// </summary>
        public bool TCPSendWithoutWait(string ip, int port, string data)
        {
            // Sends without reading a reply, as used for the request answers. Returns true once
            // the bytes are handed to Send, and false after dropping the socket when no connection
            // could be made or an exception occurred.
            lock (_socketLock)
            try
            {
                bool ret = true;
                CloseOtherConnection(ip, port);
                if (socket212 == null)
                {
                    Logger.Log.Info("ProHJ212创建新的连接");
                    socket212 = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    if (!string.IsNullOrEmpty(_cfg.LocalIP))
                    {
                        IPAddress ipAddress1 = IPAddress.Parse(_cfg.LocalIP);
                        socket212.Bind(new IPEndPoint(ipAddress1, 0));
                        Logger.Log.Info("ProHJ212 bind localIP:" + _cfg.LocalIP);
                    }
                }
                if (!(socket212.Connected))
                {
                    // Up to 5 connect attempts with 2 seconds after each failure; if all fail, the
                    // Connected check below takes the failure path.
                    for (int i = 0; i < 5; i++)
                    {
                        try
                        {
                            socket212.Connect(ip, port);
                            break;
                        }
                        catch
                        {
                            Thread.Sleep(2000);
                            Logger.Log.Info($"ProHJ212第{i + 2}次尝试连接:{ip}:{port}");
                        }
                    }
                }
                if (socket212.Connected == true)
                {
                    Logger.Log.Info($"向{ip}:{port}发送数据:{HidePassword(data)}");
                    socket212.Send(System.Text.Encoding.Default.GetBytes(data));
                    Logger.Log.Info("发送成功！");
                    if (_cfg.KeepConnect == false)
                    {
                        socket212.Disconnect(true);
                        socket212.Dispose();
                        socket212 = null;
                    }
                    return ret;
                }
                else
                {
                    Logger.Log.Error("TCPSendData ：不能连接服务器！");
                    if (socket212 != null)
                    {
                        if (socket212.Connected)
                        {
                            socket212.Disconnect(true);
                        }
                        socket212.Dispose();
                        socket212 = null;
                    }
                }
            }
            catch (Exception ex)
            {
                if (socket212 != null)
                {
                    if (socket212.Connected)
                    {
                        socket212.Disconnect(true);
                    }
                    socket212.Dispose();
                    socket212 = null;
                }
                Logger.Log.Error("TCPSendData 错误：" + ex.Message + ex.InnerException + ex.StackTrace);
            }
            return false;
        }
        //TCP发送数据
        Socket? socket212 = null;
        //刷新线程与文件扫描线程共用socket212
        private readonly object _socketLock = new object();
        //保持连接时socket212可能连着另一台服务器，先断开再连接目标服务器
        private void CloseOtherConnection(string ip, int port)
        {
            // Only a connected socket is dropped, and only when its remote port differs from the
            // target or its remote address is not among the DNS addresses of ip; a null or
            // disconnected socket is handled by the callers.
            if (socket212 is { Connected: true, RemoteEndPoint: IPEndPoint ep } && (ep.Port != port || !Dns.GetHostAddresses(ip).Contains(ep.Address)))
            {
                socket212.Disconnect(true);
                socket212.Dispose();
                socket212 = null;
            }
        }
        /// <summary>
        /// Sends an optional registration packet and then the data to one server, waiting for a
        /// reply after each. Returns true when any reply to the data arrived or when UnRepeat
        /// suppressed a repeat, false otherwise.
        /// </summary>
        public bool TCPSendData(string ip, int port, string data, string regdata)
        {
            lock (_socketLock)
            try
            {
                bool ret = true;
                CloseOtherConnection(ip, port);

                if (socket212 == null)
                {
                    Logger.Log.Info("ProHJ212创建新的连接");
                    socket212 = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    if (!string.IsNullOrEmpty(_cfg.LocalIP))
                    {
                        IPAddress ipAddress1 = IPAddress.Parse(_cfg.LocalIP);
                        socket212.Bind(new IPEndPoint(ipAddress1, 0));
                        Logger.Log.Info("ProHJ212 bind localIP:" + _cfg.LocalIP);
                    }
                }
                if (!(socket212.Connected))
                {
                    for (int i = 0; i < 5; i++)
                    {
                        try
                        {
                            socket212.Connect(ip, port);
                            break;
                        }
                        catch
                        {
                            Thread.Sleep(2000);
                            Logger.Log.Info($"ProHJ212第{i + 2}次尝试连接:{ip}:{port}");
                        }
                    }
                }
                if (socket212.Connected == true)
                {
                    int n = 0;
                    byte[] recbuff;
                    var msg = DeserializePackage(data);
                    // The key joins host, port, the packet's DataTime CP item and CN, e.g.
                    // host:port,DataTime=<time>,CN=<cn>.
                    var sendKey = ip + ":" + port + "," + msg.CPs.Find(a => a.StartsWith("DataTime=")) + ",CN=" + msg.CN;
                    if (LastOKSendDate == sendKey && _cfg.UnRepeat)
                    {
                        Logger.Log.Info(sendKey + "的数据已经发送成功,无需重复发送");
                        return true;
                    }
                    if (!string.IsNullOrEmpty(regdata))
                    {
                        Logger.Log.Info("向" + ip + "发送注册数据：" + HidePassword(regdata));
                        socket212.Send(Encoding.Default.GetBytes(regdata));

                        // Waits up to 3000 sleeps of at least 1 ms each for 5 bytes, then consumes
                        // whatever arrived, so the registration answer is not read later as the
                        // data reply.
                        while (socket212.Available < 5 && n < 3000)
                        {
                            n++;
                            Thread.Sleep(1);
                        }
                        if (socket212.Available > 0)
                        {
                            recbuff = new byte[socket212.Available];
                            socket212.Receive(recbuff);
                            Logger.Log.Info("收到数据：" + HidePassword(System.Text.Encoding.Default.GetString(recbuff)));
                        }
                    }
                    Logger.Log.Info($"向{ip}:{port}发送数据:{HidePassword(data)}");
                    socket212.Send(System.Text.Encoding.Default.GetBytes(data));
                    Logger.Log.Info("发送成功！");
                    n = 0;
                    while (socket212.Available < 5 && n < 3000)
                    {
                        n++;
                        Thread.Sleep(1);
                    }
                    // Any reply counts as success and is recorded in LastOKSendDate. Its QN is
                    // taken from the text after the 6-character header, from the first field after
                    // its first '=', and a match with QN_sended sets SendSuccess.
                    if (socket212.Available > 0)
                    {
                        recbuff = new byte[socket212.Available];
                        string qn_reced = "";
                        socket212.Receive(recbuff);
                        string str = System.Text.Encoding.Default.GetString(recbuff);
                        Logger.Log.Info("收到数据：" + HidePassword(str));
                        LastOKSendDate = sendKey;
                        var strs = str.Substring(6).Split(';');
                        if (strs != null && strs.Length > 0)
                        {
                            qn_reced = strs[0].Split('=')[1];
                            Logger.Log.Info("发送QN=" + QN_sended + "    收到QN=" + qn_reced);
                            if (QN_sended == qn_reced)
                            {
                                Status.SendSuccess = true;
                            }
                        }
                    }
                    else
                    {
                        Logger.Log.Info("未收到反馈");
                        ret = false;
                        if (_cfg.KeepConnect == false)
                        {
                            socket212.Disconnect(true);
                            socket212.Dispose();
                            socket212 = null;
                        }
                    }
                    // With KeepConnect off the socket is closed on both the reply and the no-reply
                    // path before returning.
                    if (_cfg.KeepConnect == false && socket212 != null)
                    {
                        socket212.Disconnect(true);
                        socket212.Dispose();
                        socket212 = null;
                    }
                    return ret;
                }
                else
                {
                    Logger.Log.Error("TCPSendData ：不能连接服务器！");
                    if (socket212 != null)
                    {
                        if (socket212.Connected)
                        {
                            socket212.Disconnect(true);
                        }
                        socket212.Dispose();
                        socket212 = null;
                    }
                }
            }
            catch (Exception ex)
            {
                if (socket212 != null)
                {
                    if (socket212.Connected)
                    {
                        socket212.Disconnect(true);
                    }
                    socket212.Dispose();
                    socket212 = null;
                }
                Logger.Log.Error("TCPSendData 错误：" + ex.Message + ex.InnerException + ex.StackTrace);
            }
            return false;
        }


        /// <summary>
        /// Sends every line of each file as a history packet to one server over socket212. There is
        /// a single connect attempt, the registration packet is followed by a fixed wait of 3000
        /// sleeps, and each line waits up to 3000 sleeps for 10 reply bytes, whose content is only
        /// logged. An exception drops the socket and ends the pass, leaving the remaining files in
        /// place for the next scan.
        /// </summary>
        private void SendCheckedFiles(string[] files, string ip, int port, string mn, string pswd, bool move = true)
        {
            lock (_socketLock)
            try
            {
                CloseOtherConnection(ip, port);
                if (socket212 == null)
                {
                    socket212 = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                }
                if (!(socket212.Connected))
                {
                    if (!string.IsNullOrEmpty(_cfg.LocalIP))
                    {
                        IPAddress ipAddress1 = IPAddress.Parse(_cfg.LocalIP);
                        // 绑定网卡地址
                        socket212.Bind(new IPEndPoint(ipAddress1, 0));
                    }
                    socket212.Connect(ip, port);
                }
                if (socket212.Connected)
                {
                    int n = 0;
                    var regData = GetRegData(mn, pswd);
                    socket212.Send(System.Text.Encoding.Default.GetBytes(regData));
                    while (n < 3000)
                    {
                        n++;
                        Thread.Sleep(1);
                    }
                    // The using declaration disposes each file's stream at the end of its
                    // iteration; a file is moved only after all its lines were sent, and only when
                    // move is true, as in the main-server call.
                    for (int i = 0; i < files.Length; i++)
                    {
                        using FileStream fs = new FileStream(files[i], FileMode.Open);//可以是其他重载方法
                        StreamReader sr = new StreamReader(fs, Encoding.Default);
                        Logger.Log.Info("<<=====================发送文件：" + files[i] + "=====================>>");
                        var line = sr.ReadLine();
                        while (line != null)
                        {
                            var s = GetT212DataPac(line, mn, pswd, _cfg.SendAvgData);
                            Logger.Log.Info("发送数据：" + HidePassword(s));
                            socket212.Send(System.Text.Encoding.Default.GetBytes(s));
                            Logger.Log.Info("数据发送成功");
                            n = 0;
                            while (n < 3000 && socket212.Available < 10)
                            {
                                n++;
                                Thread.Sleep(1);
                            }
                            if (socket212.Available > 0)
                            {
                                var recbuff = new byte[socket212.Available];
                                socket212.Receive(recbuff);
                                Logger.Log.Info("收到数据：" + HidePassword(System.Text.Encoding.Default.GetString(recbuff)));
                            }

                            line = sr.ReadLine();
                        }
                        fs.Close();
                        Logger.Log.Info("<<=====================" + files[i] + "全部发送完成！文件关闭。=====================>>");
                        if (move)
                            MoveFile(files[i]);
                    }
                }
                if (_cfg.KeepConnect == false)
                {
                    socket212.Disconnect(true);
                    socket212.Dispose();
                    socket212 = null;
                }
            }
            catch (Exception ex)
            {
                if (socket212 != null)
                {
                    if (socket212.Connected)
                    {
                        socket212.Disconnect(true);
                    }
                    socket212.Dispose();
                    socket212 = null;
                }
                Logger.Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
        }

        /// <summary>
        /// 移动文件
        /// </summary>
        private void MoveFile(string file)
        {
            // Moves a sent file into SendedFile under the root path, creating the folder first.
            // When more than 3 .txt files are already there, the first one GetFiles lists is
            // deleted, and an existing file of the same name is replaced.
            string fileName = Path.GetFileName(file);

            string destPath = mConfig.GetRootPath() + "/SendedFile";

            if (!Directory.Exists(destPath))
            {
                Directory.CreateDirectory(destPath);
            }

            string[] strs = Directory.GetFiles(destPath, "*.txt");
            if (strs != null)
            {
                if (strs.Length > 3)
                {
                    File.Delete(strs[0]);
                }
            }

            destPath = destPath + "/" + fileName;

            if (File.Exists(destPath))
            {
                File.Delete(destPath);
            }

            File.Move(file, destPath);
        }

    }
}
