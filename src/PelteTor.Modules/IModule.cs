/*
 * Contract every module implements: Init from system and user files, SetModules to link with
 * sibling modules, Run to start, SetMtdValue to accept method values, and DataChanged to report
 * changed data.
 */
using PelteTor.DataDef;

namespace PelteTor.Modules
{
    /// <summary>
    /// 模块接口。
    /// </summary>
    public interface IModule
    {
        event ModuleDef.DataChangedFunc DataChanged;
        bool Init(string sysFile, string usrFile);
        string GetName();
        void SetModules(List<IModule> modules);
        void Run();
        bool SetMtdValue(MtdValue data);
    }

    public static class ModuleDef
    {
        public delegate void DataChangedFunc(List<DataStruct> datas);
        public delegate void ModuleStateFunc(IModule m);
    }

    public interface ISysCtrl
    {
    }

    /// <summary>
    /// 模块配置项：类型和配置文件。
    /// </summary>
    public class ModuleItem
    {
        public string Type = "";
        public string SysCfgFile = "";
        public string UsrCfgFile = "";
    }
}
