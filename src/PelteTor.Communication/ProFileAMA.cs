/*
 * Appends one tab-separated line per call to results.txt under DataPath. The line holds a
 * sample-type prefix, a running index, the sample time and a concentration for each configured
 * compound name. Write first calls GetLastInfo, which reads back the file's last line to recover
 * the previous index and time. The new line uses that index plus one, and a batch whose time
 * equals the stored time is refused, so the same sample is not appended twice.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Logger;
using PelteTor.Modules;

namespace PelteTor.Communication
{
    /// <summary>
    /// Compound names to report, in output order; each non-empty entry becomes one name/value pair
    /// on the line.
    /// </summary>
    public class AMAUsrCfg
    {
        public List<string> Names = new();
    }
    class ProFileAMA:ProFileData
    {
        public string SampleType = "";

        public int lastIndex = 1;

        public DateTime lastDate = DateTime.Now;

        /// <summary>
        /// Reads results.txt up to its first empty line and parses the last line read: a line
        /// starting Air.1.raw, then a tab and a time, yields SampleType Air and lastIndex 1.
        /// lastIndex is reset to 0 first, so a missing or unparsable file gives the next line index
        /// 1. lastDate keeps its previous value unless the time parses.
        /// </summary>
        private void GetLastInfo()
        {

            lastIndex = 0;
            StreamReader sr = null;
            try
            {
                sr = new StreamReader(FileName, Encoding.UTF8);
                string line = "";
                string last = "";

                while (true)
                {
                    line = sr.ReadLine();
                    // Reading stops at the first empty line, so lines after a blank line are not
                    // seen.
                    if (line == null || line.Length == 0)
                    {
                        break;
                    }
                    last = line;
                }
                sr.Close();
                sr = null;

                if (string.IsNullOrEmpty(last))
                {
                    return;
                }

                string[] sarr = last.Split('\t');
                if (sarr.Length < 2)
                {
                    return;
                }

                string[] larr = sarr[0].Split('.');
                if (larr.Length < 2)
                {
                    return;
                }
                SampleType = larr[0];
                lastIndex = AConvert.ToInt32(larr[1]);
                // The time must match dd.MM.yyyy HH:mm:ss exactly, the format Write produces;
                // otherwise ParseExact throws and the catch leaves lastDate unchanged.
                lastDate = DateTime.ParseExact(sarr[1], "dd.MM.yyyy HH:mm:ss", System.Globalization.CultureInfo.CurrentCulture);

            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);

                if (sr!=null)
                {
                    sr.Close();
                }
                return;
            }
        }



        public override bool Write(DataTable datas)
        {
            StreamWriter sw = null;
            try
            {
                AMAUsrCfg usrCfg = ProFileTrans.GetInstance().UsrCfg.AMA;

                FileName = DataPath + "/results.txt";
                GetLastInfo();
                int startIndex = lastIndex + 1;

                // Opened in append mode before the rows are checked; an early return adds nothing
                // to the file.
                sw = new StreamWriter(FileName, true, Encoding.UTF8);
                ResultRecord record = new ResultRecord();
                string sampleType = "";
                DateTime sampleDate= DateTime.Now;
                for (int i = 0; i < datas.Rows.Count; i++)
                {
                    string name = datas.Rows[i][(int)ResultDef.DataName].ToString();
                    if (!string.IsNullOrEmpty(name))
                    {
                        double conRaw = AConvert.ToDouble(datas.Rows[i][(int)IntegrationId.Concentration].ToString());
                        // Column 15 holds the multiplier and column 17 the flag. A concentration
                        // of 0.002 with factor 1 becomes 0.002 × 1 × 1000 = 2, written as 2.0000.
                        double conFactor = AConvert.ToDouble(datas.Rows[i][15].ToString());
                        ResultFlag flag = (ResultFlag)AConvert.ToInt32(datas.Rows[i][17].ToString());
                        string sType = datas.Rows[i][(int)ResultRecordId.SampleName].ToString();
                        // Each named row overwrites sampleDate, so the line carries the time of
                        // the last named row; with no named rows it stays at the current time.
                        sampleDate = Convert.ToDateTime(datas.Rows[i][(int)ResultRecordId.BOTime].ToString());
                        conRaw = conRaw * conFactor * 1000;

                        // A batch whose time equals the last written time has already been
                        // appended, so nothing is written and false is returned; the finally block
                        // closes the writer.
                        if(sampleDate == lastDate)
                        {
                            // same as one last
                            return false;
                        }


                        ResultItem item = new ResultItem();
                        item.Name = name;
                        item.RawCon = conRaw;
                        item.Flag = flag;
                        if(!string.IsNullOrEmpty(sType))
                        {
                            // Only non-empty sample names overwrite sampleType, so the last
                            // non-empty one wins.
                            sampleType = sType;
                        }

                        record.Results.Add(item);
                    }
                }

                //Air.1.raw\t23.11.2017 15:09:53\t2-甲基呋喃\t0.0000\t3-甲基呋喃\t0.0000

                string line1 = sampleType + "." + startIndex.ToString() + ".raw\t" + sampleDate.ToString("dd.MM.yyyy HH:mm:ss");

                for (int i = 0; i < usrCfg.Names.Count; i++)
                {
                    if (!string.IsNullOrEmpty(usrCfg.Names[i]))
                    {
                        // Find returns the first result with the configured name, so later
                        // duplicates are ignored; a name not found is written as 0.0000, and empty
                        // configured entries are skipped entirely.
                        ResultItem item = record.Results.Find(a => a.Name == usrCfg.Names[i]);
                        if (item == null)
                        {
                            item = new ResultItem();
                            item.Name = usrCfg.Names[i];
                            item.RawCon = 0;
                            item.Flag = ResultFlag.NOFOUND;
                        }

                        line1 = line1 + "\t" + item.Name + "\t" + item.RawCon.ToString("0.0000");
                    }
                }
                sw.WriteLine(line1);
                sw.Close();
                sw = null;
                return true;

            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
                return false;
            }
            finally
            {
                if (sw != null)
                {
                    sw.Close();
                }
            }
        }


    }
}
