/*
 * Writes the current batch as one comma-separated line of KEY=value fields to a new text file
 * named from the current time and FileFormat: TYPE, CODE, NAME and TIME come first, then one
 * name=value pair per configured compound name.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Modules;

namespace PelteTor.Communication
{
    /// <summary>
    /// DataType, DataCode and DataName fill the TYPE, CODE and NAME fields; UseSample replaces
    /// DataName with the first named row's sample name, and Names fixes which compounds are written
    /// and in what order.
    /// </summary>
    public class FuJianUsrCfg
    {
        public string FileFormat = "Air_yyyyMMddHH";

        public bool UseSample = false;
        public string DataType = "3005";
        public string DataCode = "350902601";
        public string DataName = "气象局";

        public List<string> Names = new();
    }


    class ProFileFuJian : ProFileData
    {
        public override bool Write(DataTable datas)
        {
            StreamWriter sw = null;
            try
            {
                FuJianUsrCfg usrCfg = ProFileTrans.GetInstance().UsrCfg.FuJian;
                // Each formatted time gives its own file; a second call that formats to the same
                // name overwrites it, since the writer does not append.
                FileName = DataPath + "/" + System.DateTime.Now.ToString(usrCfg.FileFormat) + ".txt";

                sw = new StreamWriter(FileName, false, Encoding.Default);
                ResultRecord record = new ResultRecord();
                string sampleName = "";
                for (int i = 0; i < datas.Rows.Count; i++)
                {
                    string name = datas.Rows[i][(int)ResultDef.DataName].ToString();
                    if (!string.IsNullOrEmpty(name))
                    {
                        double conRaw = AConvert.ToDouble(datas.Rows[i][(int)IntegrationId.Concentration].ToString());
                        double conFactor = AConvert.ToDouble(datas.Rows[i][15].ToString());
                        ResultFlag flag = (ResultFlag)AConvert.ToInt32(datas.Rows[i][17].ToString());
                        if(string.IsNullOrEmpty(sampleName))
                        {
                            sampleName = datas.Rows[i][(int)ResultRecordId.SampleName].ToString();
                        }
                        // Only named rows are kept; a concentration of 0.0025 with column-15
                        // factor 1 becomes 2.5, written as 2.5000.
                        conRaw = conRaw * conFactor * 1000;
                        ResultItem item = new ResultItem();
                        item.Name = name;
                        item.RawCon = conRaw;
                        item.Flag = flag;
                        record.Results.Add(item);
                    }
                }

                if (datas.Rows.Count > 0)
                {
                    // The time comes from the first row even if that row is unnamed; an empty
                    // table falls back to the current time so Convert.ToDateTime has a value to
                    // parse.
                    record.Time = datas.Rows[0][(int)ResultRecordId.BOTime].ToString();
                }
                else
                {
                    record.Time = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                }


                sw.Write("TYPE=" + usrCfg.DataType+",");
                sw.Write("CODE=" + usrCfg.DataCode + ",");
                if (!usrCfg.UseSample)
                {
                    sw.Write("NAME=" + usrCfg.DataName + ",");
                }
                else
                {
                    sw.Write("NAME=" +sampleName + ",");
                }
                DateTime dd = Convert.ToDateTime(record.Time);
                sw.Write("TIME=" + dd.ToString("yyyyMMddHHmmss") + ",");

                // Names missing from the results are written as 0.0000; commas separate the pairs,
                // none follows the last, and the line ends without a newline.
                for (int i = 0; i < usrCfg.Names.Count; i++)
                {

                    ResultItem item = record.Results.Find(a => a.Name == usrCfg.Names[i]);
                    if (item == null)
                    {
                        item = new ResultItem();
                        item.Name = usrCfg.Names[i];
                        item.RawCon = 0;
                        item.Flag = ResultFlag.NOFOUND;
                    }

                    string info = usrCfg.Names[i] + "=" + item.RawCon.ToString("0.0000") ;
                    sw.Write(info);
                    if(i!= usrCfg.Names.Count-1)
                    {
                        sw.Write(",");
                    }


                }
                sw.Close();
                sw = null;
                return true;

            }
            catch
            {
                // Any failure closes the writer and returns false without logging, so the file may
                // hold a partial line.
                if(sw!=null)
                {
                    sw.Close();

                }
                return false;
            }
        }


    }
}
