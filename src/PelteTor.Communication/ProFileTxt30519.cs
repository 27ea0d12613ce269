/*
 * Writes a plain-text peak report for one measurement. Sample name, data folder and record time
 * are read from the table rows. From that folder it loads Info.xml, every peak file Info.xml
 * lists, and Method.xml. The output name comes from the configured pattern, and the file holds a
 * header, a fixed-width peak table and a line with the area and height totals. The name and
 * content columns grow to fit the data, measured in bytes of the file's encoding, while the other
 * columns keep fixed widths. Any failure is logged and returned as false.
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
    /// TXT格式数据
    /// </summary>
    class ProFileTxt30519 : ProFileData
    {
        /// <summary>
        /// Returns str repeated len times; a len of zero or less gives "", which the totals line
        /// meets when max_name_len is below 6.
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
        /// Width where each char above 127 counts as two and ASCII as one, e.g. "峰面积" is 6 and
        /// "[pA]" is 4; only the heading padding uses it.
        /// </summary>
        public static int GetStringLen(string str)
        {
            int iret = 0;
            string tstr = str;
            for (int i = 0; i < tstr.Length; i++)
            {
                if (tstr[i] > 127)
                {
                    iret += 2;
                }
                else
                {
                    iret += 1;
                }
            }
            return iret;
        }

        /// <summary>
        /// Pads str to at least len, alternating a trailing and then a leading space. For example,
        /// "峰" (2) in 5 goes "峰 ", " 峰 ", " 峰  ". The do-while always adds one trailing space, so a
        /// label already len wide comes back one wider: "保留时间" in 8 gives "保留时间 ".
        /// </summary>
        private string FormatTitle(string str, int len)
        {
            string tempstr = str;
            int currlen = GetStringLen(tempstr);
            do
            {
                tempstr += " ";
                currlen = GetStringLen(tempstr);
                if (currlen < len)
                {
                    tempstr = " " + tempstr;
                    currlen = GetStringLen(tempstr);
                }
            } while (currlen < len);
            return tempstr;
        }

        /// <summary>
        /// Returns true when the report is written. It returns false if Info.xml can't be read or
        /// has no list, or if any step throws. FileName holds the report path afterwards.
        /// </summary>
        public override bool Write(DataTable datas)
        {
            StreamWriter sw = null;
            try
            {
                AgilentUsrCfg profile = ProFileTrans.GetInstance().UsrCfg.Agilent;
                ResultRecord record = new ResultRecord();
                string sampleName = "";
                string dataPath = "";
                int count = 1;
                // Sample name and data folder come from the first row where each is non-empty.
                // Each row becomes a ResultItem whose content is concentration times the column-15
                // value times 1000, e.g. 0.004 × 2 × 1000 = 8.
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

                    raw = raw * conFactor * 1000;
                    item.RT = AConvert.ToDouble(datas.Rows[i][8].ToString());
                    item.Area = AConvert.ToDouble(datas.Rows[i][(int)IntegrationId.Area].ToString());
                    item.PeakT = datas.Rows[i][12].ToString();
                    item.Name = name;
                    item.RawCon = raw;
                    item.Flag = flag;
                    record.Results.Add(item);
                }
                // The first row's BOTime is the record time; with no rows the current local time
                // is used.
                if (datas.Rows.Count > 0)
                {
                    record.Time = datas.Rows[0][(int)ResultRecordId.BOTime].ToString();
                }
                else
                {
                    record.Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                }

                // The "as" cast yields null when the read returns any other type, and the check
                // below then reports a read error.
                DataInfo info = mConfig.XmlRead(dataPath + "/Info.xml", typeof(DataInfo), false) as DataInfo;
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
                    // Lists from every listed peak file are concatenated in order; this merged
                    // list drives the table and totals.
                    IntegResult tempitem = mConfig.XmlRead<IntegResult>(dataPath + "/" + info.List[i].Peaks, true);
                    peaks.List.AddRange(tempitem.List);
                }

                // The method is always read from Method.xml in the data folder, regardless of what
                // Info.xml names.
                MtdValues datameth = mConfig.XmlRead(dataPath + "/Method.xml", typeof(MtdValues), false) as MtdValues;
                
                // The first list entry's IntegCalibs file supplies the header's last-write time;
                // an empty list makes this index throw and Write returns false.
                FileInfo fileinfo = new FileInfo(dataPath + "/" + info.List[0].IntegCalibs);
                // record.Time must parse as a date and time because it fills the date tokens of
                // the name.
                DateTime mindate = System.Convert.ToDateTime(record.Time);
                string fileName = profile.FileFormat;
                // A blank pattern falls back to "Air_[yyyyMMddHHmm]"; [S] and [M] are replaced
                // next, so they never reach the date formatting.
                if (string.IsNullOrWhiteSpace(fileName))
                {
                    fileName = "Air_[yyyyMMddHHmm]";
                }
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
                    // Each non-greedy [...] match is formatted as a DateTime custom format, e.g.
                    // "[yyyyMMdd]" becomes the eight-digit date of the record time; Replace covers
                    // repeats of the same token.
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
                // 转换通用数据格式
                if (string.IsNullOrEmpty(DataPath))
                {
                    // The default is stored in DataPath itself; a path without the volume
                    // separator (':' on Windows) is then rooted under the root path.
                    DataPath = mConfig.GetRootPath() + "/Datas/";
                }
                string tempDataPath = DataPath;
                if (tempDataPath.IndexOf(Path.VolumeSeparatorChar) < 0)     // 不是全路径
                {
                    tempDataPath = mConfig.GetRootPath() + "/" + DataPath + "/";
                }
                if (!Directory.Exists(tempDataPath))
                {
                    Directory.CreateDirectory(tempDataPath);
                }
                FileName = tempDataPath + "/" + fileName + ".txt";
                // Overwrites any existing file, encoding with Encoding.Default.
                sw = new StreamWriter(FileName, false, Encoding.Default);
                // 测量
                int max_name_len = 4;
                int max_RT_len = 7;
                int max_width_len = 7;
                int max_area_len = 10;
                int max_height_len = 10;
                int max_parea_len = 8;
                int max_raw_len = 10;
                foreach (var item in peaks.List)
                {
                    if (Encoding.Default.GetByteCount(item.name) + 1 > max_name_len)
                    {
                        max_name_len = Encoding.Default.GetByteCount(item.name) + 1;
                    }
                    if (Encoding.Default.GetByteCount(item.rawCon.ToString("0.0000")) + 1 > max_raw_len)
                    {
                        max_raw_len = Encoding.Default.GetByteCount(item.rawCon.ToString("0.0000")) + 1;
                    }
                }
                // Fixed header text except for the data folder, sample name, device, time,
                // operator, sample size, method name and edit time, calibration source and file
                // time.
                sw.Write("数据文件: " + dataPath + "\r\n");
                sw.Write("样品名称: " + sampleName + "\r\n");
                sw.Write($"{profile.DeviceName} {record.Time}\r\n");
                sw.Write("\r\n");
                sw.Write("=====================================================================\r\n");
                sw.Write("操作者          : " + record.Operator + "\r\n");
                sw.Write("仪器            : " + profile.DeviceName + "                              位置 : 样品瓶 101\r\n");
                sw.Write("                                                    进样量 : " + profile.SampleSize + "\r\n");
                sw.Write("采集方法        : " + datameth.Name + "\r\n");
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

                string LineStr1_Type = "";
                    // Headings get column width plus one to match the space after each data field;
                    // the type column is a fixed 5 wide, matching the four-character "  BB" plus
                    // its space.
                    LineStr1_Type += FormatTitle("峰", max_name_len + 1);
                    LineStr1_Type += FormatTitle("保留时间", max_RT_len + 1);
                    LineStr1_Type += FormatTitle("类型", 5);
                    LineStr1_Type += FormatTitle("峰宽", max_width_len + 1);
                    LineStr1_Type += FormatTitle("峰面积", max_area_len + 1);
                    LineStr1_Type += FormatTitle("峰高", max_height_len + 1);
                    LineStr1_Type += FormatTitle("峰面积", max_parea_len + 1);
                    if (profile.ShowAmount)
                    {
                        LineStr1_Type += FormatTitle("含量", max_raw_len + 1);
                    }
                    string LineStr2_Unit = "";
                    LineStr2_Unit += FormatTitle("#", max_name_len + 1);
                    LineStr2_Unit += FormatTitle("[min] ", max_RT_len + 1);
                    LineStr2_Unit += FormatTitle("   ", 5);
                    LineStr2_Unit += FormatTitle("[min] ", max_width_len + 1);
                    LineStr2_Unit += FormatTitle("[pA*s] ", max_area_len + 1);
                    LineStr2_Unit += FormatTitle("[pA]", max_height_len + 1);
                    LineStr2_Unit += FormatTitle("% ", max_parea_len + 1);
                    LineStr2_Unit += FormatTitle("  ", max_raw_len + 1);

                    // Dashes per column followed by '|'; the type column has four dashes.
                    string title_type = "";
                    title_type += AddStr("-", max_name_len) + "|";
                    title_type += AddStr("-", max_RT_len) + "|";
                    title_type += AddStr("-", 4) + "|";
                    title_type += AddStr("-", max_width_len) + "|";
                    title_type += AddStr("-", max_area_len) + "|";
                    title_type += AddStr("-", max_height_len) + "|";
                    title_type += AddStr("-", max_parea_len) + "|";
                    if (profile.ShowAmount)
                    {
                        title_type += AddStr("-", max_raw_len) + "|";
                    }

                sw.Write(LineStr1_Type + "\r\n");
                sw.Write(LineStr2_Unit + "\r\n");
                sw.Write(title_type + "\r\n");

                // Area and height sums include unnamed peaks even when they are not printed; a
                // zero sum becomes 1 so the percentage division below cannot divide by zero.
                double sum_area = 0;
                double sum_hei = 0;
                for (int i = 0; i < peaks.List.Count; i++)
                {
                    sum_area += peaks.List[i].area;
                    sum_hei += peaks.List[i].height;
                }
                if (sum_area == 0)
                {
                    sum_area = 1;
                }
                if (sum_hei == 0)
                {
                    sum_hei = 1;
                }
                // Unnamed peaks are numbered 1, 2, ... only when ShowUnknownPeak is set; otherwise
                // they are skipped.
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
                    // The name is padded by its byte count in the file's encoding, the other
                    // fields by character count.
                    while (Encoding.Default.GetByteCount(name) < max_name_len)
                    {
                        name = " " + name;
                    }
                    string RT = peaks.List[i].apexTime.ToString("0.000");
                    while (RT.Length < max_RT_len)
                    {
                        RT = " " + RT;
                    }
                    string type = $"  BB";
                    string width = peaks.List[i].width.ToString("0.0000");
                    while (width.Length < max_width_len)
                    {
                        width = " " + width;
                    }
                    // "E5" writes a three-digit exponent, which the replacements shorten, e.g.
                    // 12345.6 becomes "1.23456e4" and 0.0015 becomes "1.50000e-3".
                    string area = peaks.List[i].area.ToString("E5").Replace("E+00", "e").Replace("E-00", "e-");
                    while (area.Length < max_area_len)
                    {
                        area = " " + area;
                    }
                    string height = peaks.List[i].height.ToString("E5").Replace("E+00", "e").Replace("E-00", "e-");
                    while (height.Length < max_height_len)
                    {
                        height = " " + height;
                    }
                    // Percentage of the summed area, e.g. areas 30 and 70 give 30.00000 and
                    // 70.00000.
                    string parea = (peaks.List[i].area * 100 / sum_area).ToString("0.00000");
                    while (parea.Length < max_parea_len)
                    {
                        parea = " " + parea;
                    }
                    string xcon = peaks.List[i].rawCon.ToString("0.0000");
                    while (xcon.Length < max_raw_len)
                    {
                        xcon = " " + xcon;
                    }
                    // With ShowAmount off the content field is empty, leaving only the trailing
                    // separator space.
                    if (!profile.ShowAmount)
                    {
                        xcon = "";
                    }
                    sw.Write($"{name} {RT} {type} {width} {area} {height} {parea} {xcon}\r\n");
                }
                string totalstr = "总量 :";
                // The padding after "总量 :" shrinks with the name width and is empty when
                // max_name_len - 6 is zero or negative.
                totalstr += AddStr(" ", max_name_len - 6);
                totalstr += AddStr(" ", max_RT_len + 1);
                totalstr += AddStr(" ", 5);
                totalstr += AddStr(" ", max_width_len + 1);
                // For a name width under 6, trailing spaces are cut, e.g. max_name_len 4 gives 4 +
                // 0 + 8 + 5 + 8 = 25 characters and keeps 24; at 5 the length stays the same.
                if (max_name_len < 6)
                {
                    totalstr = totalstr.Substring(0, totalstr.Length + max_name_len - 6 + 1);
                }
                string totala = sum_area.ToString("E5").Replace("E+00", "e").Replace("E-00", "e-");
                while (totala.Length < max_area_len)
                {
                    totala = " " + totala;
                }
                // A space separates the area total from the height total; no percentage or content
                // totals are written.
                totala += " ";
                string totalh = sum_hei.ToString("E5").Replace("E+00", "e").Replace("E-00", "e-");
                while (totalh.Length < max_height_len)
                {
                    totalh = " " + totalh;
                }
                sw.Write(totalstr + totala + totalh + "\r\n");
                sw.Write("\r\n");
                sw.Write("=====================================================================\r\n");
                sw.Write("                          *** 报告结束 ***\r\n");
                sw.Write("\r\n");

                // Clearing the writer keeps the catch block from closing it again.
                sw.Close();
                sw = null;
                return true;
            }
            catch (Exception ex)
            {
                // Logs message, inner exception and stack trace, closes the writer if the file was
                // opened, and returns false.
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
