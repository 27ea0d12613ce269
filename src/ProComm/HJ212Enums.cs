/*
 * Enums for HJ212 connection state, data state and where each factor's value comes from.
 */
namespace PelteTor.Communication
{
    public enum CNetState { DISCONNECT, CONNECT }

    public enum CNetDataState { Normal }

    /// <summary>
    /// HJ212因子的数据来源：Parameter取结果浓度（State表有同名项时取状态值），Area取峰面积，SampleName取样品名。
    /// </summary>
    public enum HJ212ItemType { Parameter, Area, SampleName }
}
