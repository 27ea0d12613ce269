using System.Net;
using System.Net.Sockets;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json.Linq;
using PelteTor.Common;
using PelteTor.Communication;
using PelteTor.Modules;
using StandIns;
using Xunit;

namespace ProComm.Tests
{
    public class UniMindTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own directory for config,
        /// data.json and database.
        /// </summary>
        readonly string _dir = Path.Combine(Path.GetTempPath(), "unimind_" + Guid.NewGuid().ToString("N"));
        UniMindServer _server;

        // 站点ST1、设备GC1，指标C01..C21（名称c1..c21，别名alias1..alias21）和状态指标“柱温”
        static string Data()
        {
            var idx = new JArray(Enumerable.Range(1, 21).Select(i => new JObject
            { ["stationCode"] = "ST1", ["deviceCode"] = "GC1", ["code"] = $"C{i:00}", ["name"] = $"c{i}", ["nameAlias"] = $"alias{i}", ["fullCode"] = $"ST1-GC1-C{i:00}" }));
            idx.Add(new JObject { ["stationCode"] = "ST1", ["deviceCode"] = "GC1", ["code"] = "T", ["name"] = "柱温", ["nameAlias"] = "", ["fullCode"] = "ST1-GC1-T" });
            // ST2 is listed before ST1, so the lookup has to match the configured code rather than
            // take the first station.
            return new JObject
            {
                ["stations"] = new JArray(new JObject { ["code"] = "ST2", ["name"] = "二站" }, new JObject { ["code"] = "ST1", ["name"] = "一站" }),
                ["devices"] = new JArray(new JObject { ["stationCode"] = "ST1", ["code"] = "GC1", ["name"] = "P5100", ["fullCode"] = "ST1-GC1" }),
                ["indexes"] = idx,
            }.ToString();
        }

        string Db => _dir + "/P5100DB.db";

        // 启动平台替身，按程序的顺序初始化UniMindComm和UniMindI；查站点成功后清空已收请求
        UniMindI Start(string station = "ST1", bool updateLoc = false, bool lookUp = true)
        {
            Directory.CreateDirectory(_dir);
            File.WriteAllText(_dir + "/data.json", Data());
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            _server = new UniMindServer(port, _dir + "/data.json");
            mConfig.XmlWrite(_dir + "/usr.xml", new UniMindCommUsrCfg { Port = port, StationCode = station, DevCode = "GC1", UpdateLoc = updateLoc });
            Assert.True(UniMindComm.GetInstance().Init("", _dir + "/usr.xml"));
            var uni = UniMindI.GetInstance();
            uni.Init();
            Sqliter.GetInstance().Init(Db);
            if (lookUp)
            {
                Assert.True(uni.UpdateStationInfo());
                // Clearing here leaves only the requests made by the test itself in Received.
                _server.Received.Clear();
            }
            return uni;
        }

        void Sql(string sql, params object[] args)
        {
            // Pooling is off so closing the connection releases the database file.
            using var conn = new SqliteConnection("Data Source=" + Db + ";Pooling=False");
            conn.Open();
            var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            for (int i = 0; i < args.Length; i++)
            {
                cmd.Parameters.AddWithValue("@p" + i, args[i]);
            }
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// The four values are name, id, text and time, with the time written as yyyy-MM-dd
        /// HH:mm:ss.
        /// </summary>
        void State(string name, int id, string text, DateTime date) =>
            Sql("INSERT OR REPLACE INTO State VALUES (@p0, @p1, @p2, @p3)", name, id, text, date.ToString("yyyy-MM-dd HH:mm:ss"));

        public void Dispose()
        {
            _server?.Dispose();
            HJ212Tests.DeleteDir(_dir);
        }

        [Fact]
        public void StationDeviceAndIndexesLookedUp()
        {
            var uni = Start(lookUp: false);

            Assert.True(uni.UpdateStationInfo());

            Assert.Equal("一站", uni.LocStation.name);
            Assert.Equal("ST1-GC1", uni.Device.fullCode);
            // 22 is the 21 C indexes plus the state index T.
            Assert.Equal(22, uni.Device.Indexes.Count);
            // The three GETs come in this order, each narrowed by the codes of the one before.
            Assert.Equal(new[]
            {
                "GET " + UniMindServer.StationUrl,
                "GET " + UniMindServer.DeviceUrl + "?stationCode=ST1",
                "GET " + UniMindServer.IndexUrl + "?deviceCode=GC1&stationCode=ST1",
            }, _server.Received.Select(r => r.Method + " " + r.Path + r.Query));
        }

        [Fact]
        public void UnknownStationCodeRefused()
        {
            var uni = Start("ST9", lookUp: false);

            Assert.False(uni.UpdateStationInfo());
            // ST9 is not in the station list, so the lookup stops after the first request.
            Assert.Equal(UniMindServer.StationUrl, Assert.Single(_server.Received).Path);
        }

        [Fact]
        public void NewResultPostsEventAndRecordsInBatchesOf20()
        {
            var uni = Start();
            // Besides sample S1, the arguments carry an entry with an empty name and one named
            // other that matches no index. c1..c10 are given by name and 11..21 by alias. The 22
            // records expected are the 21 indexes plus T, so neither extra entry is sent.
            var args = new List<string> { Db, _dir + "/run", "S1", "=5", "other=7" };
            args.AddRange(Enumerable.Range(1, 21).Select(i => (i <= 10 ? $"c{i}" : $"alias{i}") + $"={i}"));
            Workstation.Run(args.ToArray());
            // Sqliter is shared, so it is pointed at Db again before DataRefresh reads the new
            // result.
            Sqliter.GetInstance().Init(Db);
            // State id 3 and text 80.5 are expected back as recordStatus and reviewedValue of the
            // T record.
            State("柱温", 3, "80.5", DateTime.Now);

            Assert.True(uni.DataRefresh());

            var got = _server.Received;
            Assert.Equal(new[] { UniMindServer.EventAddUrl, UniMindServer.RecordAddUrl, UniMindServer.RecordAddUrl }, got.Select(r => r.Path));
            var evt = JObject.Parse(got[0].Body);
            string time = Sqliter.GetInstance().GetLastResultDate();
            // The event code is station-device- plus the last result time as yyyyMMddHHmmss, then
            // +08:00. Every record carries it as eventCode.
            Assert.Equal("ST1-GC1-" + Convert.ToDateTime(time).ToString("yyyyMMddHHmmss") + "+08:00", (string)evt["code"]);
            Assert.Equal("ST1", (string)evt["stationCode"]);
            Assert.Equal("GC1", (string)evt["deviceCode"]);

            var batch1 = JArray.Parse(got[1].Body);
            var batch2 = JArray.Parse(got[2].Body);
            Assert.Equal(20, batch1.Count);
            // The 22 records go out as a batch of 20, then 2.
            Assert.Equal(2, batch2.Count);
            var records = batch1.Concat(batch2).ToList();
            Assert.All(records, r => Assert.Equal(evt["code"], r["eventCode"]));
            var byAlias = records.Single(r => (string)r["fullCode"] == "ST1-GC1-C15");
            // A value given as alias15 is sent under its index's name c15, and recordStr1 holds
            // 15000 for the value 15.
            Assert.Equal("c15", (string)byAlias["name"]);
            Assert.Equal("15", (string)byAlias["reviewedValue"]);
            Assert.Equal("15000", (string)byAlias["recordStr1"]);
            var state = records.Single(r => (string)r["fullCode"] == "ST1-GC1-T");
            Assert.Equal("80.5", (string)state["reviewedValue"]);
            Assert.Equal(3, (int)state["recordStatus"]);

            // 没有新结果：不再上传
            _server.Received.Clear();
            Assert.True(uni.DataRefresh());
            Assert.Empty(_server.Received);
        }

        [Fact]
        public void ResultSentAgainAfterPlatformWasDown()
        {
            var uni = Start();
            Workstation.Run(new[] { Db, _dir + "/run", "S1", "c1=1" });
            Sqliter.GetInstance().Init(Db);
            _server.Dispose();

            // With the server gone the refresh fails, and the same result is expected once a new
            // server listens on the configured port.
            Assert.False(uni.DataRefresh());

            _server = new UniMindServer(UniMindComm.GetInstance().UsrCfg.Port, _dir + "/data.json");
            Assert.True(uni.DataRefresh());
            // Only one record batch here: a single value and no State rows.
            Assert.Equal(new[] { UniMindServer.EventAddUrl, UniMindServer.RecordAddUrl }, _server.Received.Select(r => r.Path));
        }

        [Fact]
        public void StationLocationSentWithUpdateLoc()
        {
            var uni = Start(updateLoc: true);
            Workstation.Run(new[] { Db, _dir + "/run", "S1", "c1=1" });
            State("longitude", 0, "113.25", DateTime.Now);
            State("latitude", 0, "23.125", DateTime.Now);

            Assert.True(uni.StatusRefresh());

            // With UpdateLoc set, the longitude and latitude State texts go out as numbers in a
            // PUT to the station's own URL.
            var loc = _server.Received.Single(r => r.Path == UniMindServer.StationStateUrl + "/ST1");
            Assert.Equal("PUT", loc.Method);
            Assert.Equal(113.25, (double)JObject.Parse(loc.Body)["longitude"]);
            Assert.Equal(23.125, (double)JObject.Parse(loc.Body)["latitude"]);
        }

        /// <summary>
        /// From the rows: no SysCtrl entry, one more than two hours old, or SysCtrl 1 gives
        /// MAINTAIN, and SysCtrl 2 gives ERROR, even with RunState 1. Only with a fresh SysCtrl 0
        /// does RunState 2, 0 or 1 give WARNING, STANDBY or RUNNING.
        /// </summary>
        [Theory]
        [InlineData(-1, 0, 1, UniDevState.MAINTAIN)]   // 没有SysCtrl
        [InlineData(0, -3, 1, UniDevState.MAINTAIN)]   // SysCtrl超过2小时未更新
        [InlineData(1, 0, 1, UniDevState.MAINTAIN)]
        [InlineData(2, 0, 1, UniDevState.ERROR)]
        [InlineData(0, 0, 2, UniDevState.WARNING)]
        [InlineData(0, 0, 0, UniDevState.STANDBY)]
        [InlineData(0, 0, 1, UniDevState.RUNNING)]
        public void DeviceStatusRules(int sysCtrl, int hours, int runState, UniDevState expected)
        {
            var uni = Start();
            // A sysCtrl of -1 means no SysCtrl row is written.
            if (sysCtrl >= 0)
            {
                State("SysCtrl", sysCtrl, "", DateTime.Now.AddHours(hours));
            }
            State("RunState", runState, "", DateTime.Now);

            Assert.True(uni.StatusRefresh());

            var put = Assert.Single(_server.Received);
            // Status goes out as one PUT to batchChangeStatus, with a one-element array for this
            // device.
            Assert.Equal("PUT " + UniMindServer.DeviceStateUrl + "/batchChangeStatus", put.Method + " " + put.Path);
            var st = Assert.Single(JArray.Parse(put.Body));
            Assert.Equal("ST1-GC1", (string)st["fullCode"]);
            Assert.Equal((int)expected, (int)st["status"]);
        }

        [Fact]
        public void UploadVersionsPostsTheList()
        {
            var uni = Start(lookUp: false);

            // No station lookup is needed. Two default versions become a two-element array in one
            // POST.
            Assert.True(uni.UploadVersions(new List<UniMVersion> { new UniMVersion(), new UniMVersion() }));

            var post = Assert.Single(_server.Received);
            Assert.Equal("POST " + UniMindServer.VersionUrl, post.Method + " " + post.Path);
            Assert.Equal(2, JArray.Parse(post.Body).Count);
        }
    }
}
