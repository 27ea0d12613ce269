/*
 * Checks the Sqliter query helpers against small hand-made databases. Each test fills a fresh
 * temporary file with Result rows, and in one case a UnitFactor row, through its own connection.
 * It then reads them back through the shared instance that Fill returns, covering insert-date
 * lookups, time-range paging, the hourly average, and lookups on missing keys.
 */
using Microsoft.Data.Sqlite;
using PelteTor.Modules;
using Xunit;

namespace ProComm.Tests
{
    public class SqliterTests
    {
        static Sqliter Fill(params string[] sql)
        {
            // A new GUID-named file per call keeps each test's rows apart, since Sqliter is one
            // shared instance that Init points at a file.
            string file = Path.Combine(Path.GetTempPath(), "sqliter_" + Guid.NewGuid().ToString("N") + ".db");
            var db = Sqliter.GetInstance();
            db.Init(file);
            // None of the statements create tables, so they rely on Init having prepared the file.
            // Pooling is off so closing this connection releases the file.
            using var conn = new SqliteConnection("Data Source=" + file + ";Pooling=False");
            conn.Open();
            foreach (var s in sql)
            {
                var cmd = conn.CreateCommand();
                cmd.CommandText = s;
                cmd.ExecuteNonQuery();
            }
            return db;
        }

        static string Row(string insert, string bo, string name, double con) =>
            $"INSERT INTO Result (InsertDate, SampleName, BOTime, DataName, Channel, Con, Flag, DataPath) VALUES ('{insert}', 'S', '{bo}', '{name}', 'FID', {con}, 0, '/d')";

        [Fact]
        public void InsertDatesAndRecordRangeOrderOffset()
        {
            var db = Fill(
                Row("2026-01-01 10:00:01.000", "2026-01-01 10:00:00", "B", 2),
                Row("2026-01-01 10:00:01.000", "2026-01-01 10:00:00", "A", 1),
                Row("2026-01-01 11:00:01.000", "2026-01-01 11:00:00", "A", 3),
                Row("2026-01-01 12:00:01.000", "2026-01-01 12:00:00", "A", 5));

            Assert.Equal("2026-01-01 12:00:01.000", db.GetLastInsertDate());
            // The expected later date is 12:00:01, the latest one, not the next one (11:00:01).
            // With nothing later the result is an empty string.
            Assert.Equal("2026-01-01 12:00:01.000", db.GetLaterInsertDate("2026-01-01 10:00:01.000"));
            Assert.Equal("", db.GetLaterInsertDate("2026-01-01 12:00:01.000"));
            Assert.Equal("2026-01-01 11:00:00", db.GetResultDateFromInsertDate("2026-01-01 11:00:01.000"));

            var t = new DateTime(2026, 1, 1, 10, 0, 0);
            // Both range bounds count, so the 10:00 and 11:00 rows come back. The two 10:00 rows
            // keep insert order, B then A, and column 6 holds the data name.
            var rows = db.GetRecord(t, t.AddHours(1), 0, 10);
            Assert.Equal(new[] { "B", "A", "A" }, rows.Rows.Cast<System.Data.DataRow>().Select(r => r[6].ToString()));
            // With the flag set, column 10 of the first row reads 3, which equals both the number
            // of rows in range and the Con of the 11:00 row.
            Assert.Equal("3", db.GetRecord(t, t.AddHours(1), 0, 1, true).Rows[0][10].ToString());
            // Offset 1 with limit 1 over B, A(10:00), A(11:00), A(12:00) gives the second row, A.
            Assert.Equal("A", db.GetRecord(t, t.AddHours(2), 1, 1).Rows[0][6].ToString());
            Assert.Equal(19, rows.Columns.Count);
        }

        [Fact]
        public void HourAverageStateAndUnitFactor()
        {
            var db = Fill(
                Row("2026-01-01 10:00:01.000", "2026-01-01 10:10:00", "A", 1),
                Row("2026-01-01 10:30:01.000", "2026-01-01 10:30:00", "A", 3),
                Row("2026-01-01 10:30:01.000", "2026-01-01 10:30:00", "B", 4),
                Row("2026-01-01 11:30:01.000", "2026-01-01 11:30:00", "A", 100),
                "INSERT INTO UnitFactor VALUES ('A', 'mg/m3', 1.5)");

            var t = new DateTime(2026, 1, 1, 10, 0, 0);
            // A averages (1 + 3) / 2 = 2, and the 11:30 row with Con 100 lies past the end. Column
            // 4 shows the group's last time, 10:30, not the hour start.
            var avg = db.GetAvgHourRecord(t, t.AddHours(1), 0, 100);
            var a = avg.Rows.Cast<System.Data.DataRow>().Single(r => r[6].ToString() == "A");
            Assert.Equal(2, avg.Rows.Count);
            Assert.Equal(2.0, Convert.ToDouble(a[10]));
            Assert.Equal("2026-01-01 10:30:00", a[4].ToString());

            // A missing State entry gives null, and a missing unit factor gives 0.
            Assert.Null(db.GetStateData("RunState"));
            Assert.Equal(1.5, db.GetUnitFactor("A", "mg/m3"));
            Assert.Equal(0, db.GetUnitFactor("B", "mg/m3"));
        }
    }
}
