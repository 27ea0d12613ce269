// Stand-in for the chromatograph workstation: stores one analysis as the workstation does, a run folder
// (Info.xml, Method.xml, a peak list, a calibration file) and one Result row per peak, and sets the
// RunState and SysCtrl states and a mg/m3 unit factor per compound.
// Usage: workstation DB RUNDIR SAMPLE name=con[:flag] ...   (an empty name is an unnamed peak)
using Microsoft.Data.Sqlite;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Modules;

namespace StandIns
{
    public static class Workstation
    {
        public const double UnitFactor = 2;

        public static int Run(string[] args)
        {
            if (args.Length < 4)
            {
                Console.Error.WriteLine("usage: workstation DB RUNDIR SAMPLE name=con[:flag] ...");
                return 2;
            }
            string db = Path.GetFullPath(args[0]);
            string dir = Path.GetFullPath(args[1]);
            Directory.CreateDirectory(dir);
            Directory.CreateDirectory(Path.GetDirectoryName(db));
            DateTime now = DateTime.Now;
            string boTime = now.ToString("yyyy-MM-dd HH:mm:ss");

            var peaks = new IntegResult();
            var flags = new List<int>();
            for (int i = 3; i < args.Length; i++)
            {
                string[] kv = args[i].Split('=', 2);
                string[] cf = kv[1].Split(':');
                double con = double.Parse(cf[0], System.Globalization.CultureInfo.InvariantCulture);
                peaks.List.Add(new IntegPeak { name = kv[0], unit = "ppm", rawCon = con, area = con * 1000, height = con * 100, width = 0.1, apexTime = i - 2 });
                flags.Add(cf.Length > 1 ? int.Parse(cf[1]) : (int)ResultFlag.NORMAL);
            }
            double sum = peaks.List.Sum(p => p.rawCon);

            var info = new DataInfo { Time = boTime, Operator = "admin", CalibSource = dir + "/FID_Calib.xml", RawPath = dir + "/FID.raw", Method = "Method.xml" };
            info.List.Add(new DataChannel { Name = "FID", Peaks = "FID_Peaks.xml", IntegCalibs = "FID_Calib.xml", YUnit = "pA" });
            var method = new MtdValues { Name = "P5100", Path = dir + "/Method.xml", EditedTime = now.AddDays(-1).ToString("yyyy-MM-dd HH:mm:ss") };
            mConfig.XmlWrite(dir + "/Info.xml", info);
            mConfig.XmlWrite(dir + "/Method.xml", method);
            mConfig.XmlWrite(dir + "/FID_Peaks.xml", peaks);
            mConfig.XmlWrite(dir + "/FID_Calib.xml", peaks);

            using var conn = new SqliteConnection("Data Source=" + db + ";Pooling=False");
            conn.Open();
            Exec(conn, Sqliter.Schema);
            string insertDate = now.ToString("yyyy-MM-dd HH:mm:ss.fff");
            for (int i = 0; i < peaks.List.Count; i++)
            {
                var p = peaks.List[i];
                Exec(conn, "INSERT INTO Result (InsertDate, SampleName, SampleType, BOTime, Method, DataName, Channel, RT, Area, Con, Height, PeakType, NormCon, Unit, UnitFactor, EndRampId, Flag, DataPath) " +
                    "VALUES (@p0, @p1, 'Sample', @p2, 'P5100', @p3, 'FID', @p4, @p5, @p6, @p7, 'BB', @p8, 'ppm', @p9, 0, @p10, @p11)",
                    insertDate, args[2], boTime, p.name, p.apexTime, p.area, p.rawCon, p.height, sum == 0 ? 0 : p.rawCon * 100 / sum, UnitFactor, flags[i], dir);
                if (p.name != "")
                {
                    Exec(conn, "INSERT OR REPLACE INTO UnitFactor VALUES (@p0, 'mg/m3', @p1)", p.name, UnitFactor);
                }
            }
            Exec(conn, "INSERT OR REPLACE INTO State VALUES ('RunState', @p0, 'running', @p1)", (int)RUNState.rs_running, boTime);
            Exec(conn, "INSERT OR REPLACE INTO State VALUES ('SysCtrl', @p0, 'normal', @p1)", (int)DeviceState.normal, boTime);
            Console.WriteLine($"stored {peaks.List.Count} peaks of '{args[2]}' at {boTime} in {db}, run folder {dir}");
            return 0;
        }

        static void Exec(SqliteConnection conn, string sql, params object[] args)
        {
            var cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            for (int i = 0; i < args.Length; i++)
            {
                cmd.Parameters.AddWithValue("@p" + i, args[i]);
            }
            cmd.ExecuteNonQuery();
        }
    }
}
