/*
 * Singleton that watches the result database and exports new results to files. Init loads the
 * system and user configs, falling back to defaults, and picks a ProFileData writer from the user
 * config's Type. Run makes sure the output folder exists and starts a background thread that calls
 * DataRefresh about once per second. DataRefresh compares the newest insert date from Sqliter with
 * the last one seen, and on a change or a forced call it reads that result's records, hands them
 * to the writer and raises DataChanged. Init must come before Run, because DataRefresh uses the
 * writer and config it sets.
 */
using System.Data;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Logger;
using PelteTor.Modules;

namespace PelteTor.Communication
{
    public class ProFileTrans
    {
        /// <summary>
        /// Writer chosen in Init by the user config's Type; remains null if Type matches none of
        /// the branches.
        /// </summary>
        private ProFileData _data = null;
        /// <summary>
        /// Insert date of the last exported result; empty until the first refresh seeds it.
        /// </summary>
        private string _lastInsertDate = "";
        private static ProFileTrans _self = null;
        private Thread _threadRefreshData = null;
        private string _sysCfgFile = "";
        private string _usrCfgFile = "";
        private ProFileSysCfg _sysCfg = new ProFileSysCfg();
        private ProFileUsrCfg _usrCfg = new ProFileUsrCfg();
        private ProFileStatus _status = new ProFileStatus();

        public ProFileSysCfg SysCfg => _sysCfg;
        public ProFileUsrCfg UsrCfg => _usrCfg;
        public ProFileStatus Status => _status;


        public event EventHandler DataChanged = null;

        private ProFileTrans()
        {
        }

        /// <summary>
        /// Creates the instance on the first call with no locking and returns that same instance
        /// afterwards.
        /// </summary>
        public static ProFileTrans GetInstance()
        {
            if (_self == null)
            {
                _self = new ProFileTrans();
            }
            return _self;
        }

        /// 初始化
        public bool Init(string sysFile = "", string usrFile = "")
        {
            try
            {
                // Empty arguments fall back to fixed files under the config root path.
                if (string.IsNullOrEmpty(sysFile))
                {
                    sysFile = mConfig.GetRootPath() + "\\SysCfg\\ProComm_FileSysCfg.xml";
                }
                if (string.IsNullOrEmpty(usrFile))
                {
                    usrFile = mConfig.GetRootPath() + "\\UsrCfg\\ProComm_FileUsrCfg.xml";
                }

                _sysCfgFile = sysFile;
                _usrCfgFile = usrFile;

                _sysCfg = mConfig.XmlRead(sysFile, typeof(ProFileSysCfg), false) as ProFileSysCfg;
                _usrCfg = mConfig.XmlRead(usrFile, typeof(ProFileUsrCfg), false) as ProFileUsrCfg;

                // A failed or empty read leaves null after the cast, which is replaced by a
                // default object.
                if (_sysCfg == null)
                    _sysCfg = new ProFileSysCfg();
                if (_usrCfg == null)
                    _usrCfg = new ProFileUsrCfg();

                // A Type with no matching branch leaves _data unchanged and Init still returns
                // true.
                if (_usrCfg.Type == ProFileType.NingBo) _data = new ProFileNingBo();
                else if (_usrCfg.Type == ProFileType.AMA) _data = new ProFileAMA();
                else if (_usrCfg.Type == ProFileType.Fujian) _data = new ProFileFuJian();
                else if (_usrCfg.Type == ProFileType.AgilentExcel) _data = new ProFileAgilent();
                else if (_usrCfg.Type == ProFileType.AgilentTxt) _data = new ProFileAgilentTxt();
                else if (_usrCfg.Type == ProFileType.Txt30519) _data = new ProFileTxt30519();
                else if (_usrCfg.Type == ProFileType.AgilentXml) _data = new ProFileAgilentXml();
                else if (_usrCfg.Type == ProFileType.AgilentExcel2) _data = new ProFileAgilentExcel2();
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
            return false;
        }

        /// <summary>
        /// Each call starts another refresh thread; as a background thread it does not keep the
        /// process alive.
        /// </summary>
        public void Run()
        {
            try
            {
                if (!Directory.Exists(_usrCfg.Path))
                {
                    Directory.CreateDirectory(_usrCfg.Path);
                }
                _threadRefreshData = new Thread(new ThreadStart(Thread_RefreshData));
                _threadRefreshData.Name = "ProFile";
                _threadRefreshData.IsBackground = true;
                _threadRefreshData.Start();
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
            }
        }

        public string GetFileName()
        {
            return _data.GetFileName();
        }

        /// <summary>
        /// Runs for the life of the process, sleeping one second before each check; an exception is
        /// logged and the loop goes on.
        /// </summary>
        private void Thread_RefreshData()
        {
            while (true)
            {
                Thread.Sleep(1000);
                try
                {
                    // The thread takes the _status lock and then, inside DataRefresh, the lock on
                    // this; outside callers of DataRefresh take only the lock on this.
                    lock (_status)
                    {
                        DataRefresh();
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
                }
            }
        }

        public bool DataRefresh(bool forceRefresh = false)
        {
            lock (this)
            {
                // Set on every refresh, so a Path changed through SaveUsrCfg applies on the next
                // pass, while the writer type stays as Init chose it.
                _data.DataPath = _usrCfg.Path;

                //获取数据库结果表中当前插入的最新数据的插入时间返回字符串
                if (string.IsNullOrWhiteSpace(_lastInsertDate))
                {
                    // On the first pass the latest insert date is taken and an export is forced,
                    // so the newest result is written at startup.
                    _lastInsertDate = Sqliter.GetInstance().GetLastInsertDate();
                    forceRefresh = true;
                }

                //如果最新时间与上次给定时间不相等
                string nowInsertDate = Sqliter.GetInstance().GetLaterInsertDate(_lastInsertDate);
                // 如果数据库中最新的结果时间不为空并且最新时间与上次给定时间不同，则强刷数据
                if (!string.IsNullOrWhiteSpace(nowInsertDate) && _lastInsertDate != nowInsertDate)
                {
                    Log.Info("最新数据从" + _lastInsertDate + "更新到" + nowInsertDate);
                    forceRefresh = true;
                }

                //如果强刷数据
                if (forceRefresh)
                {
                    // The date only moves forward when a newer one exists; a forced call without
                    // one exports the result for the stored date again.
                    if (!string.IsNullOrWhiteSpace(nowInsertDate))
                    {
                        _lastInsertDate = nowInsertDate;
                    }

                    Thread.Sleep(2000);
                    // The stored insert date is mapped to its result date, and records are read
                    // for a range whose two ends are both that date.
                    DateTime time = Convert.ToDateTime(Sqliter.GetInstance().GetResultDateFromInsertDate(_lastInsertDate));
                    //大于等于当前插入日期时间的最新数据
                    DataTable dt = Sqliter.GetInstance().GetRecord(date1: time, date2: time, 0, 1000);
                    //把数据写入文件
                    if (_data != null)
                    {
                        // Write's return value is ignored, so DataRefresh reports true whenever an
                        // export was attempted.
                        _data.Write(dt);
                    }
                    //发送更新信号
                    if (DataChanged != null)
                    {
                        // Listeners get this instance as sender and null event args.
                        DataChanged(this, null);
                    }
                    return true;
                }

            }
            return false;
        }

        /// <summary>
        /// A null cfg keeps the current settings and still saves them, to the file chosen in Init;
        /// Type changes do not switch the writer until Init runs again.
        /// </summary>
        public bool SaveUsrCfg(ProFileUsrCfg cfg)
        {
            if (cfg != null)
            {
                _usrCfg = cfg;
            }
            return mConfig.XmlWrite(_usrCfgFile, _usrCfg);
        }
    }
}
