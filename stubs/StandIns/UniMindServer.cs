// Stand-in for the UniMind platform (HTTP, JSON): serves the station, device and index lists from a JSON file
// and accepts the record, event, version, device-state and station-state calls, printing each request with its body.
// The paths are those the shipped SysCfg/ProComm_UniMindSysCfg.xml names.
// Usage: unimind-server PORT DATA.json
//   DATA.json: { "stations": [{code, name}], "devices": [{stationCode, code, name, fullCode}],
//                "indexes": [{stationCode, deviceCode, code, name, nameAlias, fullCode}] }
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandIns
{
    public class UniMindServer : IDisposable
    {
        public const string StationUrl = "api/station/list";
        public const string DeviceUrl = "api/device/list";
        public const string IndexUrl = "api/index/list";
        public const string RecordAddUrl = "api/record/batchAdd";
        public const string EventAddUrl = "api/event/add";
        public const string VersionUrl = "api/version/batchAdd";
        public const string DeviceStateUrl = "api/device";
        public const string StationStateUrl = "api/station/location";

        public record Request(string Method, string Path, string Query, string Body);

        /// <summary>收到的请求，按到达顺序。</summary>
        public readonly List<Request> Received = new List<Request>();

        readonly HttpListener _listener = new HttpListener();
        readonly JObject _data;

        public static int Run(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: unimind-server PORT DATA.json");
                return 2;
            }
            using var server = new UniMindServer(int.Parse(args[0]), args[1]);
            Console.WriteLine($"UniMind platform on http://127.0.0.1:{args[0]}/, data {args[1]}");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        public UniMindServer(int port, string dataFile)
        {
            _data = JObject.Parse(File.ReadAllText(dataFile));
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true, Name = "unimind-server" }.Start();
        }

        public void Dispose()
        {
            _listener.Close();
        }

        void Serve()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;   // closed
                }
                var req = ctx.Request;
                string body = new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd();
                string path = req.Url.AbsolutePath.Trim('/');
                Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {req.HttpMethod} {req.Url.PathAndQuery}" + (body == "" ? "" : "\n  " + body));
                lock (Received)
                {
                    Received.Add(new Request(req.HttpMethod, path, req.Url.Query, body));
                }

                int status = 200;
                JToken answer;
                try
                {
                    answer = Answer(req.HttpMethod, path, req.QueryString, body == "" ? null : JToken.Parse(body), ref status);
                }
                catch (JsonException ex)
                {
                    status = 400;
                    answer = ex.Message;
                }
                if (status != 200)
                {
                    Console.WriteLine($"  -> {status} {answer}");
                }
                byte[] bytes = Encoding.UTF8.GetBytes(new JObject { ["code"] = status, ["message"] = answer }.ToString(Formatting.None));
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = "application/json;charset=UTF-8";
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
        }

        JToken Answer(string method, string path, System.Collections.Specialized.NameValueCollection query, JToken body, ref int status)
        {
            var stations = (JArray)_data["stations"];
            var devices = (JArray)_data["devices"];
            var indexes = (JArray)_data["indexes"];
            if (method == "GET" && path == StationUrl)
            {
                return stations;
            }
            if (method == "GET" && path == DeviceUrl)
            {
                return new JArray(devices.Where(d => (string)d["stationCode"] == query["stationCode"]));
            }
            if (method == "GET" && path == IndexUrl)
            {
                return new JArray(indexes.Where(i => (string)i["stationCode"] == query["stationCode"] && (string)i["deviceCode"] == query["deviceCode"]));
            }
            if (method == "POST" && path == RecordAddUrl && body is JArray records)
            {
                // 记录的fullCode为 站点-设备-指标 的编码
                var unknown = records.Select(r => (string)r["fullCode"])
                    .Where(c => !indexes.Any(i => $"{i["stationCode"]}-{i["deviceCode"]}-{i["code"]}" == c)).ToList();
                if (unknown.Count > 0)
                {
                    status = 400;
                    return "unknown index " + string.Join(",", unknown);
                }
                return $"{records.Count} records added";
            }
            if (method == "POST" && path == EventAddUrl && body is JObject evt)
            {
                return "event " + evt["code"] + " added";
            }
            if (method == "POST" && path == VersionUrl && body is JArray versions)
            {
                return $"{versions.Count} versions added";
            }
            if (method == "PUT" && path == DeviceStateUrl + "/batchChangeStatus" && body is JArray states)
            {
                var unknown = states.Select(s => (string)s["fullCode"]).Where(c => !devices.Any(d => (string)d["fullCode"] == c)).ToList();
                if (unknown.Count > 0)
                {
                    status = 400;
                    return "unknown device " + string.Join(",", unknown);
                }
                return $"{states.Count} device states changed";
            }
            if (method == "PUT" && path.StartsWith(StationStateUrl + "/") && body is JObject loc)
            {
                string code = path.Substring(StationStateUrl.Length + 1);
                if (!stations.Any(s => (string)s["code"] == code))
                {
                    status = 404;
                    return "unknown station " + code;
                }
                return $"station {code} at {loc["longitude"]},{loc["latitude"]}";
            }
            status = 404;
            return "no such call";
        }
    }
}
