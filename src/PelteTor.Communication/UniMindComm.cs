/*
 * Holds the UniMind platform settings in a lazily created singleton and offers static HTTP
 * helpers. Init loads the system config with endpoint paths and the user config with server
 * address, codes and intervals from XML. Requests go out as JSON through
 * CreatePostHttpResponseJSON or its string variant and are read back with GetResponseString, which
 * also disposes the response. The remaining types are data shapes for stations, devices, indexes,
 * records, events and states.
 */
using System.Net;
using System.Text;
using Newtonsoft.Json;
using PelteTor.Common;
using PelteTor.Logger;

namespace PelteTor.Communication
{
    /// <summary>
    /// UniMind平台的配置和HTTP访问。
    /// </summary>
    public class UniMindComm
    {
        static UniMindComm _self = null;

        public UniMindCommSysCfg SysCfg { get; private set; } = new UniMindCommSysCfg();
        public UniMindCommUsrCfg UsrCfg { get; private set; } = new UniMindCommUsrCfg();

        UniMindComm()
        {
        }

        public static UniMindComm GetInstance()
        {
            // Created on first call without locking; later calls return the same instance.
            if (_self == null)
            {
                _self = new UniMindComm();
            }
            return _self;
        }

        public bool Init(string sysFile = "", string usrFile = "")
        {
            if (string.IsNullOrEmpty(sysFile))
            {
                sysFile = mConfig.GetRootPath() + "/SysCfg/ProComm_UniMindSysCfg.xml";
            }
            if (string.IsNullOrEmpty(usrFile))
            {
                usrFile = mConfig.GetRootPath() + "/UsrCfg/ProComm_UniMindUsrCfg.xml";
            }
            // Each file falls back separately: a file that loads is kept even when the other
            // fails, and a missing one is replaced by defaults, so SysCfg and UsrCfg are never
            // null after Init.
            SysCfg = mConfig.XmlRead(sysFile, typeof(UniMindCommSysCfg), false) as UniMindCommSysCfg;
            UsrCfg = mConfig.XmlRead(usrFile, typeof(UniMindCommUsrCfg), false) as UniMindCommUsrCfg;
            if (SysCfg == null || UsrCfg == null)
            {
                Log.Error("UniMind配置读取失败");
                SysCfg ??= new UniMindCommSysCfg();
                UsrCfg ??= new UniMindCommUsrCfg();
                return false;
            }
            return true;
        }

        /// <summary>
        /// 以JSON发送data（为null时不带内容）。
        /// </summary>
        public static HttpWebResponse CreatePostHttpResponseJSON(string url, object data, string method)
        {
            // A null data sends no body at all, rather than the JSON text "null".
            return CreatePostHttpResponseJSONStr(url, data == null ? null : JsonConvert.SerializeObject(data), method);
        }

        public static HttpWebResponse CreatePostHttpResponseJSONStr(string url, string postData, string method)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url.Trim());
            request.Method = method;
            request.ContentType = "application/json;charset=UTF-8";
            // Timeout is in milliseconds, here 10 seconds.
            request.Timeout = 10000;
            if (postData != null)
            {
                byte[] data = Encoding.UTF8.GetBytes(postData);
                // ContentLength is the UTF-8 byte count, not the string length; e.g. "中" counts as
                // three bytes.
                request.ContentLength = data.Length;
                using (var stream = request.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }
            }
            // HttpWebRequest throws WebException for error statuses and timeouts, so callers must
            // catch it; the returned response belongs to the caller, who disposes it or passes it
            // to GetResponseString.
            return (HttpWebResponse)request.GetResponse();
        }

        public static string GetResponseString(HttpWebResponse response)
        {
            // The response is disposed here, so it cannot be read again after this call.
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }
    }

    /// <summary>
    /// 平台接口的路径。
    /// </summary>
    public class UniMindCommSysCfg
    {
        /// <summary>
        /// All endpoint paths start empty until loaded from the system config file.
        /// </summary>
        public string StationUrl = "";
        public string DeviceUrl = "";
        public string IndexUrl = "";
        public string RecordAddUrl = "";
        public string VersionUrl = "";
        public string StationStateUrl = "";
        public string DeviceStateUrl = "";
        public string EventAddUrl = "";
    }

    public class UniMindCommUsrCfg
    {
        /// <summary>
        /// 带协议，如 http://127.0.0.1
        /// </summary>
        public string IP = "http://127.0.0.1";
        public int Port = 80;
        public string StationCode = "";
        public string DevCode = "";
        /// <summary>
        /// 状态上传间隔，秒
        /// </summary>
        public int IntervalStatus = 60;
        public bool UpdateLoc = false;
    }

    public enum CommType { HJ212, File, Analog, UniMind }

    /// <summary>
    /// Values are numbered 0 to 5 in declared order, with UNKNOWN as 0.
    /// </summary>
    public enum UniDevState { UNKNOWN, RUNNING, STANDBY, WARNING, ERROR, MAINTAIN }

    public class UniMindIStatus
    {
        public List<UniMRecord> Datas = new List<UniMRecord>();
    }

    public class JsonStation
    {
        /// <summary>
        /// message has no initializer, so it stays null when the JSON carries no such key.
        /// </summary>
        public List<UniMStation> message;
    }

    public class JsonDevice
    {
        public List<UniMDevice> message;
    }

    public class JsonRecord
    {
        /// <summary>
        /// Unlike its name suggests, message holds UniMIndex items, not UniMRecord.
        /// </summary>
        public List<UniMIndex> message;
    }

    public class UniMStation
    {
        public string code = "";
        public string name = "";
        /// <summary>
        /// Devices and Indexes start as empty lists, so entries can be added without a null check.
        /// </summary>
        public List<UniMDevice> Devices = new List<UniMDevice>();
    }

    public class UniMDevice
    {
        public string code = "";
        public string name = "";
        public string fullCode = "";
        public List<UniMIndex> Indexes = new List<UniMIndex>();
    }

    public class UniMIndex
    {
        public string code = "";
        public string name = "";
        public string nameAlias = "";
        public string fullCode = "";
    }

    public class UniMRecord
    {
        public string name;
        public string fullCode;
        public string eventCode;
        public string reviewedValue;
        public string originalValue;
        public string recordStr1;
        public string recordStr2;
        /// <summary>
        /// recordStatus is an int defaulting to 0, while the other record fields are strings
        /// defaulting to null.
        /// </summary>
        public int recordStatus;
        public string buildDate;
        public string dataDate;
        public string recordType;
    }

    public class UniMEvent
    {
        public string buildDate;
        public string stationCode;
        public string deviceCode;
        public string code;
    }

    public class UniMStationLoc
    {
        public double longitude;
        public double latitude;
    }

    public class UniMDevState
    {
        public string fullCode;
        public int status;
    }

    /// <summary>
    /// Has no members, so it serializes as an empty object.
    /// </summary>
    public class UniMVersion
    {
    }
}
