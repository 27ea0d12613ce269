using Microsoft.Data.Sqlite;
using PelteTor.Common;
using PelteTor.Communication;
using PelteTor.Modules;
using StandIns;
using Xunit;
using static PelteTor.Communication.ProHJ212;

namespace ProComm.Tests
{
    /// <summary>
    /// ProHJ212 against the hj212-server (and modbus-tcp) stand-ins. Each test writes the settings file that
    /// Init reads and puts the shipped one back afterwards; each uses its own ProHJ212, so the background
    /// threads of an earlier test keep to that test's closed ports and folders.
    /// </summary>
    public class HJ212Tests : IDisposable
    {
        /// <summary>
        /// All tests write this one shipped file; xUnit builds a new instance per test, so _shipped
        /// is read before each test changes it.
        /// </summary>
        static readonly string CfgFile = mConfig.GetRootPath() + "/UsrCfg/ProComm_HJ212UsrCfg.xml";
        readonly byte[] _shipped = File.ReadAllBytes(CfgFile);
        readonly string _dir = Path.Combine(Path.GetTempPath(), "hj212_" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            File.WriteAllBytes(CfgFile, _shipped);
            DeleteDir(_dir);
        }

        /// <summary>The refresh threads of earlier tests go on reading the database, and may create it again while its folder is deleted.</summary>
        internal static void DeleteDir(string dir)
        {
            // i counts every pass. Up to 20 IOExceptions are swallowed with a 100 ms pause, and
            // the 21st escapes because the filter fails. The loop also repeats if a thread
            // recreates the folder after a delete.
            for (int i = 0; Directory.Exists(dir); i++)
            {
                try { Directory.Delete(dir, true); }
                catch (IOException) when (i < 20) { Thread.Sleep(100); }
            }
        }

        /// <summary>One analysis stored by the workstation stand-in; the database is opened as the start does.</summary>
        string Analysis(params string[] peaks)
        {
            string db = _dir + "/P5100DB.db";
            // Workstation.Run creates the folders and database itself; Sqliter is opened only
            // after the rows are stored.
            Assert.Equal(0, Workstation.Run(new[] { db, _dir + "/run1", "S1" }.Concat(peaks).ToArray()));
            Sqliter.GetInstance().Init(db);
            return db;
        }

        static void Exec(string db, string sql)
        {
            // Pooling=False lets no pooled connection keep the database file open after the using
            // ends.
            using var conn = new SqliteConnection("Data Source=" + db + ";Pooling=False");
            conn.Open();
            var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Two items map Benzene and Toluene to their codes; an empty CheckDataPath leaves the
        /// reviewed-file scan off in these tests.
        /// </summary>
        static ProHJ212Cfg Cfg(int port) => new ProHJ212Cfg
        {
            ServerCfg = new HJ212ServerCfg { IP = "127.0.0.1", Port = port, MN = "MN0001", Password = "pw1" },
            Items = { new HJ212Item { Name = "Benzene", Code = "a25002" }, new HJ212Item { Name = "Toluene", Code = "a25003" } },
            CheckDataPath = "",
        };

        static ProHJ212 Start(ProHJ212Cfg cfg, bool run = true)
        {
            // Init reads CfgFile, so the settings must be written before the new ProHJ212 is made.
            Assert.True(mConfig.XmlWrite(CfgFile, cfg));
            var hj = new ProHJ212();
            Assert.True(hj.Init());
            if (run)
            {
                hj.Run();
            }
            return hj;
        }

        /// <summary>The packets with this CN the platform has taken (valid length and CRC), once there are count.</summary>
        static List<string> Wait(Hj212Server platform, string cn, int count = 1)
        {
            // 300 tries of 100 ms give up after about 30 seconds. Matching ";CN=xxxx;" with both
            // semicolons keeps a CN from matching inside other fields.
            for (int i = 0; i < 300; i++)
            {
                List<string> got;
                lock (platform.Received) got = platform.Received.Where(p => p.Contains(";CN=" + cn + ";")).ToList();
                if (got.Count >= count)
                {
                    // Bad is checked only once enough packets have arrived; any packet with a
                    // wrong length or CRC fails the test.
                    Assert.Equal(0, platform.Bad);
                    return got;
                }
                Thread.Sleep(100);
            }
            throw new Xunit.Sdk.XunitException($"no {count} packet(s) CN={cn}; got: " + string.Join("\n", platform.Received));
        }

        [Fact]
        public void RealtimeHourAndDayDataGoToPlatformAndOtherServer()
        {
            string db = Analysis("Benzene=1.25", "Toluene=2.5");
            // 小时均值取[dt-1.5h, now-0.5h]，日数据取前一天：把这次分析放到前一天
            Exec(db, "UPDATE Result SET BOTime = datetime(BOTime, '-1 day')");
            // Port 0 lets the system pick a free port, and the settings use the Port the server
            // reports.
            using var platform = new Hj212Server(0);
            using var other = new Hj212Server(0);
            var cfg = Cfg(platform.Port);
            cfg.SendDayData = true;
            cfg.OtherServers.Add(new HJ212ServerCfg { IP = "127.0.0.1", Port = other.Port, MN = "MN0002", Password = "pw2" });
            Start(cfg);

            // The realtime packet carries the platform's own PW and MN, a 14-digit time and each
            // item's Rtd with flag N.
            Assert.Matches(";PW=pw1;MN=MN0001;Flag=5;CP=&&DataTime=\\d{14};a25002-Rtd=1.25,a25002-Flag=N;a25003-Rtd=2.5,a25003-Flag=N&&", Wait(platform, "2011")[0]);
            Assert.Contains("a25002-Avg=1.25,a25002-Flag=N;a25003-Avg=2.5,a25003-Flag=N&&", Wait(platform, "2061")[0]);
            Assert.Contains("a25002-Avg=1.25,a25002-Flag=N", Wait(platform, "2031")[0]);
            // The other server's packets carry its own PW and MN, not the platform's.
            Assert.Contains(";PW=pw2;MN=MN0002;", Wait(other, "3019")[0]);
            Assert.Contains(";PW=pw2;MN=MN0002;", Wait(other, "2011")[0]);
            Assert.Contains("a25003-Avg=2.5", Wait(other, "2061")[0]);
            Assert.Contains(";PW=pw2;MN=MN0002;", Wait(other, "2031")[0]);
        }

        [Fact]
        public void KeptConnectionAndNoRepeatStillReachOtherServer()
        {
            Analysis("Benzene=1.25", "Toluene=2.5");
            using var platform = new Hj212Server(0);
            using var other = new Hj212Server(0);
            var cfg = Cfg(platform.Port);
            cfg.KeepConnect = true;
            cfg.UnRepeat = true;
            cfg.OtherServers.Add(new HJ212ServerCfg { IP = "127.0.0.1", Port = other.Port, MN = "MN0002", Password = "pw2" });
            Start(cfg);

            // KeepConnect and UnRepeat still let the other server get realtime and hourly data.
            Assert.Contains(";PW=pw2;MN=MN0002;", Wait(other, "2011")[0]);
            Assert.Contains(";PW=pw2;MN=MN0002;", Wait(other, "2061")[0]);
            // No packet with the other server's MN may reach the platform.
            lock (platform.Received) Assert.DoesNotContain(platform.Received, p => p.Contains("MN=MN0002"));
        }

        [Fact]
        public void RefreshGoesOnAfterDayDataFails()
        {
            string db = Analysis("Benzene=1.25");
            using var platform = new Hj212Server(0);
            var cfg = Cfg(platform.Port);
            cfg.SendDayData = true;
            Start(cfg);
            Exec(db, "ALTER TABLE Result RENAME TO Result0"); // 刷新线程2秒后第一次读库：日数据出错
            // Reads fail for these 5 seconds; once the table name is restored, a realtime packet
            // still arrives, so the refresh thread survived the failure.
            Thread.Sleep(5000);
            Exec(db, "ALTER TABLE Result0 RENAME TO Result");

            Assert.Contains("a25002-Rtd=1.25,a25002-Flag=N", Wait(platform, "2011")[0]);
        }

        [Fact]
        public void PlatformAskedHoursAreAnsweredAndSentAgain()
        {
            Analysis("Benzene=1.25", "Toluene=2.5");
            using var platform = new Hj212Server(0);
            var cfg = Cfg(platform.Port);
            cfg.KeepConnect = true;
            Start(cfg);
            Wait(platform, "2061");

            var h = Convert.ToDateTime(Sqliter.GetInstance().GetLastResultDate());
            // h is the start of the hour of the last result.
            h = h.Date.AddHours(h.Hour);
            platform.Request($"CN=2061;BeginTime={h:yyyyMMddHHmmss};EndTime={h.AddHours(1):yyyyMMddHHmmss}");

            // The request is answered first with 9011 QnRtn=1 and finally with 9012 ExeRtn=1.
            Assert.Contains("CP=&&QnRtn=1&&", Wait(platform, "9011")[0]);
            Assert.Contains("CP=&&ExeRtn=1&&", Wait(platform, "9012")[0]);
            List<string> sent;
            lock (platform.Received)
            {
                var r = platform.Received;
                int a = r.FindIndex(p => p.Contains(";CN=9011;")), b = r.FindIndex(p => p.Contains(";CN=9012;"));
                // Only 2061 packets strictly between those two answers are counted, which keeps
                // out the hourly sends made before the request.
                sent = r.Skip(a + 1).Take(b - a - 1).Where(p => p.Contains(";CN=2061;")).ToList();
            }
            // BeginTime and EndTime both count, so the range h to h+1 gives two packets, and only
            // the one for h+1 carries the averages.
            Assert.Equal(2, sent.Count);
            Assert.Contains($"DataTime={h:yyyyMMddHHmmss};", sent[0]);
            Assert.Contains($"DataTime={h.AddHours(1):yyyyMMddHHmmss};a25002-Avg=1.25,a25002-Flag=N;a25003-Avg=2.5,a25003-Flag=N&&", sent[1]);
        }

        [Fact]
        public void ReviewedFileIsSentAndMoved()
        {
            using var platform = new Hj212Server(0);
            using var other = new Hj212Server(0);
            var cfg = Cfg(platform.Port);
            cfg.OtherServers.Add(new HJ212ServerCfg { IP = "127.0.0.1", Port = other.Port, MN = "MN0002", Password = "pw2" });
            cfg.CheckDataPath = _dir + "/checked";
            cfg.FileScanPeriod = 1;
            Directory.CreateDirectory(cfg.CheckDataPath);
            // The GUID keeps the file name unique, since the file ends up in SendedFile under the
            // root folder, which is shared by all tests.
            string file = cfg.CheckDataPath + "/reviewed_" + Guid.NewGuid().ToString("N") + ".txt";
            File.WriteAllLines(file, new[] {
                "1\t2026-08-01 10:00:00\t6\tS1\tBenzene=1.5\tToluene=2.25",
                "2\t2026-08-01 11:00:00\t2\tS1\tBenzene=1.75" });
            Start(cfg, run: false);

            var sent = Wait(platform, "2082", 2);
            // As the asserts show, the line with 6 gives flag N and the line with 2 flag C; a line
            // with only Benzene sends only a25002.
            Assert.Contains("MN=MN0001;Flag=5;CP=&&DataTime=20260801100000;a25002-Avg=1.5,a25002-Flag=N;a25003-Avg=2.25,a25003-Flag=N&&", sent[0]);
            Assert.Contains("DataTime=20260801110000;a25002-Avg=1.75,a25002-Flag=C&&", sent[1]);
            // The other server gets the same reviewed data under its own PW and MN.
            Assert.Contains(";PW=pw2;MN=MN0002;Flag=5;CP=&&DataTime=20260801110000;a25002-Avg=1.75,a25002-Flag=C&&", Wait(other, "2082", 2)[1]);
            string moved = mConfig.GetRootPath() + "/SendedFile/" + Path.GetFileName(file);
            // The move happens on the scan thread, so this polls for up to 10 seconds.
            for (int i = 0; i < 100 && !File.Exists(moved); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(File.Exists(moved));
            Assert.False(File.Exists(file));
            // The moved file is deleted so it does not stay in the shared root folder.
            File.Delete(moved);
        }

        [Fact]
        public void ModbusValuesReachThePacket()
        {
            Analysis("Benzene=1.25");
            using var platform = new Hj212Server(0);
            // The item's addresses 0, 4 and 10 line up with the entries 1:0, 1:4 and 1:10, giving
            // Rtd 12.5, Avg 3.25 and flag value 0.
            using var slave = new ModbusTcp(0, new[] { "1:0=12.5", "1:2=1", "1:4=3.25", "1:10=0" });
            var cfg = Cfg(platform.Port);
            cfg.ModbusEnable = true;
            cfg.ModbusPort = slave.Port;
            cfg.Items.Add(new HJ212Item { Name = "NMHC", Code = "a24088", FromModbus = true, AddrValue = 0, AddrAvgValue = 4, AddrFlag = 10 });
            Start(cfg);

            // Toluene is not in this analysis, yet it is still sent as 0 with flag N. The Modbus
            // item comes after the database items, in the order of Items.
            Assert.Contains("a25002-Rtd=1.25,a25002-Flag=N;a25003-Rtd=0,a25003-Flag=N;a24088-Rtd=12.5,a24088-Flag=N&&", Wait(platform, "2011")[0]);
            Assert.Contains("a24088-Avg=3.25,a24088-Flag=N&&", Wait(platform, "2061")[0]);
        }

        [Fact]
        public void SaveCfgIsReadBackByInit()
        {
            var hj = new ProHJ212();
            Assert.True(hj.Init());
            // The shipped file has three items, so the one added here is Items[3].
            Assert.Equal(3, hj.Cfg.Items.Count); // the shipped settings
            hj.Cfg.ServerCfg.Port = 6299;
            hj.Cfg.Items.Add(new HJ212Item { Name = "NMHC", Code = "a24088", FromModbus = true, AddrValue = 20 });
            Assert.True(hj.SaveCfg());

            var back = new ProHJ212();
            back.Init();
            Assert.Equal(6299, back.Cfg.ServerCfg.Port);
            // The MN was not changed, yet it comes back from the file, so SaveCfg writes the whole
            // settings object.
            Assert.Equal("P5100HJ212000001", back.Cfg.ServerCfg.MN);
            Assert.Equal(20, back.Cfg.Items[3].AddrValue);
            Assert.True(back.Cfg.Items[3].FromModbus);
        }

        [Fact]
        public void DeserializePackageSplitsHeaderAndCp()
        {
            // The length 0116 is parsed as 116, the last four characters before CRLF are the CRC,
            // and the CP part is split at ';' into its fields.
            var msg = DeserializePackage("##0116QN=20260801100000123;ST=22;CN=2061;PW=123456;MN=MN0001;Flag=5;CP=&&BeginTime=20260801100000;EndTime=20260801110000&&8201\r\n");
            Assert.Equal(("20260801100000123", "22", "2061", "123456", "MN0001", "5"), (msg.QN, msg.ST, msg.CN, msg.PW, msg.MN, msg.Flag));
            Assert.Equal(116, msg.Length);
            Assert.Equal("8201", msg.CRC);
            Assert.Equal(new[] { "BeginTime=20260801100000", "EndTime=20260801110000" }, msg.CPs);
        }

        [Fact]
        public void WrongResultGivesFlagCAndRunErrorZeroesValues()
        {
            // ":1" stores Benzene with flag 1, which the packet reports as Flag=C.
            string db = Analysis("Benzene=1.25:1", "Toluene=2.5");
            using var platform = new Hj212Server(0);
            var cfg = Cfg(platform.Port);
            cfg.UpLoadPeriod = false; // 每个新结果刷新后即发送
            var hj = Start(cfg, run: false);

            // Only this call sends here, since the ProHJ212 was not run.
            hj.DataRefresh();
            Assert.Contains("a25002-Rtd=1.25,a25002-Flag=C;a25003-Rtd=2.5,a25003-Flag=N&&", Wait(platform, "2011")[0]);
            Exec(db, "UPDATE State SET StateId = 3 WHERE Name = 'RunState'"); // RUN_ERROR
            hj.DataRefresh(true);
            // After the forced refresh with the run state changed, every value is 0 and every flag
            // is N; the second realtime packet is the one checked.
            Assert.Contains("a25002-Rtd=0,a25002-Flag=N;a25003-Rtd=0,a25003-Flag=N&&", Wait(platform, "2011", 2)[1]);
        }
    }
}
