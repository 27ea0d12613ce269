/*
 * Integer-backed enums shared by the data layer. They cover result and data flags, instrument and
 * system states, and sample kinds with display descriptions, plus fixed column numbers for the
 * Result table and related records.
 */
using System.ComponentModel;

namespace PelteTor.DataDef
{
    /// <summary>
    /// 结果标志，数据库Result.Flag列保存其整数值。
    /// </summary>
    public enum ResultFlag { NORMAL = 0, WRONG = 1, FAULT = 2, NOFOUND = 3 }

    /// <summary>
    /// 仪器运行状态，两种写法的同一状态取同一值。
    /// </summary>
    public enum RUNState { RUN_STOP = 0, rs_stop = 0, rs_running = 1, rs_warn = 2, RUN_ERROR = 3, RUN_CHECK = 4 }

    /// <summary>
    /// FAULT is 1 here but 2 in ResultFlag, so a DataState and a ResultFlag with the same name
    /// cannot be cast into each other.
    /// </summary>
    public enum DataState { Normal = 0, FAULT = 1, ERROR = 2 }

    /// <summary>
    /// 系统控制状态（State表SysCtrl）。
    /// </summary>
    public enum DeviceState { normal = 0, maintain = 1, error = 2 }

    public enum ModuleState { Normal = 0 }

    /// <summary>
    /// No explicit values are given, so Height is 0, Concentration 1 and Peak 2. Reordering the
    /// members changes these integers.
    /// </summary>
    public enum AnalogValueType { Height, Concentration, Peak }

    public enum SampleType
    {
        [Description("样品")] Sample,
        [Description("标样")] Standard,
    }

    /// <summary>
    /// Result表的列号。
    /// </summary>
    public enum ResultDef { DataName = 6, EndRampId = 16 }

    public enum IntegrationId { Peak = 8, Area = 9, Concentration = 10, Height = 11 }

    public enum ResultRecordId { SampleName = 2, BOTime = 4, DataPath = 18 }
}
