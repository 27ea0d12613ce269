using System.Text.RegularExpressions;
using System.Xml.Linq;
using NPOI.SS.UserModel;
using PelteTor.Common;
using PelteTor.Communication;
using PelteTor.Modules;
using Xunit;

namespace ProComm.Tests
{
    public class FileTransTests
    {
        static string NewDir()
        {
            // A GUID per call keeps tests from sharing a database or output folder; nothing in
            // this file deletes these folders.
            string dir = Path.Combine(Path.GetTempPath(), "filetrans_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        // The workstation stores sample S1: A=0.5, B=1.2 flagged WRONG, an unnamed peak 0.1 (unit factor 2);
        // ProFileTrans exports it as type into the returned folder. time is the result time.
        static string Export(ProFileType type, out DateTime time, Action<ProFileUsrCfg> set = null)
        {
            string dir = NewDir();
            StandIns.Workstation.Run(new[] { dir + "/P5100DB.db", dir + "/run", "S1", "A=0.5", "B=1.2:1", "=0.1" });
            Sqliter.GetInstance().Init(dir + "/P5100DB.db");
            // The time is read back from the database rather than taken from the clock, so file
            // names built from it match the stored result to the second.
            time = DateTime.Parse(Sqliter.GetInstance().GetLastResultDate());

            var cfg = new ProFileUsrCfg { Type = type, Path = dir + "/out" };
            // C is listed but not in the analysis, which is what produces NingBo's not-found row.
            cfg.NingBo.DeviceId = "NB1";
            foreach (var n in new[] { "A", "B", "C" })
            {
                cfg.NingBo.DataList.Add(new NingBoDataCfg { Name = n, Id = n.ToLower() + "1" });
            }
            // AMA and FuJian name only A and B, so their lines leave out the unnamed peak.
            cfg.AMA.Names.AddRange(new[] { "A", "B" });
            cfg.FuJian.Names.AddRange(new[] { "A", "B" });
            cfg.Agilent.FileFormat = "[S]_[yyyyMMddHHmmss]";
            // set runs after the defaults above, so a test can override any of them.
            set?.Invoke(cfg);
            mConfig.XmlWrite(dir + "/usr.xml", cfg);
            File.WriteAllText(dir + "/sys.xml", "<ProFileSysCfg />");

            // Init must succeed before DataRefresh; the output folder is created by hand because
            // Run is never called here.
            Assert.True(ProFileTrans.GetInstance().Init(dir + "/sys.xml", dir + "/usr.xml"));
            Directory.CreateDirectory(cfg.Path);    // as Run() does
            Assert.True(ProFileTrans.GetInstance().DataRefresh(true));
            return cfg.Path;
        }

        // The only file in dir, named by DateTime.Now with format (checked against the time before and after).
        static string NowFile(string dir, string format, DateTime before)
        {
            // Exactly one file must exist. Two candidate names cover the clock passing an hour
            // boundary between before and now.
            string file = Assert.Single(Directory.GetFiles(dir));
            Assert.Contains(Path.GetFileName(file), new[] { before.ToString(format), DateTime.Now.ToString(format) });
            return file;
        }

        static string[] Lines(string file) =>
            File.ReadAllLines(file).Select(l => Regex.Replace(l.Trim(), @"\s+", " ")).ToArray();

        // Each row as "col:value ..." over its non-empty cells.
        static List<string> Rows(string file, int sheet)
        {
            using var wb = WorkbookFactory.Create(file);
            var ws = wb.GetSheetAt(sheet);
            var rows = new List<string>();
            for (int i = 0; i <= ws.LastRowNum; i++)
            {
                // A missing row gives null and is kept as "", so list index equals row number.
                // Cells whose text is empty are dropped.
                var cells = ws.GetRow(i)?.Cells.Where(c => c.ToString() != "").Select(c => c.ColumnIndex + ":" + c);
                rows.Add(cells == null ? "" : string.Join(" ", cells));
            }
            return rows;
        }

        [Fact]
        public void NingBo()
        {
            var before = DateTime.Now;
            // Export runs after before is taken, so the file's hour is before's hour or a later
            // one.
            string file = NowFile(Export(ProFileType.NingBo, out _), "yyyyMMddHH'.txt'", before);
            // The hour in the lines is rebuilt from the file name, not the clock. Worked numbers:
            // A's 0.5 with factor 2 gives 0.5 * 2 * 1000 = 1000 ug/m3 and 1000 / 2 = 500 ppb; B's
            // 1.2 gives 2400 and 1200.
            string hour = DateTime.ParseExact(Path.GetFileNameWithoutExtension(file), "yyyyMMddHH", null).ToString("yyyy-MM-dd HH:00:00");
            // ppb = ug/m3 divided by the mg/m3 factor, then ug/m3 = con * factor * 1000; flag 0 normal, 1 wrong, 3 not found
            Assert.Equal(new[] {
                $"NB1,a1,{hour},500.00000,1000.00000,0",
                $"NB1,b1,{hour},1200.00000,2400.00000,1",
                $"NB1,c1,{hour},0.00000,0.00000,3" }, Lines(file));
        }

        [Fact]
        public void AMA()
        {
            string dir = Export(ProFileType.AMA, out var time);
            // A single line is expected: only A and B are named, and the first field is the sample
            // name, a number and .raw.
            string line = Assert.Single(Lines(dir + "/results.txt"));
            Assert.Matches(@"^S1\.\d+\.raw$", line.Split(' ')[0]);
            // Values are con * 2 * 1000 with four decimals, for example 1.2 to 2400.0000.
            Assert.EndsWith($"{time:dd.MM.yyyy HH:mm:ss} A 1000.0000 B 2400.0000", line);
        }

        [Fact]
        public void Fujian()
        {
            var before = DateTime.Now;
            // The file is named from the clock with the given format, not from the result time,
            // which only appears in TIME.
            string dir = Export(ProFileType.Fujian, out var time, c => { c.FuJian.FileFormat = "Air_yyyyMMddHH"; c.FuJian.UseSample = true; });
            string file = NowFile(dir, "Air_yyyyMMddHH'.txt'", before);
            // TYPE and CODE are not set in these settings yet appear in the file.
            Assert.Equal($"TYPE=3005,CODE=350902601,NAME=S1,TIME={time:yyyyMMddHHmmss},A=1000.0000,B=2400.0000", File.ReadAllText(file));
        }

        [Fact]
        public void AgilentExcel()
        {
            string dir = Export(ProFileType.AgilentExcel, out var time);
            string file = $"{dir}/S1_{time:yyyyMMddHHmmss}.D/Data.xls";
            // Sheet 1 holds the name and value info rows, and sheet 6 the peak table, whose first
            // row is skipped as a header.
            var info = Rows(file, 1);
            Assert.Contains("0:SampleName 1:S1", info);
            Assert.Contains($"0:InjDateTime 1:{time:yyyy-MM-dd HH:mm:ss}", info);
            Assert.Contains("0:AcqMethFile 1:P5100", info);
            // con * factor, the unnamed peak too
            Assert.Equal(new[] { "2:1 12:A 13:1", "2:2 12:B 13:2.4", "2:3 13:0.2" }, Rows(file, 6).Skip(1));
        }

        [Fact]
        public void AgilentExcel2()
        {
            string dir = Export(ProFileType.AgilentExcel2, out var time);
            var rows = Rows($"{dir}/S1_{time:yyyyMMddHHmmss}.D/Data.xlsx", 1);
            Assert.Contains(rows, r => r.StartsWith("1:样品名称 4:S1 "));
            Assert.Contains(rows, r => r.EndsWith($"8:进样日期 10:{time:yyyy-MM-dd HH:mm:ss}"));
            Assert.Contains("0:信号 2:FID", rows);
            // The peak rows are found after the header row, whatever comes before it; the sum row
            // is 1 + 2.4 + 0.2 = 3.6.
            int h = rows.FindIndex(r => r.StartsWith("0:名称"));
            // name, RT, area, area/con, con * factor, then the sum
            Assert.Equal(new[] {
                "0:A 1:1.000 2:500.000 3:0.001 4:1.000",
                "0:B 1:2.000 2:1200.000 3:0.001 4:2.400",
                "1:3.000 2:100.000 3:0.001 4:0.200",
                "3:总和 4:3.600" }, rows.Skip(h + 1));
        }

        [Theory]
        [InlineData(ProFileType.AgilentTxt, "采集方法 : {0}/Method.xml")]
        [InlineData(ProFileType.Txt30519, "采集方法 : P5100")]
        public void AgilentTxtAndTxt30519(ProFileType type, string methodLine)
        {
            // The file name comes from the Agilent format set in Export, with the sample name and
            // the result time.
            string dir = Export(type, out var time);
            var lines = Lines($"{dir}/S1_{time:yyyyMMddHHmmss}.txt");
            Assert.Contains("样品名称: S1", lines);
            // dir is the out folder, so its parent plus "/run" is the run folder. AgilentTxt
            // writes the method file path, Txt30519 the method name.
            Assert.Contains(string.Format(methodLine, Path.GetDirectoryName(dir) + "/run"), lines);
            // peaks of the run folder: name (unnamed numbered), RT, type, width, area, height, area %, amount
            Assert.Contains("A 1.000 BB 0.1000 5.00000e2 5.00000e1 27.77778 0.5000", lines);
            Assert.Contains("B 2.000 BB 0.1000 1.20000e3 1.20000e2 66.66667 1.2000", lines);
            Assert.Contains("1 3.000 BB 0.1000 1.00000e2 1.00000e1 5.55556 0.1000", lines);
        }

        [Fact]
        public void AgilentXml()
        {
            string dir = Export(ProFileType.AgilentXml, out var time);
            var doc = XDocument.Load($"{dir}/S1_{time:yyyyMMddHHmmss}.xml");
            Assert.Equal("S1", doc.Descendants("SampleName").Single().Value);
            Assert.Equal(time.ToString("yyyy-MM-dd HH:mm:ss"), doc.Descendants("InjectionTime").Single().Value);
            // Amounts are the raw con in ppm, and the unnamed peak's empty name makes its string
            // start with a space.
            Assert.Equal(new[] { "A 500 0.5 ppm", "B 1200 1.2 ppm", " 100 0.1 ppm" },
                doc.Descendants("Peak").Select(p => $"{p.Element("Name").Value} {p.Element("Area").Value} {p.Element("Amount").Value} {p.Element("Amount").Attribute("Unit").Value}"));
        }

        [Fact]
        public void SaveUsrCfgWritesWhatInitReads()
        {
            string dir = NewDir();
            var file = ProFileTrans.GetInstance();
            // The two files do not exist yet, so Init's result is not checked; it only makes the
            // save below write to these paths.
            file.Init(dir + "/fsys.xml", dir + "/fusr.xml");
            var fcfg = new ProFileUsrCfg { Type = ProFileType.Txt30519, Path = "/data/out" };
            fcfg.Agilent.FileFormat = "[S]_[yyyyMMdd]";
            fcfg.AMA.Names.Add("A");
            Assert.True(file.SaveUsrCfg(fcfg));
            // A second Init reads the saved file, so equal values mean SaveUsrCfg wrote what Init
            // reads.
            file.Init(dir + "/fsys.xml", dir + "/fusr.xml");
            Assert.Equal((ProFileType.Txt30519, "/data/out", "[S]_[yyyyMMdd]", "A"),
                (file.UsrCfg.Type, file.UsrCfg.Path, file.UsrCfg.Agilent.FileFormat, file.UsrCfg.AMA.Names.Single()));

            var comm = ProCommCfg.GetInstance();
            // ProCommCfg is a shared singleton too; the no-argument Init at the end keeps this
            // test's temp paths out of other tests.
            comm.Init(dir + "/csys.xml", dir + "/cusr.xml");
            var ccfg = new ProCommUsrCfg { DBPath = "/db/x.db" };
            ccfg.TransTypes.AddRange(new[] { CommType.HJ212, CommType.File });
            Assert.True(comm.SaveUsrCfg(ccfg));
            comm.Init(dir + "/csys.xml", dir + "/cusr.xml");
            Assert.Equal(new[] { CommType.HJ212, CommType.File }, comm.UsrCfg.TransTypes);
            Assert.Equal("/db/x.db", comm.UsrCfg.DBPath);
            comm.Init();    // back to the shipped settings
        }
    }
}
