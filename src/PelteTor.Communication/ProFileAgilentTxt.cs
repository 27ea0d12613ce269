/*
 * Turns a result table into a fixed-width plain-text peak report. The first row with a sample name
 * and a data folder supplies both, and the first row's BOTime column supplies the record time.
 * Info.xml in that folder lists peak files, which are merged into one peak list, and the method
 * file it names is read as well. An output name is built from the configured pattern, then a
 * header, a column-aligned peak table and a totals line are written. Column widths are counted in
 * display units, with CJK characters taking two, so headings, rows and totals line up. Any failure
 * is logged and reported as false.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Logger;

namespace PelteTor.Communication
{
    /// <summary>
    /// txt文件格式
    /// </summary>
    class ProFileAgilentTxt : ProFileData
    {
        /// <summary>
        /// Returns str repeated len times, e.g. ("-", 3) gives "---"; a len of zero or less gives
        /// an empty string.
        /// </summary>
        private string AddStr(string str, int len)
        {
            string tempstr = "";
            for (int i = 0; i < len; i++)
            {
                tempstr = tempstr + str;
            }
            return tempstr;
        }

        /// <summary>
        /// Estimates printed width: each char at or above U+4E00 counts as two and everything else
        /// as one, so "峰高" is 4 and "RT1" is 3; characters below that point, such as the full-width
        /// space U+3000, count as one.
        /// </summary>
        public int GetLenWithChinese(string text)
        {
            int length = 0;

            foreach (char c in text.ToCharArray())
                if ((int)c >= 0x4E00) //中文字符长度为2
                    length += 2;
                else
                    length += 1;

            return length;
        }

        /// <summary>
        /// Centres str in len display units. The first loop runs a fixed (len - width) / 2 times,
        /// adding a space on each side, and the second adds leading spaces until the width reaches
        /// len. For example "峰" (width 2) in 11 gets four passes to width 10, then one leading
        /// space. A str already len wide or wider comes back unchanged, e.g. "保留时间" in 8.
        /// </summary>
        private string FormatTitle(string str,int len)
        {
            string tempstr = str;
            int currlen = GetLenWithChinese(str);
            for (int i = 0; i < (len - currlen) / 2; i++)
            {
                tempstr = " " + tempstr + " ";
            }
            currlen = GetLenWithChinese(tempstr);
            for (int i = currlen; i < len; i++)
            {
                tempstr = " " + tempstr ;
            }
            return tempstr;
        }
        /// <summary>
        /// Returns true once the report is written. It returns false when Info.xml or its list is
        /// missing or when any step throws. The full path of the text file is left in FileName.
        /// </summary>
        public override bool Write(DataTable datas)
        {
            StreamWriter sw = null;
            try
            {
                // The file pattern, device name, sample size, report type and the amount and
                // unknown-peak switches all come from the shared user configuration.
                AgilentUsrCfg profile = ProFileTrans.GetInstance().UsrCfg.Agilent;
                ResultRecord record = new ResultRecord();
                string sampleName = "";
                string dataPath = "";
                int count = 1;
                // Rows after the first non-empty sample name and data folder don't change them;
                // each row also becomes a ResultItem in record, but the printed table is built
                // from the peak files read below.
                for (int i = 0; i < datas.Rows.Count; i++)
                {
                    string name = datas.Rows[i][(int)ResultDef.DataName].ToString();              // 物质名称
                    ResultItem item = new ResultItem();
                    double raw = AConvert.ToDouble(datas.Rows[i][(int)IntegrationId.Concentration].ToString());
                    double conFactor = AConvert.ToDouble(datas.Rows[i][15].ToString());
                    ResultFlag flag = (ResultFlag)AConvert.ToInt32(datas.Rows[i][17].ToString());
                    if (string.IsNullOrEmpty(sampleName))
                    {
                        sampleName = datas.Rows[i][(int)ResultRecordId.SampleName].ToString();
                    }
                    if (string.IsNullOrEmpty(dataPath))
                    {
                        dataPath = datas.Rows[i][(int)ResultRecordId.DataPath].ToString();
                    }

                    // Content is the concentration column times the column-15 value times 1000,
                    // e.g. 0.002 × 1.5 × 1000 = 3.
                    raw = raw * conFactor * 1000;
                    item.RT = AConvert.ToDouble(datas.Rows[i][8].ToString());
                    item.Area = AConvert.ToDouble(datas.Rows[i][(int)IntegrationId.Area].ToString());
                    item.PeakT = datas.Rows[i][12].ToString();
                    item.Name = name;
                    item.RawCon = raw;
                    item.Flag = flag;
                    record.Results.Add(item);
                }
                // With no rows the current local time stands in for the record time.
                if (datas.Rows.Count > 0)
                {
                    record.Time = datas.Rows[0][(int)ResultRecordId.BOTime].ToString();
                }
                else
                {
                    record.Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                }

                // 分量峰文件
                DataInfo info = mConfig.XmlRead<DataInfo>(dataPath + "/Info.xml", true);
                // peaks accumulates the lists of every Info.xml entry in list order; this merged
                // list, not the table rows, fills the peak table and the totals.
                IntegResult peaks = new IntegResult();
                if (info == null)
                {
                    Log.Error("read " + dataPath + "/Info.xml   Error");
                    return false;
                }
                if (info.List == null)
                {
                    Log.Error("read " + dataPath + "/Info.xml   no list");
                    return false;
                }
                // 使用 组份选峰
                for (int i = 0; i < info.List.Count; i++)
                {
                    // Each entry's Peaks value is a file name relative to dataPath.
                    IntegResult tempitem = mConfig.XmlRead<IntegResult>(dataPath + "/" + info.List[i].Peaks, true);
                    peaks.List.AddRange(tempitem.List);
                }

                MtdValues datameth = mConfig.XmlRead<MtdValues>(dataPath + "/" + info.Method, true);
                // The header's analysis-method timestamp is this file's last write time; it uses
                // the first list entry, so an empty info.List makes the index throw and Write
                // returns false.
                FileInfo fileinfo = new FileInfo(dataPath + "/" + info.List[0].IntegCalibs);
                // record.Time must parse as a date and time, since it supplies every date token in
                // the file name; a parse failure ends in the catch with false.
                DateTime mindate = System.Convert.ToDateTime(record.Time);
                string fileName = profile.FileFormat;
                // A "_yyyyMMddHH" in the pattern is widened to a bracketed minute token so the
                // bracket pass below formats it; a blank pattern falls back to
                // "Air_[yyyyMMddHHmm]".
                fileName = fileName.Replace("_yyyyMMddHH", "_[yyyyMMddHHmm]");
                if (string.IsNullOrWhiteSpace(fileName))
                {
                    fileName = "Air_[yyyyMMddHHmm]";
                }
                // [S] and [M] are replaced before the bracket pass, so they are never handed to
                // DateTime.ToString as formats.
                if (fileName.Contains("[S]"))
                {
                    fileName = fileName.Replace("[S]", sampleName);
                }
                if (fileName.Contains("[M]"))
                {
                    fileName = fileName.Replace("[M]", datameth.Name);
                }
                if (fileName.Contains("["))
                {
                    // The non-greedy pattern matches each [...] token on its own, and its inner
                    // text is used as a DateTime custom format, e.g. "Air_[yyyyMMdd]" becomes
                    // "Air_" plus the eight-digit date of the record time. Replace covers repeats
                    // of a token, so later matches of it find nothing left.
                    string pattern = @"\[.*?\]";
                    string strSource = fileName;
                    Regex r = new Regex(pattern, RegexOptions.IgnoreCase);
                    MatchCollection results = r.Matches(strSource);
                    foreach (Match item in results)
                    {
                        string temp = item.Value.Trim(new char[] { '[', ']' });
                        fileName = fileName.Replace("[" + temp + "]", mindate.ToString(temp));
                    }
                }
                // 转换通用数据格式           结果文件名
                if (string.IsNullOrEmpty(DataPath))
                {
                    DataPath = mConfig.GetRootPath() + "/Datas/";
                }
                string tempDataPath = DataPath;
                // A path without the volume separator (':' on Windows) is treated as relative and
                // placed under the root path.
                if (tempDataPath.IndexOf(Path.VolumeSeparatorChar) < 0)     // 不是全路径
                {
                    tempDataPath = mConfig.GetRootPath() + "/" + DataPath + "/";
                }
                if (!Directory.Exists(tempDataPath))
                {
                    Directory.CreateDirectory(tempDataPath);
                }
                // The writer overwrites any existing file of that name and encodes with
                // Encoding.Default.
                FileName = tempDataPath + "/" + fileName + ".txt";
                sw = new StreamWriter(FileName, false, Encoding.Default);
                // 测量
                int max_name_len = 10;
                int max_RT_len = 7;
                int max_type_len = 5;
                int max_width_len = 7;
                int max_height_len = 12;
                int max_area_len = 12;
                int max_raw_len = 8;
                int max_raw_con = 10;
                foreach (var item in peaks.List)
                {
                    if (GetLenWithChinese(item.name) + 1 > max_name_len)
                    {
                        max_name_len = GetLenWithChinese(item.name) + 1;
                    }
                    if (GetLenWithChinese(item.rawCon.ToString("0.0000")) + 1 > max_raw_con)
                    {
                        max_raw_con = GetLenWithChinese(item.rawCon.ToString("0.0000")) + 1;
                    }
                    if (GetLenWithChinese(item.height.ToString("0.00000")) + 1 > max_height_len)
                    {
                        max_height_len = GetLenWithChinese(item.height.ToString("0.00000")) + 1;
                    }
                    if (GetLenWithChinese(item.area.ToString("0.00000")) + 1 > max_area_len)
                    {
                        max_area_len = GetLenWithChinese(item.area.ToString("0.00000")) + 1;
                    }
                }
                // The header is fixed text except for the data folder, sample name, device, time,
                // operator, sample size, method path and edit time, calibration source and file
                // time.
                sw.Write("数据文件: " + dataPath + "\r\n");
                sw.Write("样品名称: " + sampleName + "\r\n");
                sw.Write($"{profile.DeviceName} {record.Time}\r\n");
                sw.Write("\r\n");
                sw.Write("=====================================================================\r\n");
                sw.Write("操作者          : " + record.Operator + "\r\n");
                sw.Write("仪器            : " + profile.DeviceName + "                              位置 : 样品瓶 101\r\n");
                sw.Write("                                                    进样量 : " + profile.SampleSize + "\r\n");
                sw.Write("采集方法        : " + datameth.Path + "\r\n");
                sw.Write("最后修改        : " + datameth.EditedTime + "\r\n");
                sw.Write("分析方法        : " + info.CalibSource + "\r\n");
                sw.Write($"最后修改        : {fileinfo.LastWriteTime}\r\n");
                sw.Write("\r\n");
                sw.Write("=====================================================================\r\n");
                sw.Write("                               " + profile.ReportType + "                               \r\n");
                sw.Write("=====================================================================\r\n");
                sw.Write("\r\n");
                sw.Write("排序\u3000\u3000\u3000\u3000\u3000\u3000      :      信号\r\n");
                sw.Write("乘积因子:                     :      1.0000\r\n");
                sw.Write("稀释因子:                     :      1.0000\r\n");
                sw.Write("内标使用乘积因子和稀释因子\r\n");
                sw.Write("\r\n");
                sw.Write("\r\n");
                sw.Write("信号 1: FID1 A, 前部信号\r\n");
 
                    // Each heading is centred in its column width plus one, matching the single
                    // space that follows every data field. The content heading depends on
                    // ShowAmount, but the unit row always gets its last cell.
                    string LineStr1_Type = "";
                    LineStr1_Type += FormatTitle("峰", max_name_len + 1);
                    LineStr1_Type += FormatTitle("保留时间", max_RT_len + 1);
                    LineStr1_Type += FormatTitle("类型", max_type_len + 1);
                    LineStr1_Type += FormatTitle("峰宽", max_width_len + 1);
                    LineStr1_Type += FormatTitle("峰面积", max_area_len + 1);
                    LineStr1_Type += FormatTitle("峰高", max_height_len + 1);
                    LineStr1_Type += FormatTitle("峰面积", max_raw_len + 1);
                    if (profile.ShowAmount)
                    {
                        LineStr1_Type += FormatTitle("含量", max_raw_con + 1);
                    }
                    string LineStr2_Unit = "";
                    LineStr2_Unit += FormatTitle("#", max_name_len + 1);
                    LineStr2_Unit += FormatTitle("[min] ", max_RT_len + 1);
                    LineStr2_Unit += FormatTitle("   ", max_type_len + 1);
                    LineStr2_Unit += FormatTitle("[min] ", max_width_len + 1);
                    LineStr2_Unit += FormatTitle("[pA*s] ", max_area_len + 1);
                    LineStr2_Unit += FormatTitle("[pA]", max_height_len + 1);
                    LineStr2_Unit += FormatTitle("% ", max_raw_len + 1);
                    LineStr2_Unit += FormatTitle("  ", max_raw_con + 1);

                    // Each column becomes width dashes plus '|', so every cell spans width + 1
                    // like the data fields.
                    string title_type = "";
                    title_type += AddStr("-", max_name_len) + "|";
                    title_type += AddStr("-", max_RT_len) + "|";
                    title_type += AddStr("-", max_type_len) + "|";
                    title_type += AddStr("-", max_width_len) + "|";
                    title_type += AddStr("-", max_area_len) + "|";
                    title_type += AddStr("-", max_height_len) + "|";
                    title_type += AddStr("-", max_raw_len) + "|";
                    if (profile.ShowAmount)
                    {
                        title_type += AddStr("-", max_raw_con) + "|";
                    }

                sw.Write(LineStr1_Type + "\r\n");
                sw.Write(LineStr2_Unit + "\r\n");
                sw.Write(title_type + "\r\n");

                // Area, height and content sums cover every peak, unnamed ones included, while
                // xconsum only collects the percentages of printed rows.
                double sum_area = 0;
                double sum_hei = 0;

                double xconsum = 0;
                double xcontsum = 0;
                for (int i = 0; i < peaks.List.Count; i++)
                {
                    sum_area += peaks.List[i].area;
                    sum_hei += peaks.List[i].height;
                    xcontsum += peaks.List[i].rawCon;
                }
                // A zero sum becomes 1 so the percentage division cannot divide by zero; the
                // totals line then shows 1 for that sum.
                if (sum_area == 0)
                {
                    sum_area = 1;
                }
                if (sum_hei == 0)
                {
                    sum_hei = 1;
                }
                // Unnamed peaks are numbered 1, 2, ... in order only when ShowUnknownPeak is set;
                // otherwise they are left out of the table and of xconsum.
                count = 1;
                for (int i = 0; i < peaks.List.Count; i++)
                {
                    string name = peaks.List[i].name;
                    if (string.IsNullOrEmpty(name))
                    {
                        if (!profile.ShowUnknownPeak)
                        {
                            continue;
                        }
                        name = $"{count}";
                        count++;
                    }
                    // Fields are right-aligned by prefixing spaces up to their width; a wider
                    // value is printed whole and pushes later fields right.
                    while (GetLenWithChinese(name) < max_name_len)
                    {
                        name = " " + name;
                    }
                    string RT = peaks.List[i].apexTime.ToString("0.000");
                    while (RT.Length < max_RT_len)
                    {
                        RT = " " + RT;
                    }
                    // Every row shows the peak type as BB.
                    string type = $"BB";
                    while (type.Length < max_type_len)
                    {
                        type = " " + type;
                    }
                    string width = peaks.List[i].width.ToString("0.0000");
                    while (width.Length < max_width_len)
                    {
                        width = " " + width;
                    }
                    // "E5" gives five decimals and a signed three-digit exponent, and the
                    // replacements shorten small exponents. For example, 12345.6 becomes
                    // "1.23456E+004" and then "1.23456e4", while 0.0015 becomes "1.50000e-3".
                    string area = peaks.List[i].area.ToString("E5").Replace("E+00", "e").Replace("E-00", "e-");
                    while (area.Length < max_area_len)
                    {
                        area = " " + area;
                    }//峰面积
                    string height = peaks.List[i].height.ToString("E5").Replace("E+00", "e").Replace("E-00", "e-");
                    while (height.Length < max_height_len)
                    {
                        height = " " + height;
                    }//峰高
                    // Share of the total area, e.g. areas 30 and 70 give 30.00000 and 70.00000;
                    // xconsum reaches 100 only when no peak is skipped.
                    string xcon = (peaks.List[i].area * 100 / sum_area).ToString("0.00000");
                    xconsum += peaks.List[i].area * 100 / sum_area;
                    while (xcon.Length < max_raw_len)
                    {
                        xcon = " " + xcon;
                    }
                    string newxcon = peaks.List[i].rawCon.ToString("0.0000");
                    while (newxcon.Length < max_raw_con)
                    {
                        newxcon = " " + newxcon;
                    }
                    // With ShowAmount off the content field is blank, but the row still ends with
                    // its separating space.
                    if (!profile.ShowAmount)
                    {
                        newxcon = "";
                    }
                    sw.Write($"{name} {RT} {type} {width} {area} {height} {xcon} {newxcon}\r\n");
                }
                // "总量 :" is six display units wide, so max_name_len - 5 spaces make it as wide as
                // the name cell. The RT, type and width cells then bring the area total under its
                // column. Because max_name_len starts at 10, the count is never negative.
                string totalstr = "总量 :";
                totalstr += AddStr(" ", max_name_len - 6 + 1);
                totalstr += AddStr(" ", max_RT_len + 1);
                totalstr += AddStr(" ", max_type_len + 1);
                totalstr += AddStr(" ", max_width_len + 1);
                string totala = sum_area.ToString("E5").Replace("E+00", "e").Replace("E-00", "e-");
                while (totala.Length < max_area_len)
                {
                    totala = " " + totala;
                }
                string totalh = sum_hei.ToString("E5").Replace("E+00", "e").Replace("E-00", "e-");
                while (totalh.Length < max_height_len)
                {
                    totalh = " " + totalh;
                }
                string totalxcon = xconsum.ToString("0.000");
                while (totalxcon.Length < max_raw_len)
                {
                    totalxcon = " " + totalxcon;
                }
                string xxcont = xcontsum.ToString("0.0000");
                while (xxcont.Length < max_raw_con)
                {
                    xxcont = " " + xxcont;
                }

                // The totals line shows the area and height sums in the shortened exponent form,
                // the summed percentages to three decimals and the content sum to four.
                sw.Write(totalstr + totala + " " + totalh + " " + totalxcon + " " + xxcont + "\r\n");
                sw.Write("\r\n");
                sw.Write("=====================================================================\r\n");
                sw.Write("                          *** 报告结束 ***\r\n");
                sw.Write("\r\n");

                // The writer is cleared after closing so it is not closed twice.
                sw.Close();
                sw = null;
                return true;
            }
            catch (Exception ex)
            {
                // Logs message, inner exception and stack trace, closes the writer if the file was
                // already opened, and reports false.
                Log.Error(ex.Message + ex.InnerException?.ToString() + ex.StackTrace);
                if (sw != null)
                {
                    sw.Close();
                }
                return false;
            }

        }
    }
}
