/*
 * Service entry point: loads ProCommCfg, opens the database under the program directory, then
 * starts each protocol in TransTypes in list order, calling Init before Run on its singleton.
 */
using PelteTor.Common;
using PelteTor.Logger;
using PelteTor.Modules;

namespace PelteTor.Communication
{
    /// <summary>
    /// 启动：读配置，打开数据库，按TransTypes启动各通信模块，然后常驻。
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            var cfg = ProCommCfg.GetInstance();
            cfg.Init();
            // DBPath is appended directly to a root that has no trailing separator, so it needs a
            // leading "/".
            Sqliter.GetInstance().Init(mConfig.GetRootPath() + cfg.UsrCfg.DBPath);
            foreach (var type in cfg.UsrCfg.TransTypes)
            {
                Log.Info("启动" + type);
                switch (type)
                {
                    case CommType.HJ212:
                        ProHJ212.GetInstance().Init();
                        ProHJ212.GetInstance().Run();
                        break;
                    case CommType.File:
                        ProFileTrans.GetInstance().Init();
                        ProFileTrans.GetInstance().Run();
                        break;
                    case CommType.Analog:
                        ProAnalog.GetInstance().Init();
                        ProAnalog.GetInstance().Run();
                        break;
                    case CommType.UniMind:
                        // UniMindComm is only initialised here and has no Run; UniMindI is started
                        // after it.
                        UniMindComm.GetInstance().Init();
                        UniMindI.GetInstance().Init();
                        UniMindI.GetInstance().Run();
                        break;
                }
            }
            // Main never returns; the endless sleep keeps the process alive after the modules are
            // started.
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
