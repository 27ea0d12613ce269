using System.Diagnostics;
using PelteTor.Common;
using PelteTor.Communication;
using PelteTor.Modules;
using StandIns;
using Xunit;

namespace ProComm.Tests
{
    /// <summary>
    /// ProAnalog drives a stand-in device on a socat line. ProAnalog reads fixed settings files in the bin folder;
    /// the test edits them (port, type, no data wait) and puts the shipped bytes back afterwards.
    /// ProAnalog is a singleton whose Init adds to its lists, so both tests use the shipped compounds
    /// (H2S Concentration on AO0 0-100, CH4 Height on AO1 0-1000, CO Peak (area) on AO2 0-10000).
    /// </summary>
    public class AnalogTests : IDisposable
    {
        /// <summary>
        /// Settings are read from and restored to this folder, so a test that stops before Dispose
        /// leaves edited settings files behind.
        /// </summary>
        static readonly string Root = mConfig.GetRootPath();
        /// <summary>
        /// A fresh folder per test instance keeps the socat links and the database of one test
        /// apart from another's.
        /// </summary>
        readonly string _dir = Path.Combine(Path.GetTempPath(), "analog_" + Guid.NewGuid().ToString("N"));
        readonly Dictionary<string, byte[]> _saved = new();
        readonly Process _socat;

        public AnalogTests()
        {
            Directory.CreateDirectory(_dir);
            _socat = Process.Start("socat", $"pty,raw,echo=0,link={_dir}/A pty,raw,echo=0,link={_dir}/B");
            // SpinUntil's result is not checked, so links that never appear only show up later as
            // a failure to open a port.
            SpinWait.SpinUntil(() => File.Exists(_dir + "/A") && File.Exists(_dir + "/B"), 5000);
        }

        public void Dispose()
        {
            // socat is stopped before the settings files are restored.
            _socat.Kill();
            _socat.WaitForExit();
            foreach (var f in _saved)
            {
                // The saved bytes are written back as they were, not re-serialised, so the shipped
                // files stay byte-for-byte the same.
                File.WriteAllBytes(f.Key, f.Value);
            }
            HJ212Tests.DeleteDir(_dir);
        }

        void Edit<T>(string file, Action<T> edit) where T : class
        {
            string path = Root + file;
            // TryAdd keeps the first copy, so a file edited twice is still restored to its shipped
            // bytes, not to the first edit.
            _saved.TryAdd(path, File.ReadAllBytes(path));
            var cfg = mConfig.XmlRead<T>(path, true);
            edit(cfg);
            Assert.True(mConfig.XmlWrite(path, cfg));
        }

        /// <summary>
        /// Starts the device on the line's far end, stores one result (H2S con 25 -> 8 mA; CH4 height -100 and
        /// CO area 30000 clamp at 4 and 20 mA) and runs ProAnalog's Init and DataRefresh on it.
        /// </summary>
        ProAnalog Start(ProAnalog.ProAnalogType type, Func<string[], int> device)
        {
            // A background thread, so a device loop that never returns does not keep the test host
            // alive.
            new Thread(() => device(new[] { _dir + "/B" })) { IsBackground = true }.Start();
            Edit<ProAnalog.ProAnalogUsrCfg>("/UsrCfg/ProAnalogUsrCfg.xml", c => { c.Type = type; c.DataWaitTime = 0; });
            string db = _dir + "/P5100DB.db";
            Sqliter.GetInstance().Init(db);
            Assert.Equal(0, Workstation.Run(new[] { db, _dir + "/run", "S", "H2S=25", "CH4=-1", "CO=30" }));
            var analog = ProAnalog.GetInstance();
            Assert.True(analog.Init());
            analog.DataRefresh();
            return analog;
        }

        /// <summary>
        /// Only AO0-AO2 carry the shipped compounds. Rounding to 3 places hides floating error from
        /// the scaling.
        /// </summary>
        static double[] Status(ProAnalog analog) => analog.Status.Channels.Take(3).Select(c => Math.Round(c.mA, 3)).ToArray();

        [Fact]
        public void Adam4024OutputsEachResultAndHoldsAForcedChannel()
        {
            Edit<ADAMMaster.ADAMMasterUsrCfg>("/UsrCfg/ADAMMasterUsrCfg.xml", c => c.COM = _dir + "/A");
            var analog = Start(ProAnalog.ProAnalogType.ADAM4024, Adam4024.Run);
            Assert.Equal(new[] { 8.0, 4, 20 }, Adam4024.Outputs.Take(3));
            Assert.Equal(new[] { 8.0, 4, 20 }, Status(analog));

            // A forced channel keeps its value through a forced DataRefresh instead of going back
            // to the result's 8 mA.
            Assert.True(analog.SetChannel("AO0", true, 10).Result);
            analog.DataRefresh(true);
            Assert.Equal(10, Adam4024.Outputs[0]);
            Assert.Equal(new[] { 10.0, 4, 20 }, Status(analog));
            Assert.True(analog.GetChannelStatus("AO0").IsForce);
            Assert.Equal(10, analog.GetChannelStatus("AO0").mA);

            // Releasing the force still writes the given 25 at once, and the device shows it as
            // 20. Only the next DataRefresh puts the result's 8 mA back.
            Assert.True(analog.SetChannel("AO0", false, 25).Result);
            Assert.Equal(20, Adam4024.Outputs[0]);
            analog.DataRefresh(true);
            Assert.Equal(8, Adam4024.Outputs[0]);
            Assert.False(analog.GetChannelStatus("AO0").IsForce);

            // This writes the shipped ProAnalogUsrCfg.xml; Dispose puts the saved bytes back.
            analog.UsrCfg.DataWaitTime = 5;
            Assert.True(analog.SaveUsrCfg());
            Assert.Equal(5, mConfig.XmlRead<ProAnalog.ProAnalogUsrCfg>(Root + "/UsrCfg/ProAnalogUsrCfg.xml", true).DataWaitTime);
        }

        [Fact]
        public void MBSeriesOutputsEachResult()
        {
            Edit<ProAnalogMB.ProAnalogMBUsrCfg>("/UsrCfg/ProAnalogMBUsrCfg.xml", c => c.COM = _dir + "/A");
            var analog = Start(ProAnalog.ProAnalogType.MBSeries, ModbusRtu.Run);
            Assert.Equal(new[] { 8.0, 4, 20 }, new ushort[] { 0, 1, 2 }.Select(a => Math.Round(ModbusRtu.MilliAmps(a), 3)));
            Assert.Equal(new[] { 8.0, 4, 20 }, Status(analog));
        }
    }
}
