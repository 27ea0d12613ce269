/*
 * Drives ADAM DCON modules over RS-485. ADAMMaster owns the serial port and serialises all traffic
 * through Send, while ADAM4024 outputs have no port and send their commands through the master.
 * The needed order is Init on each module, then SetModules so each ADAM4024 finds the master and
 * adds itself to Clients, then the master's Run. Its background thread sends "$AAM" to every
 * client each PeriodTime and marks the client present when the reply starts with "!AA".
 * SetMtdValue and SetData convert values to milliamps and send them with "#AACn".
 */
using System.IO.Ports;
using System.Globalization;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Logger;

namespace PelteTor.Modules
{
    /// <summary>
    /// ADAM模块的485主机：打开串口，轮询各从机（$AAM），向从机转发DCON命令。
    /// </summary>
    public class ADAMMaster : IModule
    {
        public class ADAMMasterSysCfg
        {
            public string Name = "ADAM485主机";
            public int PeriodTime = 2000;
        }

        public class ADAMMasterUsrCfg
        {
            public string COM = "/dev/ttyUSB0";
            public int Baudrate = 9600;
            public int Timeout = 500;
        }

        public event ModuleDef.DataChangedFunc DataChanged;

        public ADAMMasterSysCfg SysCfg = new ADAMMasterSysCfg();
        public ADAMMasterUsrCfg UsrCfg = new ADAMMasterUsrCfg();

        /// <summary>
        /// 挂在此主机上的从机，按配置顺序。
        /// </summary>
        public List<ADAM4024> Clients = new List<ADAM4024>();

        SerialPort _port = null;
        Thread _thread = null;

        public bool Init(string sysFile, string usrFile)
        {
            // A missing or unreadable config falls back to defaults, and the port is still opened
            // with them.
            SysCfg = mConfig.XmlRead(sysFile, typeof(ADAMMasterSysCfg), false) as ADAMMasterSysCfg ?? new ADAMMasterSysCfg();
            UsrCfg = mConfig.XmlRead(usrFile, typeof(ADAMMasterUsrCfg), false) as ADAMMasterUsrCfg ?? new ADAMMasterUsrCfg();
            try
            {
                _port = new SerialPort(UsrCfg.COM, UsrCfg.Baudrate, Parity.None, 8, StopBits.One);
                _port.ReadTimeout = UsrCfg.Timeout;
                // ReadLine stops at CR and drops it, matching DCON replies; Send appends the CR
                // itself.
                _port.NewLine = "\r";
                // An open failure is logged and Init returns false, leaving _port created but
                // closed, so Send then returns null.
                _port.Open();
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(UsrCfg.COM + ":" + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// 发送一条DCON命令，返回应答（不含CR），失败返回null。
        /// </summary>
        public string Send(string cmd)
        {
            // The lock makes a command and its reply one exchange, so the poll thread and output
            // writes cannot interleave on the line.
            lock (this)
            {
                try
                {
                    if (_port == null || !_port.IsOpen)
                    {
                        return null;
                    }
                    // Dropping stale input makes ReadLine return the reply to this command and not
                    // leftovers from an earlier timed-out one.
                    _port.DiscardInBuffer();
                    _port.Write(cmd + "\r");
                    // With no CR within ReadTimeout, ReadLine throws TimeoutException, which is
                    // caught below and gives null.
                    return _port.ReadLine();
                }
                catch (Exception ex)
                {
                    Log.Error(cmd + ":" + ex.Message);
                }
                return null;
            }
        }

        public string GetName()
        {
            return SysCfg.Name;
        }

        public void SetModules(List<IModule> modules)
        {
        }

        public void Run()
        {
            _thread = new Thread(Thread_Poll);
            _thread.Name = "ADAMMaster";
            // A background thread, so it does not keep the process alive by itself.
            _thread.IsBackground = true;
            _thread.Start();
        }

        void Thread_Poll()
        {
            while (true)
            {
                // Iterates a copy of Clients, so a client added meanwhile does not break the
                // enumeration.
                foreach (var c in Clients.ToArray())
                {
                    // For address "01" this sends "$01M"; only a reply beginning "!01" marks the
                    // module present, and null or any other reply marks it absent.
                    string resp = Send("$" + c.SysCfg.Address + "M");
                    c.SetExist(resp != null && resp.StartsWith("!" + c.SysCfg.Address));
                }
                Thread.Sleep(SysCfg.PeriodTime);
            }
        }

        /// <summary>
        /// The master drives no outputs, so it always returns false.
        /// </summary>
        public bool SetMtdValue(MtdValue data)
        {
            return false;
        }
    }

    /// <summary>
    /// ADAM-4024四路模拟量输出模块，通道按名称配置。
    /// </summary>
    public class ADAM4024 : IModule
    {
        /// <summary>
        /// Name is what SetMtdValue and SetData match; Index is the hardware channel number placed
        /// in the command; Value4mA and Value20mA are the values mapped to 4 and 20 mA.
        /// </summary>
        public class ADAM4024Channel
        {
            public string Name = "";
            public int Index = 0;
            public double Value4mA = 0;
            public double Value20mA = 100;
        }

        public class ADAM4024SysCfg
        {
            public string Name = "ADAM4024";
            /// <summary>
            /// 两位十六进制地址
            /// </summary>
            public string Address = "01";
            public List<ADAM4024Channel> Channels = new List<ADAM4024Channel>();
        }

        /// <summary>
        /// Last current written and whether SetData is holding the channel.
        /// </summary>
        public class ChannelStatus
        {
            public double mA = 0;
            public bool IsForce = false;
        }

        public class ADAM4024Status
        {
            public List<ChannelStatus> Channels = new List<ChannelStatus>();
        }

        public event ModuleDef.DataChangedFunc DataChanged;

        public ADAM4024SysCfg SysCfg = new ADAM4024SysCfg();
        public ADAM4024Status Status = new ADAM4024Status();

        ADAMMaster _master = null;
        bool _isExist = false;

        public bool Init(string sysFile, string usrFile)
        {
            // Returns false when the config failed to load, but still continues with defaults.
            SysCfg = mConfig.XmlRead(sysFile, typeof(ADAM4024SysCfg), false) as ADAM4024SysCfg;
            bool ret = SysCfg != null;
            SysCfg ??= new ADAM4024SysCfg();
            // One status entry per configured channel, so an index found in SysCfg.Channels is
            // used directly in Status.Channels.
            Status.Channels = SysCfg.Channels.Select(c => new ChannelStatus()).ToList();
            return ret;
        }

        public string GetName()
        {
            return SysCfg.Name;
        }

        public bool IsExist()
        {
            return _isExist;
        }

        public void SetExist(bool exist)
        {
            _isExist = exist;
        }

        /// <summary>
        /// 找到列表中的主机，把自己加到主机的从机中。
        /// </summary>
        public void SetModules(List<IModule> modules)
        {
            // Only the first ADAMMaster in the list is used; with none, _master stays null and
            // every write returns false.
            _master = modules.OfType<ADAMMaster>().FirstOrDefault();
            _master?.Clients.Add(this);
        }

        public void Run()
        {
        }

        /// <summary>
        /// 按通道名称设定值，换算成毫安输出；不是本模块的通道返回false。
        /// </summary>
        public bool SetMtdValue(MtdValue data)
        {
            int index = SysCfg.Channels.FindIndex(c => c.Name == data.Name);
            if (index < 0)
            {
                return false;
            }
            // A forced channel ignores method values but still reports success.
            if (Status.Channels[index].IsForce)
            {
                return true;
            }
            var chan = SysCfg.Channels[index];
            double value = AConvert.ToDouble(data.Params[0].Value);
            // Linear map onto 4..20 mA: with Value4mA 0 and Value20mA 100, a value of 50 gives
            // 50*16/100+4 = 12 mA, and 125 gives 24, which Write clamps to 20.
            double mA = ((value - chan.Value4mA) * 16) / (chan.Value20mA - chan.Value4mA) + 4;
            return Write(index, mA);
        }

        /// <summary>
        /// 直接设定通道毫安值；isForce时保持此值，直到isForce为false时再调用。
        /// </summary>
        public bool SetData(string chan, bool isForce, double mA)
        {
            int index = SysCfg.Channels.FindIndex(c => c.Name == chan);
            if (index < 0)
            {
                return false;
            }
            // The force flag is stored before writing, so it applies even if the write fails;
            // calling with isForce false releases the hold.
            Status.Channels[index].IsForce = isForce;
            return Write(index, mA);
        }

        bool Write(int index, double mA)
        {
            // Clamps to 4..20 mA, e.g. 2.5 becomes 4.
            if (mA < 4)
                mA = 4;
            else if (mA > 20)
                mA = 20;
            if (_master == null)
            {
                return false;
            }
            // For address "01", channel index 0 and 12 mA this sends "#01C0+12.000"; the invariant
            // culture keeps the dot as decimal separator.
            string resp = _master.Send("#" + SysCfg.Address + "C" + SysCfg.Channels[index].Index + mA.ToString("+00.000", CultureInfo.InvariantCulture));
            // Only a reply starting with ">" counts as accepted; otherwise Status is left
            // unchanged and no event is raised.
            if (resp == null || !resp.StartsWith(">"))
            {
                return false;
            }
            Status.Channels[index].mA = mA;
            // Subscribers receive the clamped current in mA, not the engineering value.
            DataChanged?.Invoke(new List<DataStruct> { new DataStruct() { Name = SysCfg.Channels[index].Name, Value = mA } });
            return true;
        }
    }
}
