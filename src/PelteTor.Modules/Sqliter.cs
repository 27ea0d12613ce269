/*
 * Reads the workstation's SQLite database. Init builds the connection string and creates missing
 * tables. Every query goes through Query, which opens its own connection, binds arguments as @p0,
 * @p1 and so on in order, and copies all rows into a DataTable of untyped columns. Scalar takes
 * the first cell, and the public methods build on these two for result dates, result pages, hourly
 * averages, state rows and unit factors. DateTime arguments are formatted as "yyyy-MM-dd
 * HH:mm:ss", whose text order equals time order.
 */
using System.Data;
using Microsoft.Data.Sqlite;

namespace PelteTor.Modules
{
    /// <summary>
    /// 工作站数据库（SQLite）的查询。工作站写入，ProComm只读。
    /// </summary>
    public class Sqliter
    {
        /// <summary>
        /// State表的一行。
        /// </summary>
        public class StateData
        {
            /// <summary>
            /// -1 until filled from a State row.
            /// </summary>
            public int StateId = -1;
            public string StateText = "";
            public DateTime Date;
        }

        /// <summary>
        /// 建表语句，Result的列顺序即结果表的列号。
        /// </summary>
        public const string Schema =
            "CREATE TABLE IF NOT EXISTS Result (Id INTEGER PRIMARY KEY AUTOINCREMENT, InsertDate TEXT, SampleName TEXT, SampleType TEXT, BOTime TEXT, Method TEXT, DataName TEXT, Channel TEXT, RT REAL, Area REAL, Con REAL, Height REAL, PeakType TEXT, NormCon REAL, Unit TEXT, UnitFactor REAL, EndRampId INTEGER, Flag INTEGER, DataPath TEXT);" +
            "CREATE TABLE IF NOT EXISTS State (Name TEXT PRIMARY KEY, StateId INTEGER, StateText TEXT, Date TEXT);" +
            "CREATE TABLE IF NOT EXISTS UnitFactor (Name TEXT, Unit TEXT, Factor REAL, PRIMARY KEY (Name, Unit));";

        /// <summary>
        /// Result columns in schema order, so every record query returns the same column positions;
        /// GetAvgHourRecord depends on the exact text " Con," here.
        /// </summary>
        const string Columns = "Id, InsertDate, SampleName, SampleType, BOTime, Method, DataName, Channel, RT, Area, Con, Height, PeakType, NormCon, Unit, UnitFactor, EndRampId, Flag, DataPath";
        const string TimeFormat = "yyyy-MM-dd HH:mm:ss";

        static Sqliter _self = null;
        string _connStr = "";

        Sqliter()
        {
        }

        public static Sqliter GetInstance()
        {
            if (_self == null)
            {
                _self = new Sqliter();
            }
            return _self;
        }

        /// <summary>
        /// 打开数据库文件，没有的表就建立。
        /// </summary>
        public bool Init(string dbFile)
        {
            string dir = Path.GetDirectoryName(dbFile);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
            // Pooling is off, so each Query's connection really closes when disposed and no handle
            // on the file stays open between calls.
            _connStr = new SqliteConnectionStringBuilder { DataSource = dbFile, Pooling = false }.ToString();
            // Runs the three CREATE statements through Query; a failure throws out of Init,
            // otherwise it returns true.
            Query(Schema);
            return true;
        }

        DataTable Query(string sql, params object[] args)
        {
            using (var conn = new SqliteConnection(_connStr))
            {
                conn.Open();
                var cmd = conn.CreateCommand();
                cmd.CommandText = sql;
                for (int i = 0; i < args.Length; i++)
                {
                    // The i-th argument binds to @p{i}, and null is sent as SQL NULL.
                    cmd.Parameters.AddWithValue("@p" + i, args[i] ?? DBNull.Value);
                }
                var dt = new DataTable("Result");
                using (var reader = cmd.ExecuteReader())
                {
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        // Columns are typed object so any SQLite value fits; callers convert
                        // values themselves, e.g. with AConvert.
                        dt.Columns.Add(reader.GetName(i), typeof(object));
                    }
                    var values = new object[reader.FieldCount];
                    while (reader.Read())
                    {
                        // GetValues fills the shared array and Rows.Add stores its values, so one
                        // array serves every row.
                        reader.GetValues(values);
                        dt.Rows.Add(values);
                    }
                }
                return dt;
            }
        }

        string Scalar(string sql, params object[] args)
        {
            var dt = Query(sql, args);
            // Null for no rows or a SQL NULL; MAX over no matching rows yields one NULL row and
            // lands here too.
            if (dt.Rows.Count == 0 || dt.Rows[0][0] is DBNull)
            {
                return null;
            }
            return dt.Rows[0][0].ToString();
        }

        public string GetLastInsertDate()
        {
            // An empty table gives "" rather than null.
            return Scalar("SELECT MAX(InsertDate) FROM Result") ?? "";
        }

        public string GetLaterInsertDate(string insertDate)
        {
            // Returns the largest InsertDate after the given one, not the next: with stored "a",
            // "b", "c" and input "a" it returns "c". A null input is compared as "".
            return Scalar("SELECT MAX(InsertDate) FROM Result WHERE InsertDate > @p0", insertDate ?? "") ?? "";
        }

        public string GetResultDateFromInsertDate(string insertDate)
        {
            // Null when no row has that InsertDate; with several, LIMIT 1 returns whichever SQLite
            // yields first.
            return Scalar("SELECT BOTime FROM Result WHERE InsertDate = @p0 LIMIT 1", insertDate);
        }

        public string GetLastResultDate(string channel = "")
        {
            if (string.IsNullOrEmpty(channel))
            {
                return Scalar("SELECT MAX(BOTime) FROM Result");
            }
            return GetLastResultDateFromChannel(channel);
        }

        public string GetLastResultDateFromChannel(string channel)
        {
            return Scalar("SELECT MAX(BOTime) FROM Result WHERE Channel = @p0", channel);
        }

        public List<string> GetChannelsFromDateRange(string start, string end)
        {
            // BETWEEN includes both ends, and the bounds are compared as text.
            var dt = Query("SELECT DISTINCT Channel FROM Result WHERE BOTime BETWEEN @p0 AND @p1", start, end);
            return dt.Rows.Cast<DataRow>().Select(r => r[0].ToString()).ToList();
        }

        /// <summary>
        /// 结果时间在[date1, date2]内的行，按结果时间和Id排序。
        /// </summary>
        public DataTable GetRecord(DateTime date1, DateTime date2, int start, int count, bool isDesc = false, string channel = "")
        {
            string order = isDesc ? "DESC" : "ASC";
            // An empty channel makes @p2 = '' true and returns all channels. Sorting by BOTime
            // then Id keeps pages stable; start 20 and count 10 give rows 21 to 30.
            return Query("SELECT " + Columns + " FROM Result WHERE BOTime BETWEEN @p0 AND @p1 AND (@p2 = '' OR Channel = @p2) ORDER BY BOTime " + order + ", Id " + order + " LIMIT @p3 OFFSET @p4",
                date1.ToString(TimeFormat), date2.ToString(TimeFormat), channel ?? "", count, start);
        }

        /// <summary>
        /// 时间段内每个化合物一行，浓度列为平均值，其余列取该化合物最新的一行。
        /// </summary>
        public DataTable GetAvgHourRecord(DateTime date1, DateTime date2, int start, int count)
        {
            // Replaces the Con column with a correlated average over the same DataName and period;
            // " Con," matches only Con, since NormCon has no space before "Con".
            string cols = Columns.Replace(" Con,", " (SELECT AVG(a.Con) FROM Result a WHERE a.DataName = r.DataName AND a.BOTime BETWEEN @p0 AND @p1) AS Con,");
            // A row is kept only if it is the newest of its DataName in the period, by latest
            // BOTime and then highest Id. Three rows for one compound with Con 1, 2 and 3 give one
            // row whose Con is 2 and whose other columns come from the newest.
            return Query("SELECT " + cols + " FROM Result r WHERE r.Id = (SELECT b.Id FROM Result b WHERE b.DataName = r.DataName AND b.BOTime BETWEEN @p0 AND @p1 ORDER BY b.BOTime DESC, b.Id DESC LIMIT 1) ORDER BY BOTime, Id LIMIT @p2 OFFSET @p3",
                date1.ToString(TimeFormat), date2.ToString(TimeFormat), count, start);
        }

        public DataTable GetLastRecordFromCpd(string cpdName)
        {
            // An empty DataTable when the compound has no rows.
            return Query("SELECT " + Columns + " FROM Result WHERE DataName = @p0 ORDER BY BOTime DESC, Id DESC LIMIT 1", cpdName);
        }

        public StateData GetStateData(string name)
        {
            var dt = Query("SELECT StateId, StateText, Date FROM State WHERE Name = @p0", name);
            if (dt.Rows.Count == 0)
            {
                return null;
            }
            var row = dt.Rows[0];
            // An unparsable Date leaves DateTime.MinValue instead of failing.
            DateTime.TryParse(row[2].ToString(), out DateTime date);
            return new StateData { StateId = Common.AConvert.ToInt32(row[0]), StateText = row[1].ToString(), Date = date };
        }

        public double GetUnitFactor(string name, string unit)
        {
            return Common.AConvert.ToDouble(Scalar("SELECT Factor FROM UnitFactor WHERE Name = @p0 AND Unit = @p1", name, unit));
        }
    }
}
