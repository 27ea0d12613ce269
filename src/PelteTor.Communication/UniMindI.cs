/*
 * Connects a local instrument to a remote HTTP service. It fetches the station, device and index
 * definitions, then on a background thread keeps pushing the newest stored results and a device
 * state derived from local values. UniMindI is one shared instance: Init copies the configs from
 * UniMindComm, UpdateStationInfo fills LocStation and Device, and Run starts a loop that calls
 * DataRefresh on every pass and StatusRefresh every few passes, both under a lock on Status. Both
 * refreshes read local values through Sqliter and send JSON through UniMindComm's request helpers.
 * ProCommCfg separately loads and saves a pair of XML configuration objects, falling back to
 * defaults when reading fails.
 */
using System.Data;
using System.Net;
using Newtonsoft.Json;
using NModbus;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Logger;
using PelteTor.Modules;
using static PelteTor.Modules.Sqliter;
using static PelteTor.Communication.UniMindComm;

namespace PelteTor.Communication
{
    public class UniMindI
    {
        /// <summary>
        /// Reset to false at the start of each DataRefresh that has station and device loaded. Set
        /// to true only after both the event and the record uploads succeed.
        /// </summary>
        bool _isDataChanged = false;
        /// <summary>
        /// Created on the first GetInstance call and returned by every later call.
        /// </summary>
        static UniMindI mSelf = null;

        /// <summary>
        /// Its Datas list is rebuilt by each successful data upload. The object also serves as the
        /// lock the background loop holds while refreshing.
        /// </summary>
        public UniMindIStatus Status = new UniMindIStatus();
        public UniMStation LocStation;
        public UniMDevice Device;
        Thread _threadRefreshData;
        UniMindCommSysCfg _syscfg;
        UniMindCommUsrCfg _usrcfg;
        /// <summary>
        /// Insert date of the newest row already uploaded. An empty value means nothing has been
        /// loaded yet, so the next DataRefresh reads it from the database and forces an upload.
        /// </summary>
        string _lastInsertDate = "";

        public static UniMindI GetInstance()
        {
            if (mSelf == null)
            {
                mSelf = new UniMindI();
            }
            return mSelf;
        }

        /// <summary>
        /// Must run before UpdateStationInfo and UploadDatas, which read the cached _syscfg and
        /// _usrcfg. The other upload methods fetch the configs again on each call. Returns false
        /// only if reading the configs throws.
        /// </summary>
        public bool Init()
        {
            try
            {
                _syscfg = UniMindComm.GetInstance().SysCfg;
                _usrcfg = UniMindComm.GetInstance().UsrCfg;

                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }

            return false;
        }

        /// <summary>
        /// Runs three GET requests in order, each depending on the one before: the station list,
        /// the devices of the configured station, and the indexes of the configured device. A
        /// lookup that finds nothing returns false. A malformed or null response throws into the
        /// catch, which also returns false.
        /// </summary>
        public bool UpdateStationInfo()
        {
            try
            {
                string urlStations = _usrcfg.IP + ":" + _usrcfg.Port + "/" + _syscfg.StationUrl;
                string res = UniMindComm.GetResponseString(CreatePostHttpResponseJSON(urlStations, null, "GET"));
                JsonStation result1 = JsonConvert.DeserializeObject(res, typeof(JsonStation)) as JsonStation;
                // List.Find returns null when no station has the configured code. A null message
                // list would throw instead and end in the catch.
                UniMStation station = result1.message.Find(a => a.code == _usrcfg.StationCode);
                if (station == null)
                {
                    Log.Error("站点列表中不包含当前站点" + _usrcfg.StationCode);
                    return false;
                }
                // LocStation is assigned before the device lookups run. If a later step fails,
                // LocStation stays set while Device stays null, and the refresh loop still retries
                // because it checks both.
                LocStation = station;
                if (LocStation == null)
                {
                    Log.Error("获取本地站点信息失败");
                    return false;
                }
                Log.Info("获取本地站点信息成功:" + urlStations);

                string urlDevices = _usrcfg.IP + ":" + _usrcfg.Port + "/" + _syscfg.DeviceUrl + "?stationCode=" + _usrcfg.StationCode;
                res = UniMindComm.GetResponseString(CreatePostHttpResponseJSON(urlDevices, null, "GET"));
                JsonDevice result2 = JsonConvert.DeserializeObject(res, typeof(JsonDevice)) as JsonDevice;
                if (result2 == null || result2.message == null)
                {
                    Log.Error("获取本地仪器信息失败");
                    return false;
                }
                Log.Info("获取本地仪器信息成功:" + urlDevices);

                // The whole device list of the station is kept on LocStation. Only the entry
                // matching DevCode becomes Device.
                LocStation.Devices = result2.message;

                Device = LocStation.Devices.Find(a => a.code == _usrcfg.DevCode);
                if (Device == null)
                {
                    Log.Error("仪器列表中不包含当前设备" + _usrcfg.DevCode);
                    return false;
                }
                else
                {
                    string urlIndex = string.Format("{0}:{1}/{2}?deviceCode={3}&stationCode={4}", _usrcfg.IP, _usrcfg.Port, _syscfg.IndexUrl, _usrcfg.DevCode, _usrcfg.StationCode);
                    Log.Info("获取本地仪器信息:" + urlIndex);

                    res = UniMindComm.GetResponseString(CreatePostHttpResponseJSON(urlIndex, null, "GET"));
                    JsonRecord result3 =  JsonConvert.DeserializeObject(res, typeof(JsonRecord)) as JsonRecord;
                    if (result3 == null || result3.message == null)
                    {
                        Log.Error("获取本地指标信息失败");
                        return false;
                    }
                    Log.Info("获取本地仪器信息成功");

                    // DataRefresh uses these indexes both to match result rows by name and to look
                    // up state values.
                    Device.Indexes = result3.message;
                }

                Log.Info("--站点:" + LocStation.name);
                Log.Info("----设备:" + Device.name + "["+ Device.fullCode + "]");
                foreach(var item in Device.Indexes)
                {
                    Log.Info("------指标:" + item.name + "[" + item.fullCode + "]");
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }

            return false;
        }


        /// <summary>
        /// Call after Init. The thread fetches the station information itself when it is missing.
        /// It is a background thread, so it does not keep the process alive.
        /// </summary>
        public void Run()
        {
            _threadRefreshData = new Thread(Thread_RefreshData);
            _threadRefreshData.Name = "UniMindRun";
            _threadRefreshData.IsBackground = true;
            _threadRefreshData.Start();
        }
        public UniMStation GetStation()
        {
            return LocStation;
        }

        /// <summary>
        /// Sends the records in batches of at most 20 per POST. For example, 45 records go out as
        /// 20, 20 and 5. An empty list sends nothing and returns true. If a later batch throws, the
        /// earlier batches have already been posted and the method returns false.
        /// </summary>
        public bool UploadDatas(List<UniMRecord> datas)
        {
            try
            {
                List<UniMRecord> items = new List<UniMRecord>();
                for (int i = 0; i < datas.Count; i++)
                {
                    items.Add(datas[i]);
                    // The second test flushes the last partial batch when the final record is
                    // reached.
                    if (items.Count >= 20 || i == datas.Count - 1)
                    {
                        string url = string.Format("{0}:{1}/{2}", _usrcfg.IP, _usrcfg.Port, _syscfg.RecordAddUrl);

                        string postData = JsonConvert.SerializeObject (items);
                        Log.Info(postData);

                        // The response body is read but not examined, so only an exception makes
                        // the method return false.
                        HttpWebResponse response = UniMindComm.CreatePostHttpResponseJSONStr(url, postData, "POST");
                        string responseString = UniMindComm.GetResponseString(response);
                        items.Clear();
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }

            return false;
        }

        public bool UploadVersions(List<UniMVersion> versions)
        {
            try
            {
                UniMindCommSysCfg syscfg = UniMindComm.GetInstance().SysCfg;
                UniMindCommUsrCfg usrcfg = UniMindComm.GetInstance().UsrCfg;

                string url = string.Format("{0}:{1}/{2}", usrcfg.IP, usrcfg.Port, syscfg.VersionUrl);

                string postData = JsonConvert.SerializeObject(versions);

                Log.Info("UploadVersions:" + url);
                Log.Info("UploadVersions:" + postData);

                HttpWebResponse response = UniMindComm.CreatePostHttpResponseJSONStr(url, postData, "POST");
                string responseString = UniMindComm.GetResponseString(response);
                
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }

            return false;
        }

        /// <summary>
        /// Sends the location as JSON with PUT to the station state path, with fullcode appended as
        /// the last path segment.
        /// </summary>
        public bool UpdateStationState(string fullcode, UniMStationLoc loc)
        {
            try
            {
                UniMindCommSysCfg syscfg = UniMindComm.GetInstance().SysCfg;
                UniMindCommUsrCfg usrcfg = UniMindComm.GetInstance().UsrCfg;

                string url = string.Format($"{usrcfg.IP}:{usrcfg.Port}/{syscfg.StationStateUrl}/{fullcode} ");
                string postData = JsonConvert.SerializeObject(loc);

                Log.Info("UpdateDeviceState:" + postData);
                HttpWebResponse response = UniMindComm.CreatePostHttpResponseJSONStr(url, postData, "PUT");
                string responseString = UniMindComm.GetResponseString(response);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }

            return false;
        }
        /// <summary>
        /// Wraps one state into a one-element list, storing the enum as its integer value, and
        /// reuses the batch request.
        /// </summary>
        public bool UpdateDeviceState(string fullcode, UniDevState state)
        {
            try
            {
                List<UniMDevState> states = new List<UniMDevState>();
                UniMDevState st = new UniMDevState();
                st.fullCode = fullcode;
                st.status = (int)state;
                states.Add(st);

                return UpdateDeviceStates(states);
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }

            return false;
        }

        /// <summary>
        /// Sends every state in one PUT to the batchChangeStatus path under DeviceStateUrl.
        /// </summary>
        public bool UpdateDeviceStates(List<UniMDevState> states)
        {
            try
            {
                UniMindCommSysCfg syscfg = UniMindComm.GetInstance().SysCfg;
                UniMindCommUsrCfg usrcfg = UniMindComm.GetInstance().UsrCfg;

                string url = string.Format("{0}:{1}/{2}/batchChangeStatus ", usrcfg.IP, usrcfg.Port, syscfg.DeviceStateUrl);

                string postData = JsonConvert.SerializeObject(states);

                Log.Info("UpdateDeviceStates:" + postData);

                HttpWebResponse response = UniMindComm.CreatePostHttpResponseJSONStr(url, postData, "PUT");
                string responseString = UniMindComm.GetResponseString(response);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }

            return false;
        }

        /// <summary>
        /// DataRefresh posts the event before its records, so the records can refer to it through
        /// eventCode.
        /// </summary>
        public bool UploadEvent(UniMEvent e)
        {
            try
            {
                UniMindCommSysCfg syscfg = UniMindComm.GetInstance().SysCfg;
                UniMindCommUsrCfg usrcfg = UniMindComm.GetInstance().UsrCfg;

                string url = string.Format("{0}:{1}/{2}", usrcfg.IP, usrcfg.Port, syscfg.EventAddUrl);

                string postData = JsonConvert.SerializeObject(e);

                HttpWebResponse response = UniMindComm.CreatePostHttpResponseJSONStr(url, postData, "POST");
                string responseString = UniMindComm.GetResponseString(response);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }

            return false;
        }
        public List<UniMRecord> GetDatasUnsent()
        {
            return null;
        }

        public bool UpdateDataSent(List<UniMRecord> datas)
        {
            return true;
        }

        /// <summary>
        /// Loop that never ends. An exception escaping a refresh is logged and ends the thread, and
        /// nothing shown restarts it.
        /// </summary>
        void Thread_RefreshData()
        {
            try
            {
                int interval = 0;
                while (true)
                {
                    // The sleep comes first on each pass, so a failed station lookup is retried
                    // about every 2 seconds rather than in a tight loop.
                    Thread.Sleep(2000);
                    if (Device == null || LocStation == null)
                    {
                        if (!UpdateStationInfo())
                        {
                            continue;
                        }
                    }

                    // Data and status refreshes run under the same lock, so any other caller that
                    // locks Status waits while they run.
                    lock (Status)
                    {
                        DataRefresh();
                        interval++;
                        // The counter must exceed half of IntervalStatus. With IntervalStatus 60
                        // it must pass 30, so status is sent on the 31st pass, after at least 62
                        // seconds of sleeps. Integer division makes 0 or 1 send it on every pass.
                        if (interval > UniMindComm.GetInstance().UsrCfg.IntervalStatus/2)
                        {
                            interval = 0;
                            StatusRefresh();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
        }


        /// <summary>
        /// Turns two locally stored values into one remote device state, then optionally sends the
        /// station location. Returns false without sending anything while Device is not loaded.
        /// </summary>
        public bool StatusRefresh()
        {
            try
            {
                if (Device == null)
                {
                    return false;
                }
                StateData state = Sqliter.GetInstance().GetStateData("SysCtrl");
                // Defaults to maintain, so a missing, negative or stale SysCtrl value reports the
                // device as under maintenance.
                PelteTor.DataDef.DeviceState ctDevState = PelteTor.DataDef.DeviceState.maintain;
                if (state?.StateId >= 0)
                {
                    // The stored control state counts only if it was written within the last two
                    // hours. A value from three hours ago falls back to maintain.
                    if (state.Date.AddHours(2).CompareTo(DateTime.Now) > 0)
                    {
                        ctDevState = (PelteTor.DataDef.DeviceState)state.StateId;
                    }
                }

                state = Sqliter.GetInstance().GetStateData("RunState");
                RUNState ctRunState = RUNState.rs_stop;
                // When state is null, the lifted comparison is false and the default rs_stop
                // stays.
                if (state?.StateId >= 0)
                {
                    ctRunState = (RUNState)state.StateId;
                }

                // Precedence: error, then maintain, then warn, then any non-running state as
                // standby, and running only when none of those apply. For example, SysCtrl error
                // combined with RunState running still reports ERROR.
                UniDevState devState = UniDevState.UNKNOWN;
                if (ctDevState == PelteTor.DataDef.DeviceState.error)
                {
                    devState = UniDevState.ERROR;
                }
                else if (ctDevState == PelteTor.DataDef.DeviceState.maintain)
                {
                    devState = UniDevState.MAINTAIN;
                }
                else if (ctRunState == RUNState.rs_warn)
                {
                    devState = UniDevState.WARNING;
                }
                else if (ctRunState != RUNState.rs_running)
                {
                    devState = UniDevState.STANDBY;
                }
                else
                {
                    devState = UniDevState.RUNNING;
                }

                UpdateDeviceState(Device.fullCode, devState);

                if (UniMindComm.GetInstance().UsrCfg.UpdateLoc)
                {
                    StateData longitude = Sqliter.GetInstance().GetStateData("longitude");
                    StateData latitude = Sqliter.GetInstance().GetStateData("latitude");

                    // Both coordinates must exist with a StateId other than -1. The numbers
                    // themselves are parsed from StateText, not from StateId.
                    if ((longitude?.StateId ?? -1) != -1 && (latitude?.StateId ?? -1) != -1)
                    {
                        UniMStationLoc loc = new UniMStationLoc();
                        loc.longitude = PelteTor.Common.AConvert.ToDouble(longitude.StateText);
                        loc.latitude = PelteTor.Common.AConvert.ToDouble(latitude.StateText);
                        // A parsed value of zero in either coordinate skips the update, so partial
                        // or unparsed text is not sent.
                        if (loc.latitude != 0 && loc.longitude != 0)
                        {
                            UpdateStationState(LocStation.code, loc);
                        }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }

            return false;
        }

        /// <summary>
        /// Uploads the results of the newest insert only when that insert differs from the last one
        /// sent, or when forced. Returns false when station or device is missing or when an upload
        /// fails. The insert marker is restored on upload failure so the same data is retried on
        /// the next pass.
        /// </summary>
        public bool DataRefresh(bool forceRefresh = false)
        {
            try
            {
                if (LocStation == null || Device == null)
                {
                    return false;
                }

                _isDataChanged = false;
                //上传失败时退回，下次刷新重新上传
                string sentInsertDate = _lastInsertDate;
                // On the first call the marker starts at the database's last insert date and the
                // upload is forced, so the newest existing result is sent once at startup.
                if (string.IsNullOrWhiteSpace(_lastInsertDate))
                {
                    _lastInsertDate = Sqliter.GetInstance().GetLastInsertDate();
                    forceRefresh = true;
                }
                
                string resultInsertData = Sqliter.GetInstance().GetLaterInsertDate(_lastInsertDate);
                // A non-empty result different from the marker means newer data has arrived since
                // the last upload, which forces the upload.
                if (!string.IsNullOrWhiteSpace(resultInsertData) && _lastInsertDate != resultInsertData)
                {
                    Log.Info("最新数据从" + _lastInsertDate + "更新到" + resultInsertData);
                    forceRefresh = true;
                }

                // When the database has no insert date at all, the marker stays empty and nothing
                // is sent.
                if (forceRefresh && !string.IsNullOrWhiteSpace(_lastInsertDate))
                {
                    if (!string.IsNullOrWhiteSpace(resultInsertData))
                    {
                        _lastInsertDate = resultInsertData;
                    }

                    Thread.Sleep(2000);
                    //获取最新一个点的数据
                    DateTime time = Convert.ToDateTime(Sqliter.GetInstance().GetResultDateFromInsertDate(_lastInsertDate));
                    // The same result time is passed as both bounds, selecting the rows of that
                    // single measurement.
                    DataTable dt = Sqliter.GetInstance().GetRecord(time, time, 0, 1000, false, "");

                    UniMEvent evt = new UniMEvent();
                    // The offset text is fixed in the format string, not taken from the time zone
                    // of the value.
                    evt.buildDate = time.ToString("yyyy-MM-ddTHH:mm:ss+08:00");
                    evt.stationCode = LocStation.code;
                    evt.deviceCode = Device.code;
                    // The code joins the station code, device code and result time. Every record
                    // below carries it as eventCode.
                    evt.code = LocStation.code + "-" + Device.code + "-" + time.ToString("yyyyMMddHHmmss+08:00");

                    if (!UploadEvent(evt))
                    {
                        _lastInsertDate = sentInsertDate;
                        return false;
                    }

                    // Datas is cleared only after the event was accepted, so a failed event leaves
                    // the previous records in place.
                    Status.Datas.Clear();
                    foreach (DataRow row in dt.Rows)
                    {
                        string name = row[(int)ResultDef.DataName].ToString();
                        if (string.IsNullOrEmpty(name))
                        {
                            continue;
                        }

                        // Row names are compared untrimmed against the trimmed name or alias of
                        // each index. Rows matching no index are dropped.
                        UniMIndex tgtIndex = Device.Indexes.Find(a => a.name.Trim() == name || a.nameAlias.Trim() == name);

                        if (tgtIndex != null)
                        {
                            UniMRecord record = new UniMRecord();
                            record.name = tgtIndex.name.Trim();
                            record.fullCode = LocStation.code + "-" + Device.code + "-" + tgtIndex.code;
                            record.eventCode = evt.code;
                            record.reviewedValue = row[(int)IntegrationId.Concentration].ToString();
                            record.originalValue = record.reviewedValue;
                            record.recordStr1 = row[(int)IntegrationId.Area].ToString();
                            record.recordStr2 = "";
                            // Record status comes from column 12 of the row, while value and area
                            // are read through the enum column positions.
                            record.recordStatus = AConvert.ToInt32(row[12].ToString());
                            record.buildDate = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss+08:00");
                            record.dataDate = time.ToString("yyyy-MM-ddTHH:mm:ss+08:00");
                            record.recordType = (0x00000000).ToString("X8");

                            Status.Datas.Add(record);
                        }
                    }

                    // A second pass adds one record per index that has a stored state value. These
                    // records use StateText as the value and StateId as the status.
                    foreach(var index in Device.Indexes)
                    {
                        StateData data = Sqliter.GetInstance().GetStateData(index.name);
                        if (data == null || data.StateId == -1)
                        {
                            continue;
                        }

                        {
                            UniMRecord record = new UniMRecord();
                            record.name = index.name.Trim();
                            record.fullCode = LocStation.code + "-" + Device.code + "-" + index.code;
                            record.eventCode = evt.code;
                            record.reviewedValue = data.StateText;
                            record.originalValue = record.reviewedValue;
                            record.recordStr1 = "";
                            record.recordStr2 = "";
                            record.recordStatus = data.StateId;
                            record.buildDate = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss+08:00");
                            record.dataDate = time.ToString("yyyy-MM-ddTHH:mm:ss+08:00");
                            record.recordType = (0x00000000).ToString("X8");

                            Status.Datas.Add(record);
                        }
                    }

                  
                    // A failure here comes after the event was already posted, and the marker
                    // rollback makes the next pass send that event and its records again.
                    if (!UploadDatas(Status.Datas))
                    {
                        _lastInsertDate = sentInsertDate;
                        return false;
                    }
                    _isDataChanged = true;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
            return true;
        }
    }

    public class ProCommSysCfg
    {
        public ProCommSysCfg()
        {
        }
    }

    /// <summary>
    /// These defaults are what ProCommCfg keeps when the XML file cannot be read.
    /// </summary>
    public class ProCommUsrCfg
    {
        public string DBPath { get; set; } = "/config/P5100DB.db";
        public List<CommType> TransTypes = new List<CommType>();
        public int LogDays = 30;
        public bool IsAutoOpen = false;
        public bool HideUI = false;
        public ProCommUsrCfg()
        {
        }
    }

    public class ProCommCfg
    {
        /// <summary>
        /// Created on the first GetInstance call. The constructor is private, so this is the only
        /// way to get an instance.
        /// </summary>
        static ProCommCfg? _self = null;

        string _sysCfgFile = "";
        string _usrCfgFile = "";
        ProCommSysCfg _sysCfg = new ProCommSysCfg();
        ProCommUsrCfg _usrCfg = new ProCommUsrCfg();

        public ProCommSysCfg SysCfg { get => _sysCfg; }
        public ProCommUsrCfg UsrCfg { get => _usrCfg; }

        ProCommCfg()
        {
        }

        public static ProCommCfg GetInstance()
        {
            if (_self == null)
            {
                _self = new ProCommCfg();
            }
            return _self;
        }

        /// <summary>
        /// Empty arguments select the default files under the SysCfg and UsrCfg folders of the
        /// configured root path. The paths are kept so SaveUsrCfg writes back to the same user
        /// file.
        /// </summary>
        public bool Init(string sysFile = "", string usrFile = "")
        {
            try
            {
                if (string.IsNullOrEmpty(sysFile))
                {
                    sysFile = mConfig.GetRootPath() + @"/SysCfg/ProCommSysCfg.xml";
                }

                if (string.IsNullOrEmpty(usrFile))
                {
                    usrFile = mConfig.GetRootPath() + @"/UsrCfg/ProCommUsrCfg.xml";
                }

                _sysCfgFile = sysFile;
                _usrCfgFile = usrFile;

                _sysCfg = mConfig.XmlRead(sysFile, typeof(ProCommSysCfg), false) as ProCommSysCfg;
                _usrCfg = mConfig.XmlRead(usrFile, typeof(ProCommUsrCfg), false) as ProCommUsrCfg;


                // A file that fails to read yields the default object plus a logged error, and
                // Init still returns true. Only an exception returns false.
                if (_sysCfg == null)
                {
                    _sysCfg = new ProCommSysCfg();
                    Log.Error(sysFile + "读取失败");
                }
                if (_usrCfg == null)
                {
                    _usrCfg = new ProCommUsrCfg();
                    Log.Error(usrFile + "读取失败");
                }

                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
            return false;
        }

        /// <summary>
        /// Replaces the in-memory user config when one is passed, then writes it to the path stored
        /// by Init. Init must run first, or the stored path is still empty.
        /// </summary>
        public bool SaveUsrCfg(ProCommUsrCfg? cfg = null)
        {
            try
            {
                if (cfg != null)
                {
                    _usrCfg = cfg;
                }
                return mConfig.XmlWrite(_usrCfgFile, _usrCfg);

            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
            return false;
        }

    }

}
