namespace PelteTor.Communication
{
    /// <summary>
    /// 文件导出格式。
    /// </summary>
    public enum ProFileType { NingBo, AMA, Fujian, AgilentExcel, AgilentTxt, Txt30519, AgilentXml, AgilentExcel2 }
}
