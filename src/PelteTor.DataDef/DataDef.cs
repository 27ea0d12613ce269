/*
 * Plain data classes for analysis results, data-directory info, method values, module data points
 * and chromatography channels. None holds logic; every field is public and every collection starts
 * as an empty list rather than null.
 */
namespace PelteTor.DataDef
{
    /// <summary>
    /// 一次分析的结果。
    /// </summary>
    public class ResultRecord
    {
        public string Time = "";
        public string Operator = "";
        public List<ResultItem> Results = new List<ResultItem>();
    }

    public class ResultItem
    {
        public string Name = "";
        public double RawCon = 0;
        public double NormCon = 0;
        public double RT = 0;
        public double Area = 0;
        public string PeakT = "";
        public ResultFlag Flag = ResultFlag.NORMAL;
    }

    /// <summary>
    /// 数据目录下的Info.xml。
    /// </summary>
    public class DataInfo
    {
        public string Time = "";
        public string Operator = "";
        public string CalibSource = "";
        public string RawPath = "";
        public string Method = "";
        /// <summary>
        /// BindSeqItem starts as a new SeqItem, so it is never null on a freshly created DataInfo.
        /// </summary>
        public SeqItem BindSeqItem = new SeqItem();
        public List<DataChannel> List = new List<DataChannel>();
    }

    /// <summary>
    /// 一个信号通道的文件。
    /// </summary>
    public class DataChannel
    {
        public string Name = "";
        public string Peaks = "";
        public string IntegCalibs = "";
        public string YUnit = "";
    }

    /// <summary>
    /// 序列项。
    /// </summary>
    public class SeqItem
    {
        public SampleType SampleType = SampleType.Sample;
        public List<MtdValue> BindMtdValues = new List<MtdValue>();
    }

    /// <summary>
    /// 积分结果（峰表）。
    /// </summary>
    public class IntegResult
    {
        public List<IntegPeak> List = new List<IntegPeak>();
    }

    public class IntegPeak
    {
        public string name = "";
        public string unit = "";
        public double area = 0;
        public double height = 0;
        public double width = 0;
        public double apexTime = 0;
        public double rawCon = 0;
    }

    /// <summary>
    /// 数据目录下的Method.xml。
    /// </summary>
    public class MtdValues
    {
        public string Name = "";
        public string Path = "";
        public string EditedTime = "";
    }

    public class MtdValue
    {
        public string Name = "";
        public double Time = 0;
        /// <summary>
        /// ADAM4024.SetMtdValue reads Params[0].Value as the value to output.
        /// </summary>
        public List<ParamValue> Params = new List<ParamValue>();

        /// <summary>
        /// Nested, so other code refers to it as MtdValue.ParamValue.
        /// </summary>
        public class ParamValue
        {
            public string Name = "";
            public double Value = 0;
        }
    }

    public class DataStruct
    {
        public string Name = "";
        /// <summary>
        /// Min, Max and Set start as NaN, so every comparison with them is false until they are
        /// assigned; Value starts at 0.
        /// </summary>
        public double Min = double.NaN;
        public double Max = double.NaN;
        public double Set = double.NaN;
        public double Value = 0;
        public DataState State = DataState.Normal;
    }

    public class ErrorCfg
    {
        public uint ModuleId = 0;
    }

    /// <summary>
    /// Has no members.
    /// </summary>
    public class MtdItem
    {
    }

    public class RespMsg
    {
        /// <summary>
        /// Result starts false, so a reply counts as failed unless it is set.
        /// </summary>
        public bool Result = false;
        public string Info = "";
    }

    /// <summary>
    /// 色谱配置，Channels为信号通道。
    /// </summary>
    public class IProChromSysCfg
    {
        /// <summary>
        /// Empty by default, which means no channels are configured.
        /// </summary>
        public List<ChromChannel> Channels = new List<ChromChannel>();
    }

    public class ChromChannel
    {
        public string DataName = "";
    }
}
