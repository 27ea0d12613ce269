/*
 * Writes one comma-separated line per configured compound to a text file named after the current
 * hour. Each line gives the device id, the compound id, the current hour, a ppb value, the scaled
 * concentration and a numeric flag.
 */
using System;
using System.Data;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Modules;

namespace PelteTor.Communication
{
    class ProFileNingBo : ProFileData
    {
        //1.DeviceID
        //DeviceId
        public string DeviceId = "NB101";
        //2.CompoundID
        //11010
        public string CompoundId = "a21001";
        //3.Date时间
        //yyyy-MM-dd HH: 00:00:00
        public string Date = "2016-08-24 01:00:00";
        //4.ppb浓度
        //0.1
        public string PPB = "0.1";
        //5.ug浓度
        //0.3
        public string UG = "0.3";


        public int Flag;

        /// <summary>
        /// Column positions of each line Write builds, in the same order as its comma-separated
        /// fields.
        /// </summary>
        public enum NBColumn
        {
            DeviceId=0,
            CompoundId=1,
            Date=2,
            PPB=3,
            UG=4,
            Flag=5,
        }



        public override bool Write(DataTable datas)
        {
            StreamWriter sw = null;
            try
            {
                NingBoUsrCfg usrCfg = ProFileTrans.GetInstance().UsrCfg.NingBo;

                // The name changes each hour, so calls within the same hour overwrite the file.
                FileName = DataPath + "/" + System.DateTime.Now.ToString("yyyyMMddHH") + ".txt";

                sw = new StreamWriter(FileName, false, Encoding.UTF8);
                ResultRecord record = new ResultRecord();
                for (int i = 0; i < datas.Rows.Count; i++)
                {
                    string name = datas.Rows[i][(int)ResultDef.DataName].ToString();
                    if (!string.IsNullOrEmpty(name))
                    {
                        double conRaw = AConvert.ToDouble(datas.Rows[i][(int)IntegrationId.Concentration].ToString());
                        double conFactor = AConvert.ToDouble(datas.Rows[i][15].ToString());
                        ResultFlag flag = (ResultFlag)AConvert.ToInt32(datas.Rows[i][17].ToString());
                        // Scaled as in the other text exporters: concentration × column-15 factor
                        // × 1000.
                        conRaw = conRaw * conFactor * 1000;
                        ResultItem item = new ResultItem();
                        item.Name = name;
                        item.RawCon = conRaw;
                        item.Flag = flag;
                        record.Results.Add(item);
                    }
                }
                // Output order and compound ids come from DataList; each entry is matched to a
                // result by name, and missing ones are written as 0 with the NOFOUND flag.
                for (int i = 0; i < usrCfg.DataList.Count; i++)
                {
                    ResultItem item = record.Results.Find(a => a.Name == usrCfg.DataList[i].Name);
                    if (item == null)
                    {
                        item = new ResultItem();
                        item.Name = usrCfg.DataList[i].Name;
                        item.RawCon = 0;
                        item.Flag = ResultFlag.NOFOUND;
                    }
                    // The ppb value is RawCon divided by the mg/m3 unit factor from Sqliter; a
                    // factor of zero or below becomes 1, leaving RawCon unchanged. RawCon 3 with
                    // factor 2 gives 1.50000.
                    double conMgm3 = Sqliter.GetInstance().GetUnitFactor(item.Name, "mg/m3");
                    if (conMgm3 <= 0)
                    {
                        conMgm3 = 1;
                    }
                    double conPPB = item.RawCon / conMgm3;
                    // The time field is the current hour with zeroed minutes and seconds, not the
                    // sample time.
                    string text = usrCfg.DeviceId + "," +
                                  usrCfg.DataList[i].Id + "," +
                                  DateTime.Now.ToString("yyyy-MM-dd HH:00:00") + "," +
                                  conPPB.ToString("0.00000") + "," +
                                  item.RawCon.ToString("0.00000") + "," +
                                  ((int)item.Flag).ToString();
                    sw.WriteLine(text);
                }
                sw.Close();
                sw = null;


                return true;

            }
            catch
            {
                if (sw != null)
                {
                    sw.Close();
                }
                return false;
            }
        }



    }

}
