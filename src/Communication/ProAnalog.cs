/*
 * Drives analog current outputs from chromatography results. ProAnalog is a singleton: Init loads
 * its XML configuration and starts either an ADAM4024 master with its slave modules or a Modbus
 * RTU ProAnalogMB, and Run starts a background thread that calls DataRefresh every PeriodTime.
 * DataRefresh reads the latest result rows from Sqliter, picks one value per configured compound
 * and passes it as an MtdValue to the output module; ProAnalogMB scales it to milliamps and
 * register counts. Output modules report the confirmed current back through Notify_DataChanged,
 * which stores it in Status and raises DataChanged. Init must run before Run, DataRefresh,
 * SetChannel or GetChannelStatus, because all of them read the configuration it loads. ProFileData
 * builds result file paths from a bracketed name pattern.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Logger;
using System.Data;
using System.Threading;
using PelteTor.Modules;
using System.Xml.Serialization;
using NModbus.Serial;

namespace PelteTor.Communication
{
    /// <summary>
    /// 模拟量模块。
    /// 此模块负责监控仪器采集的数据，把相应的数据写入到指定的通道中。
    /// 通过模拟量，可以把色谱的结果以色谱信号的形式传给第三方设备
    /// 
    /// 稀释气模块与此模块关联比较大，一般的稀释气模块包含ADAM4024模块，该模块控制ADC通道输出。
    /// 当有与设备的稀释气模块一样的时候，可以使用此模块。
    /// </summary>
    public class ProAnalog
    {
        /// <summary>
        /// 系统配置
        /// </summary>
        public class ProAnalogSysCfg
        {
            /// <summary>
            /// 模拟器服务器（主机）配置，统一使用485通信
            /// </summary>
            public ModuleItem Master = new ModuleItem();
        }

        /// <summary>
        /// 模拟量的用户配置
        /// </summary>
        public class ProAnalogUsrCfg
        {
            /// <summary>
            /// 输出使能
            /// </summary>
            public bool IsEnable = false;

            /// <summary>
            /// 是否显示最近数据
            /// </summary>
            public bool ShowLastData { get; set; } = false;

            /// <summary>
            /// 是否打开日志。
            /// 模拟量自身的日志，是用来分析调试模拟量输出控制使用的
            /// </summary>
            public bool OpenLog = false;

            /// <summary>
            /// 刷新时间
            /// </summary>
            public int PeriodTime { get; set; } = 1000;

            /// <summary>
            /// 数据等待时间
            /// </summary>
            public int DataWaitTime { get; set; } = 2000;

            /// <summary>
            /// 色谱数据配置文件
            /// </summary>
            public string ChromCfgFile = "/SysCfg/IProChromSysCfg.xml";


            /// <summary>
            /// 与您的主机连接的从机，一般来说是ADAM4024，一个主机上使用一个从机就够了，多个通道共享此ADAM4024
            /// 至于主机类型，这里不需要填，主机是串口COM，按软件已经设计好的类型来填充。
            /// 不支持多个主机。
            /// </summary>
            public System.Collections.Generic.List<ModuleItem> Slaves = new System.Collections.Generic.List<ModuleItem>();

            /// <summary>
            /// 化合物浓度等关系，最多支持8个
            /// </summary>
            public System.Collections.Generic.List<CpdItem> Compounds = new System.Collections.Generic.List<CpdItem>();

            /// <summary>
            /// Selects the output path used by Init, DataRefresh, SetChannel and GetChannelStatus:
            /// ADAM4024 goes through ADAMMaster and its client modules, MBSeries through
            /// ProAnalogMB over Modbus RTU.
            /// </summary>
            public ProAnalogType Type = ProAnalogType.ADAM4024;
        }

        /// <summary>
        /// 模拟量的状态。
        /// </summary>
        public class ProAnalogStatus
        {
            /// <summary>
            /// 模拟量通道状态。
            /// </summary>
            public System.Collections.Generic.List<ChannelStatus> Channels = new System.Collections.Generic.List<ChannelStatus>();
        }

        /// <summary>
        /// 模拟量化合物与通道之类的关系。
        /// </summary>
        public class CpdItem
        {
            /// <summary>
            /// 化合物名称，此名称对应SysCfg/DataInfo.xml里面Peaks定义的对象
            /// </summary>
            [XmlAttribute("CpdName")]
            public string CpdName;


            /// <summary>
            /// 通道名称，这个名称对应ADAM4024配置的名称
            /// </summary>
            [XmlAttribute("ChanName")]
            public string ChanName;

            /// <summary>
            /// Chooses which result column DataRefresh copies into ChannelStatus.Con: Concentration
            /// takes the concentration, Peak takes the area, and any other value, including the
            /// default Height, takes the height.
            /// </summary>
            [XmlAttribute("ValueType")]
            public AnalogValueType ValueType { get; set; } = AnalogValueType.Height;
        }

        /// <summary>
        /// 模拟量的channel状态
        /// </summary>
        public class ChannelStatus
        {
            /// <summary>
            /// Result value for the compound from the latest refresh; DataRefresh sets it to 0
            /// before reading rows, so a compound missing from the results is sent as 0.
            /// </summary>
            public double Con = 0;
            /// <summary>
            /// Current reported back by the output module through Notify_DataChanged; DataRefresh
            /// sets it to 0 when no module accepted the write for this compound.
            /// </summary>
            public double mA = 0;
            /// <summary>
            /// Compound configuration at the same index in UsrCfg.Compounds; Init creates one
            /// status per compound in that order, and DataRefresh and Notify_DataChanged rely on
            /// that index alignment.
            /// </summary>
            public CpdItem Cfg;
        }

        /// <summary>
        /// 目前支持两种模块类型的控制
        /// </summary>
        public enum ProAnalogType { ADAM4024, MBSeries }

        /// <summary>
        /// Filled by Init from compound name to its index in UsrCfg.Compounds; with duplicate names
        /// the later index wins.
        /// </summary>
        private Dictionary<string, int> CpdIndex = new Dictionary<string, int>();

        /// <summary>
        /// 数据变化的事件。
        /// </summary>
        public event EventHandler DataChanged;

        /// <summary>
        /// 系统配置，暂共使用。
        /// </summary>
        public ProAnalogSysCfg SysCfg { get => _sysCfg; set => _sysCfg = value; }

        /// <summary>
        /// 用户配置，如果使用此模块，就必须配置这些。
        /// </summary>
        public ProAnalogUsrCfg UsrCfg { get => _usrCfg; set => _usrCfg = value; }

        /// <summary>
        /// 模拟量状态
        /// </summary>
        public ProAnalogStatus Status { get => _status; set => _status = value; }

        /// <summary>
        /// Set by DataRefresh only when a call actually rewrote the outputs, and then used to
        /// decide whether to raise DataChanged.
        /// </summary>
        private bool _isDataChanged = false;
        /// <summary>
        /// Init creates only the master that matches UsrCfg.Type; the other one stays null.
        /// </summary>
        private ADAMMaster _master = null;
        private ProAnalogMB _masterMB = null;

        /// <summary>
        /// ADAM4024的全局操作主机
        /// </summary>
        public ADAMMaster MasterADAM { get => _master; set => _master = value; }

        /// <summary>
        /// Singleton instance, created on the first GetInstance call.
        /// </summary>
        private static ProAnalog _self = null;
        /// <summary>
        /// Chromatography configuration whose Channels list DataRefresh uses to find the latest
        /// result per channel; Init replaces a missing file with a default instance.
        /// </summary>
        private IProChromSysCfg _chromCfg = null;
        private ProAnalog()
        {
        }

        #region 构造

        /// <summary>
        /// 单例
        /// </summary>
        /// <returns></returns>
        public static ProAnalog GetInstance()
        {
            if (_self == null)
            {
                _self = new ProAnalog();
            }
            return _self;
        }
        #endregion

        /// <summary>
        /// 初始化模拟量的配置。
        /// </summary>
        /// <returns></returns>
        public bool Init()
        {
            try
            {
                Log.Info("模拟量接口初始化");

                // The system file is required and Init returns false without it; a missing user
                // file falls back to defaults, and the chromatography file path comes from the
                // user configuration, relative to the root path.
                _sysCfg = mConfig.XmlRead(mConfig.GetRootPath() + "/SysCfg/ProAnalogSysCfg.xml", typeof(ProAnalogSysCfg), false) as ProAnalogSysCfg;
                _usrCfg = mConfig.XmlRead(mConfig.GetRootPath() + "/UsrCfg/ProAnalogUsrCfg.xml", typeof(ProAnalogUsrCfg), false) as ProAnalogUsrCfg;
                if (_sysCfg == null)
                {
                    Log.Error("模拟量接口系统配置文件丢失");
                    return false;
                }
                if (_usrCfg == null)
                {
                    Log.Error("模拟量接口用户配置文件丢失,采用默认配置");
                    _usrCfg = new ProAnalogUsrCfg();
                }
                _chromCfg = mConfig.XmlRead(mConfig.GetRootPath() + _usrCfg.ChromCfgFile, typeof(IProChromSysCfg), false) as IProChromSysCfg;
                if (_chromCfg == null)
                {
                    Log.Error("模拟量接口色谱配置文件丢失,采用默认配置");
                    _chromCfg = new IProChromSysCfg();
                }

                if (_usrCfg.Type == ProAnalogType.ADAM4024)
                {
                    //启动master类，并初始化
                    _master = new ADAMMaster();
                    // Backslashes in the configured paths are turned into forward slashes before
                    // they are joined to the root path; the master is initialised before any slave
                    // is linked to it.
                    bool ret = _master.Init(mConfig.GetRootPath() + _sysCfg.Master.SysCfgFile.Replace("\\", "/"), mConfig.GetRootPath() + _sysCfg.Master.UsrCfgFile.Replace("\\", "/"));
                    Log.Info($"ADAM4024模拟量接口485控制器初始化结果:{ret}");

                    // This list holds only the master; each slave receives it through SetModules
                    // to reach the master, and the start loop below therefore runs only the
                    // master.
                    System.Collections.Generic.List<IModule> modules = new System.Collections.Generic.List<IModule>();
                    modules.Add(_master);

                    // For each slave: create it, initialise it, link it to the master, subscribe
                    // to its current reports and add a not-present entry to _adamLastStates. That
                    // false start means the first DataRefresh that finds the slave present forces
                    // a rewrite.
                    foreach (var c in _usrCfg.Slaves)
                    {
                        var assem = typeof(ADAMMaster).Assembly;
                        // Slave types are stored as full type names; a DravobexLib. prefix is
                        // rewritten to PelteTor.Modules. and the instance is created by reflection
                        // from the assembly that defines ADAMMaster. If the name cannot be
                        // resolved, client is null and the next call throws, which the outer catch
                        // turns into a false return.
                        c.Type = c.Type.Replace("DravobexLib.", "PelteTor.Modules.");
                        IModule client = assem.CreateInstance(c.Type) as IModule;
                        // A failed slave Init is only logged; the slave is still linked,
                        // subscribed and given a state entry.
                        ret = client.Init(mConfig.GetRootPath() + c.SysCfgFile, mConfig.GetRootPath() + c.UsrCfgFile);
                        if (ret)
                        {
                            Log.Info($"{client.GetName()}初始化结果:{ret}");
                        }
                        else
                        {
                            Log.Error($"{client.GetName()}初始化结果:{ret}");
                        }
                        //各client之间是不直接关联的，client只跟master关联，所以需要这样
                        client.SetModules(modules);

                        //模拟量的数据更新
                        client.DataChanged += Notify_DataChanged;

                        //模块状态
                        _adamLastStates.Add(false);
                    }

                    //启动
                    for (int i = 0; i < modules.Count; i++)
                    {
                        // Starts the modules only after every slave is linked; with the list built
                        // above, only the master's Run is called.
                        modules[i].Run();
                    }
                }
                else if (_usrCfg.Type == ProAnalogType.MBSeries)
                {

                    // Its Init result is not checked; after it returns, each confirmed SetmA
                    // reports the current back through Notify_DataChanged.
                    _masterMB = new ProAnalogMB();
                    _masterMB.Init(mConfig.GetRootPath() + _sysCfg.Master.SysCfgFile, mConfig.GetRootPath() + _sysCfg.Master.UsrCfgFile);
                    _masterMB.DataChanged += Notify_DataChanged;

                }

                // Builds one ChannelStatus per compound in configuration order, so index i in
                // Status.Channels matches index i in UsrCfg.Compounds.
                for (int i = 0; i < _usrCfg.Compounds.Count; i++)
                {
                    CpdIndex[_usrCfg.Compounds[i].CpdName] = i;
                    _status.Channels.Add(new ChannelStatus() { Cfg = _usrCfg.Compounds[i] });
                }
                return true;
            }
            catch (System.Exception ex)
            {
                // Any exception is logged and Init returns false; modules already created or
                // started before it are not undone.
                Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
            }
            return false;
        }

        /// <summary>
        /// 运行线程
        /// </summary>
        public void Run()
        {
            // Must follow a successful Init, because the thread reads UsrCfg.PeriodTime on its
            // first pass. As a background thread it does not keep the process alive.
            _threadRefreshData = new Thread(Thread_RefreshData);
            _threadRefreshData.Name = "ProAnalog";
            _threadRefreshData.IsBackground = true;
            _threadRefreshData.Start();
        }
        private Thread _threadRefreshData = null;
        private ProAnalogSysCfg _sysCfg = null;

        private ProAnalogUsrCfg _usrCfg = null;
        /// <summary>
        /// Set by StateHasChanged and cleared by the refresh thread, which then runs one forced
        /// refresh.
        /// </summary>
        private bool _needRefresh = false;

        /// <summary>
        /// One presence flag per ADAM slave; DataRefresh compares entry i with _master.Clients[i].
        /// </summary>
        private System.Collections.Generic.List<bool> _adamLastStates = new System.Collections.Generic.List<bool>();


        /// <summary>
        /// 在外围重新设定通道值。
        /// 这个函数是个底层函数，用于测试，或者调试，甚至可以做外围设定。
        /// </summary>
        /// <param name="chan"></param>
        /// <param name="isForce"></param>
        /// <param name="mA"></param>
        /// <returns></returns>
        public RespMsg SetChannel(string chan, bool isForce, double mA)
        {
            RespMsg resp = new RespMsg();
            try
            {
                // Only the ADAM4024 path is handled: every ADAM4024 client tries the channel and
                // the results are ORed, so Result becomes true once any client accepts it. For
                // MBSeries no write is attempted.
                if (_usrCfg.Type == ProAnalogType.ADAM4024)
                {
                    foreach (var c in _master.Clients)
                    {
                        if (c is ADAM4024 ad)
                        {
                            resp.Result |= ad.SetData(chan, isForce, mA);
                        }
                    }
                }
                if (resp.Result)
                {
                    resp.Info = "Set analog value successfully";
                }
                
            }
            catch (System.Exception e)
            {
                // On an exception Info carries the message, and Result keeps whatever value it had
                // before the exception.
                resp.Info = e.Message;
                Log.Error(e);
            }
            return resp;
        }

        public ADAM4024.ChannelStatus GetChannelStatus(string name)
        {
            ADAM4024.ChannelStatus ret = new ADAM4024.ChannelStatus();
            // Returns the status of the first ADAM4024 whose system configuration has a channel
            // with this name; if none matches, or the type is MBSeries, a new default
            // ChannelStatus is returned.
            if (_usrCfg.Type == ProAnalogType.ADAM4024)
            {
                //找到器官与name有关的，设定name的值
                foreach (var c in _master.Clients)
                {
                    if (c is ADAM4024 ad)
                    {
                        // Channels in SysCfg and Status are read at the same index, so the status
                        // is taken from the position of the configured name.
                        int index = ad.SysCfg.Channels.FindIndex(c => c.Name == name);
                        if (index >= 0)
                        {
                            ret = ad.Status.Channels[index];
                            break;
                        }
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// 保存用户配置
        /// </summary>
        /// <returns></returns>
        public bool SaveUsrCfg()
        {
            try
            {
                // Writes the current user configuration, including any changes made to its fields
                // at runtime, back to the fixed user file; an exception is logged and yields
                // false.
                return mConfig.XmlWrite(mConfig.GetRootPath() + "/UsrCfg/ProAnalogUsrCfg.xml", _usrCfg);
            }
            catch (System.Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
            }
            return false;
        }

        /// <summary>
        /// Last insert date seen from Sqliter; DataRefresh rereads results only when the database
        /// reports a different value, and setting this to an empty string forces the next refresh.
        /// </summary>
        private string _lastInsertDate = "";    //上一次的数据插入时间，如果时间不相同，就查询，否则就不查询。

        //在外围随时刷新数据，转换为指定的ADC值
        //只有DataRefresh
        private ProAnalogStatus _status = new ProAnalogStatus();

        /// <summary>
        /// Requests a forced refresh, which the refresh thread runs on its next pass after at most
        /// one PeriodTime sleep.
        /// </summary>
        public void StateHasChanged()
        {
            _needRefresh = true;    //主动刷新数据。
        }

        /// <summary>
        /// Loops forever: sleep PeriodTime, then refresh, forced if requested. DataRefresh catches
        /// its own exceptions, so this catch is reached by things such as a PeriodTime below -1
        /// passed to Thread.Sleep, and then the thread ends.
        /// </summary>
        private void Thread_RefreshData()
        {
            try
            {
                while (true)
                {
                    Thread.Sleep(_usrCfg.PeriodTime);
                    if (_needRefresh)
                    {
                        Log.Info("Analog forced to refresh data");
                        _needRefresh = false;
                        DataRefresh(true);
                    }
                    else
                    {
                        DataRefresh();
                    }
                }

            }
            catch (System.Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
            }
        }
        /// <summary>
        /// Receives current reports from the output modules; the lock serialises reports that
        /// arrive from different modules or threads. Each entry is matched by Name against
        /// CpdItem.ChanName and its Value is stored as that channel's mA; unmatched entries are
        /// ignored, and if several compounds share a channel name only the first is updated.
        /// DataChanged is raised for any non-null list, even when nothing matched.
        /// </summary>
        protected void Notify_DataChanged(System.Collections.Generic.List<DataStruct> data)
        {
            try
            {
                lock (this)
                {
                    if (data == null)
                    {
                        //消息错误
                        return;
                    }
                    for (int i = 0; i < data.Count; i++)
                    {
                        //找到data[i]所在化合物的位置，然后更新数据。
                        int index = _usrCfg.Compounds.FindIndex(a => a.ChanName == data[i].Name);
                        if (index >= 0)
                        {
                            //只有找到了才更新
                            _status.Channels[index].mA = data[i].Value;
                        }
                        
                    }
                    DataChanged?.Invoke(this, null);
                }
            }
            catch (System.Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
            }
        }


        /// <summary>
        /// 刷新数据，主要是将数据从数据库转换到指定通道
        /// </summary>
        /// <param name="forceRefresh">是否强制刷新，如果强制刷新，就不管数据状态了，还是先等待到时间再操作。</param>
        /// <returns></returns>
        public bool DataRefresh(bool forceRefresh = false)
        {
            try
            {
                // Reset first so DataChanged is raised only when this call actually rewrites the
                // outputs.
                _isDataChanged = false;
                // A slave that appeared or disappeared since the last pass clears _lastInsertDate,
                // so the outputs are rewritten even without new data; in MBSeries mode the list is
                // empty and the loop is skipped.
                for (int i = 0; i < _adamLastStates.Count; i++)
                {
                    //ADAM4024，因为状态变化可能会影响数据
                    if (_adamLastStates[i] != _master.Clients[i].IsExist())
                    {
                        _lastInsertDate = "";//强制修改更新时间
                        _adamLastStates[i] = _master.Clients[i].IsExist();
                    }
                }

                // Outputs are rewritten only on a new last insert date, a forced refresh or a
                // slave presence change; otherwise this call writes nothing and raises no event.
                var curInsertDate = Sqliter.GetInstance().GetLastInsertDate();
                if (_lastInsertDate != curInsertDate || forceRefresh)
                {
                    //更新数据
                    _lastInsertDate = curInsertDate;

                    //调试需求 根据配置文件 延时读取
                    System.Threading.Thread.Sleep(_usrCfg.DataWaitTime);
                    // sdt starts as the last result date over all data; only the fallback branch
                    // uses it as is. The DataWaitTime sleep above runs on the refresh thread, so
                    // each rewrite adds that time before the next pass.
                    DateTime sdt = Convert.ToDateTime(Sqliter.GetInstance().GetLastResultDate(""));
                    DataTable dtTemp = new DataTable();

                    //直接从数据库取最后一个值。
                    //先判断选项，判断数据表中的所有化合物是否有最后结果，如果有，取出来
                    if (_usrCfg.ShowLastData)
                    {
                        // ShowLastData: take the newest record of each compound separately. The
                        // first non-empty table becomes dtTemp and supplies its schema; later
                        // compounds add only their first row through ImportRow.
                        foreach (var c in _usrCfg.Compounds)
                        {
                            DataTable t = Sqliter.GetInstance().GetLastRecordFromCpd(c.CpdName);
                            if (t != null && t.Rows.Count > 0)
                            {
                                if (dtTemp.Rows.Count == 0)
                                {
                                    dtTemp = t;
                                }
                                else
                                {
                                    dtTemp.ImportRow(t.Rows[0]);
                                }
                            }
                        }
                    }
                    else if (_chromCfg != null && _chromCfg.Channels.Count > 0)
                    {
                        // Channel mode: for each chromatography channel, read the time of its last
                        // result and merge all records at that time. A time equal to the one just
                        // merged is skipped, so consecutive channels from the same run are merged
                        // once.
                        DateTime lastDateTime = new DateTime();
                        //找最新的时间
                        foreach (var c in _chromCfg.Channels)
                        {
                            var ret = Sqliter.GetInstance().GetLastResultDateFromChannel(c.DataName);
                            if (!string.IsNullOrEmpty(ret))
                            {
                                sdt = Convert.ToDateTime(ret);
                                if (sdt == lastDateTime)
                                    continue;
                                else
                                    lastDateTime = sdt;
                                DataTable t = Sqliter.GetInstance().GetRecord(sdt, sdt, 0, 100);
                                dtTemp.Merge(t);
                            }
                        }
                    }
                    else   //所有化合物峰的最后时间
                    {
                        // Fallback: all records at the overall last result date.
                        dtTemp = Sqliter.GetInstance().GetRecord(sdt, sdt, 0, 100);
                    }

                    //clean peak value
                    foreach (var c in _status.Channels)
                    {
                        //清空之前的状态
                        c.Con = 0;
                    }
                    // Con was just reset to 0 for every channel, so a compound absent from dtTemp
                    // is output as 0. Columns are read by their ResultDef and IntegrationId enum
                    // positions, and every channel whose CpdName equals the row's name gets a
                    // value, so several channels can follow one compound with different value
                    // types.
                    foreach (DataRow dr in dtTemp.Rows)
                    {
                        //更新数据
                        string name = dr[(int)ResultDef.DataName].ToString();
                        double area = AConvert.ToDouble(dr[(int)(IntegrationId.Area)]);
                        double height = AConvert.ToDouble(dr[(int)(IntegrationId.Height)]);
                        double concentration = AConvert.ToDouble(dr[(int)(IntegrationId.Concentration)]);
                        foreach (var c in _status.Channels.FindAll(c => c.Cfg.CpdName == name))
                        {
                            if (c.Cfg.ValueType == AnalogValueType.Concentration)
                                c.Con = concentration;
                            else if (c.Cfg.ValueType == AnalogValueType.Peak)
                                c.Con = area;
                            else
                                c.Con = height;
                        }
                    }
                    //调用的外部的数据主机。
                    for (int i = 0; i < _usrCfg.Compounds.Count; i++)
                    {
                        // Compounds and Status.Channels are walked by the same index; ret records
                        // whether any output module accepted the value.
                        bool ret = false;

                        if (_usrCfg.Type == ProAnalogType.ADAM4024)
                        {
                            //这部分主要是从2个角度考虑
                            //1、假设每个通道都有独立的ADAM主机，那么可以让每个通道输出指定的值
                            //2、假设所有通道都使用固定的ADAM主机，那么输出可以不关联。    --- 代码支持每个模块控制指定的通道。
                            //从代码结构来看，没必要阻止继续执行，继续执行性能更好。
                            //设置数据实质上只是跟ADAM4024相关。
                            foreach (var c in _master.Clients)
                            {
                                //此函数需要根据返回结果确定是否继续执行
                                //从ADAM4024设计角度来讲，返回结果只要有一个为true即可，因为每个ADAM独立操作指定的CList
                                //如果为false说明自己不操作。因为SetMtdValue具有ADAM4024特定风格。
                                //c as IModule肯定不会空。
                                ret |= (c as IModule).SetMtdValue(CreateMtdValue(_usrCfg.Compounds[i].ChanName, _status.Channels[i].Con));
                                // The ADAM loop stops at the first client that accepts the
                                // channel; since ret is ORed, once true it stays true.
                                if (ret)
                                {
                                    if (_usrCfg.OpenLog)
                                    {
                                        //日志记录。
                                        Log.Info("设置" + _usrCfg.Compounds[i].ChanName + "的浓度为" + _status.Channels[i].Con.ToString());
                                    }
                                    break;
                                }
                            }
                        }
                        else if (_usrCfg.Type == ProAnalogType.MBSeries)
                        {
                            //ProAnalogMB
                            ret = _masterMB.SetMtdValue(CreateMtdValue(_usrCfg.Compounds[i].ChanName, _status.Channels[i].Con));
                        }
                        // For MBSeries, SetMtdValue returns false when the channel name is not
                        // configured or the readback never matches. When no module accepted the
                        // value, mA is set to 0 so Status does not keep an earlier current.
                        if (!ret)
                        {
                            _status.Channels[i].mA = 0;
                        }
                    }
                    //数据变化。
                    _isDataChanged = true;
                }
                // Raised only after a rewrite; Notify_DataChanged may already have raised
                // DataChanged for each current report during the writes.
                if (_isDataChanged && DataChanged != null)
                {
                    DataChanged.Invoke(this, null);
                }

            }
            catch (System.Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
            }

            // The result is true on every path, including after a logged exception.
            return true;
        }

        /// <summary>
        /// Wraps a channel name and value in the MtdValue form the output modules read: one
        /// parameter named 浓度 holding the value, with Time 0. ProAnalogMB.SetMtdValue reads
        /// Params[0].Value and matches Name against its ChanName entries.
        /// </summary>
        private MtdValue CreateMtdValue(string name, double value)
        {
            MtdValue peak = new MtdValue();
            try
            {
                peak.Name = name;
                peak.Time = 0;//normalize
                peak.Params.Add(new MtdValue.ParamValue());
                peak.Params[0].Name = "浓度";
                peak.Params[0].Value = value;
            }
            catch (System.Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
            }
            return peak;
        }
    }

    /// <summary>
    /// 设计了另外一套ProAnalogMB，之前有过ProAnalogMB 但是功能有缺陷 替代之前的文件，保留之前文件作为参考。
    /// </summary>
    public class ProAnalogMB : IModule
    {
        #region IModule

        /// <summary>
        /// Raised by SetmA with the confirmed current of one channel, and once with null at the end
        /// of Init if a handler is already attached.
        /// </summary>
        public event ModuleDef.DataChangedFunc DataChanged;
        public event ModuleDef.ModuleStateFunc StateChanged;
        public ISysCtrl SysCtrl { get; set; }
        public IModule Parent { get; set; }
        public string SN { get; set; }

        private string _usrCfgFile = "";
        private string _sysCfgFile = "";
        private string _version = "ProAnalogMB_V1.190322";

        public string SysCfgFile { get => _sysCfgFile; set => _sysCfgFile = value; }

        public string UsrCfgFile { get => _usrCfgFile; set => _usrCfgFile = value; }


        private ProAnalogMBSysCfg _sysCfg = null;

        /// <summary>
        /// 系统配置
        /// </summary>
        public ProAnalogMBSysCfg SysCfg { get => _sysCfg; set => _sysCfg = value; }

        private ProAnalogMBUsrCfg _usrCfg = null;

        /// <summary>
        /// 用户配置
        /// </summary>
        public ProAnalogMBUsrCfg UsrCfg { get => _usrCfg; set => _usrCfg = value; }


        private System.Collections.Generic.List<IModule> _modules = null;


        /// <summary>
        /// 这是一个单例类，全局对象。全局对象的目的是模块状态的统一管理。
        /// </summary>
        private static ProAnalogMB mSelf;

        /// <summary>
        /// Has no child modules and returns null rather than an empty list.
        /// </summary>
        public List<IModule> GetChildren()
        {
            return null;
        }
        public static ProAnalogMB GetInstance()
        {
            if (mSelf == null)
            {
                mSelf = new ProAnalogMB();
            }
            return mSelf;
        }

        /// <summary>
        /// Builds both configuration paths from the root path and fixed file names, fills the
        /// channel index map, opens the serial port with 8 data bits, no parity and one stop bit,
        /// and creates an NModbus RTU master on it. Exceptions are not caught here, for example
        /// when the port cannot be opened or the user file is missing.
        /// </summary>
        public bool Init(string sysFile, string usrFile)
        {

            _usrCfgFile = mConfig.GetRootPath() + "/UsrCfg/ProAnalogMBUsrCfg.xml";
            _sysCfgFile = mConfig.GetRootPath() + "/SysCfg/ProAnalogMBSysCfg.xml";

            _sysCfg = mConfig.XmlRead(_sysCfgFile, typeof(ProAnalogMBSysCfg), false) as ProAnalogMBSysCfg;
            _usrCfg = mConfig.XmlRead(_usrCfgFile, typeof(ProAnalogMBUsrCfg), false) as ProAnalogMBUsrCfg;
            // Maps each ChanName to its position in Items for SetMtdValue; a repeated name keeps
            // the last position.
            for (int i = 0; i < _usrCfg.Items.Count; i++)
            {
                _chanIndexs[_usrCfg.Items[i].ChanName] = i;
            }
            _port = new SerialPort(_usrCfg.COM);
            _port.BaudRate = _usrCfg.Baudrate;
            _port.DataBits = 8;
            _port.Parity = System.IO.Ports.Parity.None;
            _port.StopBits = System.IO.Ports.StopBits.One;
            _port.Open();
            var factory = new NModbus.ModbusFactory();
            _master = factory.CreateRtuMaster(_port);
            if (_master == null)
            {
                Log.Error("ProAnalogMB Master Create Error");
            }
            // Both notifications reach only handlers attached before Init; ProAnalog attaches its
            // handler after Init returns, so it does not receive the null report.
            if (StateChanged != null)
                StateChanged(this);
            if (DataChanged != null)
            {
                //粗略刷新一次
                DataChanged(null);
            }
            return true;
        }

        public void Run()
        {

        }

        public void SetModules(List<IModule> modules)
        {
            _modules = modules;
        }

        public void SetRunState(RUNState state)
        {

        }

        /// <summary>
        /// Looks up the channel by name and forwards the first parameter as an engineering value;
        /// an unknown name returns false, so ProAnalog.DataRefresh can mark the channel as not
        /// written.
        /// </summary>
        public bool SetMtdValue(MtdValue data)
        {
            int index = 0;
            if (_chanIndexs.TryGetValue(data.Name, out index))
            {
                double value = AConvert.ToDouble(data.Params[0].Value);
                return SetValue(index, value);
            }
            return false;
        }
        /// <summary>
        /// 设置对应的值，将实际值转换为当前ADC的值，要求具体的值变换要求，非0 最小值20 与设计最大值相关。
        /// </summary>
        /// <param name="index">选择的化合物索引</param>
        /// <param name="value">对应的值</param>
        /// <returns></returns>
        private bool SetValue(int index, double value)
        {
            // Linear scaling from the configured engineering range to 4–20 mA: Value4mA maps to 4
            // and Value20mA to 20. Example: Value4mA 0, Value20mA 100, value 50 gives (50 − 0) ×
            // 16 / 100 + 4 = 12 mA. Values outside the range give currents outside 4–20, which
            // SetmA clamps. If both ends are equal the division gives an infinity, which is
            // clamped, or NaN, which makes the register conversion throw and SetmA return false.
            try
            {
                //当前实际值 -> 毫安
                double mA = ((value - _usrCfg.Items[index].Value4mA) * 16) / (_usrCfg.Items[index].Value20mA - _usrCfg.Items[index].Value4mA) + 4;

                return SetmA(index, mA);
            }
            catch (System.Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
            }
            return false;
        }


        /// <summary>
        /// 直接设置毫安值，设计为外部直接调用，外部可以通过反复调用来获得从主机底层设置值，通过这个测试各项功能。
        /// </summary>
        /// <param name="index">对应化合物通道号</param>
        /// <param name="mA">毫安值</param>
        /// <returns></returns>
        public bool SetmA(int index, double mA)
        {
            try
            {
                // Clamps to 4–20 mA, then scales so that 20 mA equals MaxAD: with MaxAD 4095, 12
                // mA gives 12 × 4095 / 20 = 2457 and 4 mA gives 819; Convert.ToUInt16 rounds to
                // the nearest integer.
                if (mA < 4)
                    mA = 4;
                else if (mA > 20)
                    mA = 20;
                ushort ad = Convert.ToUInt16(mA * _usrCfg.MaxAD / 20.0);
                if (_master == null)
                {
                    return false;
                }
                // Writes the register, then reads it back up to 10 times at 100 ms intervals,
                // about one second at most. Only a readback equal to the written value counts as
                // success; it updates ValueNow and raises DataChanged with the clamped mA, and
                // otherwise false is returned.
                _master.WriteSingleRegister(_usrCfg.Items[index].SlaveId, _usrCfg.Items[index].Addr, ad);
                //这包含有delay
                for (int i = 0; i < 10; i++)
                {
                    Thread.Sleep(100);
                    var rets = _master.ReadHoldingRegisters(_usrCfg.Items[index].SlaveId, _usrCfg.Items[index].Addr, 1);
                    if (rets.Length > 0 && rets[0] == ad)
                    {
                        _usrCfg.Items[index].ValueNow = mA;

                        //设置数据变化，没有成功不会到这里。
                        if (DataChanged != null)
                        {
                            List<DataStruct> lds = new List<DataStruct>();
                            lds.Add(new DataStruct() { Name = _usrCfg.Items[index].ChanName, Min = double.NaN, Max = double.NaN, Set = double.NaN, State = DataState.Normal, Value = mA });
                            DataChanged(lds);
                        }

                        return true;
                    }
                }
                return false;
            }
            catch (System.Exception ex)
            {
                // An index outside Items or a Modbus or port error ends up here and is logged, and
                // SetmA returns false.
                Log.Error(GetType().Name + "  " + System.Reflection.MethodBase.GetCurrentMethod().Name + ":" + ex.Message);

            }
            return false;
        }

        public bool SetDataRange(string key, double Min, double Max)
        {
            return false;
        }

        public string GetName()
        {
            return _sysCfg.Name;
        }

        /// <summary>
        /// Stamps this module's ModuleId into each error entry and returns the configuration list
        /// itself, so the entries are changed in place.
        /// </summary>
        public List<ErrorCfg> GetErrorCfgs()
        {
            foreach (var c in _sysCfg.ErrorList)
            {
                c.ModuleId = _sysCfg.ModuleId;
            }
            return _sysCfg.ErrorList;
        }

        public List<MtdItem> GetMtdItems()
        {
            return _sysCfg.MtdList;
        }

        public DataStruct GetData(string key)
        {
            return null;
        }

        public ModuleState GetState()
        {
            // Reports Normal on every call; neither the port nor the Modbus master is checked.
            ModuleState r = ModuleState.Normal;
            return r;
        }

        public string GetVersion()
        {
            return _version;
        }

        #endregion

        /// <summary>
        /// Channel name to Items index, filled by Init.
        /// </summary>
        private Dictionary<string, int> _chanIndexs = new Dictionary<string, int>();
        public delegate void NotifyFunc(object data);

        /// <summary>
        /// 系统配置实质上可以复用配置
        /// </summary>
        public class ProAnalogMBSysCfg
        {
            public uint ModuleId = 0;
            /// <summary>
            /// 模块名称。
            /// </summary>
            public string Name = "MBSeries控制器";

            /// <summary>
            /// 定义命令集合 先用着，什么命令都没定义
            /// </summary>
            public List<MtdItem> MtdList = new List<MtdItem>();
            /// <summary>
            /// 错误列表
            /// </summary>
            public List<ErrorCfg> ErrorList = new List<ErrorCfg>();
        }

        /// <summary>
        /// MB四路模拟量单元配置。
        /// </summary>
        public class ProAnalogMBItem
        {
            /// <summary>
            /// 当前值。
            /// </summary>
            [XmlAttribute("ValueNow")]
            public double ValueNow = 0;

            /// <summary>
            /// Name matched against MtdValue.Name in SetMtdValue; ProAnalog sends CpdItem.ChanName
            /// here.
            /// </summary>
            [XmlAttribute("ChanName")]
            public string ChanName = "";

            /// <summary>
            /// 从机id，固定指向模块指向
            /// </summary>
            [XmlAttribute("SlaveId")]
            public byte SlaveId = 1;

            /// <summary>
            /// 对应的命令编码
            /// </summary>
            [XmlAttribute("Addr")]
            public ushort Addr = 1;

            /// <summary>
            /// Engineering value mapped to 4 mA; with the defaults 4 and 20, a value equals its
            /// current in mA.
            /// </summary>
            [XmlAttribute("Value4mA")]
            public double Value4mA = 4;

            /// <summary>
            /// Engineering value mapped to 20 mA.
            /// </summary>
            [XmlAttribute("Value20mA")]
            public double Value20mA = 20;
        }

        /// <summary>
        /// 用户四路模拟量配置。
        /// </summary>
        public class ProAnalogMBUsrCfg
        {
            /// <summary>
            /// Serial port name that Init opens at Baudrate.
            /// </summary>
            public string COM = "COM1";
            public int Baudrate = 9600;
            /// <summary>
            /// Register value written for 20 mA; lower currents scale proportionally from it.
            /// </summary>
            public double MaxAD = 4095;
            /// <summary>
            /// 开放8路模拟量可配置。
            /// </summary>
            public List<ProAnalogMBItem> Items = new List<ProAnalogMBItem>();
        }

        /// <summary>
        /// Created in Init over _port; SetmA returns false while it is null.
        /// </summary>
        private NModbus.IModbusSerialMaster _master;

        private SerialPort _port;
    }

    /// <summary>
    /// 文件管理。
    /// </summary>
    internal class ProFileData
    {
        /// <summary>
        /// Directory that ParseDataPath puts in front of the built file name.
        /// </summary>
        public string DataPath = "";
        public string FileName = "";
        /// <summary>
        /// 将数据history库的ROW数据写到指定的路径和文件，这个每个设备可能造成的数据格式不一样，所以需要
        /// 设备实现此功能。
        /// 如果文件存在，覆盖原有文件。所以不直接提供appned函数，内部处理。
        /// </summary>
        /// <param name="datas"></param>
        public virtual bool Write(DataTable datas)
        {
            // The base version writes nothing and reports success; overriding classes supply the
            // device-specific format.
            return true;
        }

        public virtual string GetFileName()
        {
            return this.FileName;
        }

        /// <summary>
        /// 将文件名格式转化为文件名，可能还会处理文件结尾。
        /// 文件的格式由最后的路径确定。
        /// </summary>
        /// <param name="fileFormat"></param>
        /// <returns></returns>
        public virtual string ParseDataPath(string fileFormat, DataTable datas)
        {
            // Takes the time, sample name and data directory from the first row; without rows the
            // current time is used and the data directory stays empty.
            ResultRecord data = new ResultRecord();
            string sampleName = "";
            string dataPath = "";
            if (datas.Rows.Count > 0)
            {
                data.Time = datas.Rows[0][(int)(ResultRecordId.BOTime)].ToString();
                sampleName = datas.Rows[0][(int)ResultRecordId.SampleName].ToString();
                dataPath = datas.Rows[0][(int)ResultRecordId.DataPath].ToString();
            }
            else
            {
                data.Time = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            }
            // Info.xml in the data directory lists the peak result files; a missing file or list
            // returns null. Each listed peak file is appended to result, and the calibration path
            // comes from the first list entry.
            DataInfo info = mConfig.XmlRead(dataPath + "/Info.xml", typeof(DataInfo), false) as DataInfo;
            IntegResult result = new IntegResult();

            if (info == null)
            {
                Log.Error("read " + dataPath + "/Info.xml   Error");
                return null;
            }
            if (info.List == null)
            {
                Log.Error("read " + dataPath + "/Info.xml   no list");
                return null;
            }
            for (int i = 0; i < info.List.Count; i++)
            {
                IntegResult peaks = mConfig.XmlRead(dataPath + "/" + info.List[i].Peaks, typeof(IntegResult), false) as IntegResult;
                result.List.AddRange(peaks.List);
            }
            MtdValues methodRes = mConfig.XmlRead(dataPath + "/Method.xml", typeof(MtdValues), false) as MtdValues;
            string calibTablePath = dataPath + "/" + info.List[0].IntegCalibs;
            FileInfo calibInfo = new FileInfo(calibTablePath);

            // Convert.ToDateTime throws if the row time cannot be parsed; the exception is not
            // caught in this method.
            DateTime dt = Convert.ToDateTime(data.Time);

            // An empty pattern becomes Air_[yyyyMMddHHmm]. [S] and [M] are replaced first by the
            // sample and method names, then each remaining bracketed text is used as a .NET date
            // format for the record time. Example: pattern [S]_[HHmm], sample A1, time 09:30 gives
            // DataPath + "/A1_0930".
            string fileName = fileFormat;
            if (string.IsNullOrWhiteSpace(fileName))
            {
                //使用默认文件名称
                fileName = "Air_[yyyyMMddHHmm]";
            }
            if (fileName.Contains("[S]"))
            {
                fileName = fileName.Replace("[S]", sampleName);
            }
            if (fileName.Contains("[M]"))
            {
                fileName = fileName.Replace("[M]", methodRes.Name);
            }
            if (fileName.Contains("["))
            {
                // The lazy pattern matches each bracket pair separately, so [yyyy]x[MM] yields two
                // formats; brackets inside a substituted sample or method name are also treated as
                // formats.
                string pattern = @"\[.*?\]";
                string input = fileName;//"wer[TimeS]3rds[Temp1]ei[ddFL]";
                Regex r = new Regex(pattern, RegexOptions.IgnoreCase);
                MatchCollection mc = r.Matches(input);

                foreach (var c in mc)
                {
                    //得到时间
                    string format = c.ToString().Trim(new char[] { '[', ']' });

                    fileName = fileName.Replace("[" + format + "]", dt.ToString(format));

                }
            }
            return DataPath + "/" + fileName;
        }
    }
}
