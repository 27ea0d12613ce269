/*
 * Exports the newest stored record into an .xlsx template as a report. Like the .xls exporter,
 * Write ignores the table it receives, reloads the latest record from Sqliter, and saves to
 * FileData.xlsx in a .D directory built by ParseDataPath. The template is scanned for label text
 * in columns 1, 0 and 8 to fill sample, method and operator cells. The row whose column 0 contains
 * 名称 is the header row; its column labels decide which value goes into each column of the peak
 * rows written below it, and a total row follows the peaks.
 */
using Newtonsoft.Json;
using NPOI.SS.UserModel;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Logger;
using PelteTor.Modules;

namespace PelteTor.Communication
{
    class ProFileAgilentExcel2 : ProFileData
    {

        private IWorkbook _excel;
        private ISheet _ws;
        public override string GetFileName()
        {
            return "";
        }

        /// <summary>
        /// Turns a missing cell into an empty string so the label checks can call Contains without
        /// a null test.
        /// </summary>
        private string GetStringValue(ICell cell)
        {
            if (cell== null)
            {
                return "";
            }
            return cell.StringCellValue;
        }

        public override bool Write(DataTable datas)
        {
            try
            {

                string lastDate = Sqliter.GetInstance().GetLastInsertDate();
                DateTime fileDate = Convert.ToDateTime(Sqliter.GetInstance().GetResultDateFromInsertDate(lastDate));
                datas = Sqliter.GetInstance().GetRecord(fileDate, fileDate, 0, 1000, false);

                AgilentUsrCfg usrCfg = ProFileTrans.GetInstance().UsrCfg.Agilent;
                if (_excel != null)
                {
                    ExcelOper.Close();
                    _excel = null;
                }
                if (datas.Rows.Count < 1)
                {
                    return false;
                }

                string sampleName = datas.Rows[0][(int)ResultRecordId.SampleName].ToString();
                string injectTime = datas.Rows[0][(int)ResultRecordId.BOTime].ToString();
                string datafilepath = datas.Rows[0][(int)ResultRecordId.DataPath].ToString();
                // Column 7 of the first row supplies the value written beside the 信号 label.
                string signal = datas.Rows[0][7].ToString();

                string templatePath = mConfig.GetRootPath() + "/UsrCfg/ProComm_FileUsrCfg_Agilent2.xlsx";
                string saveDir = ParseDataPath(usrCfg.FileFormat, datas);
                if (saveDir == null)
                {
                    return false;
                }
                saveDir += ".D/";
                Log.Info("File Agilent Redeal data from " + injectTime);
                Log.Info("File Agilent Save to " + saveDir);

                if (!Directory.Exists(saveDir))
                {
                    Directory.CreateDirectory(saveDir);
                }

                FileName = saveDir + usrCfg.FileData + ".xlsx";


                _excel = ExcelOper.Read(templatePath, out _ws, 1);

                if (_ws.LastRowNum < 2)
                {
                    return false;
                }

                MtdValues method = mConfig.XmlRead(datafilepath + "/Method.xml", typeof(MtdValues), false) as MtdValues;
                DataInfo info = mConfig.XmlRead(datafilepath + "/Info.xml", typeof(DataInfo), false) as DataInfo;

                int startRow = -1;
                Dictionary<int, string> headers = new Dictionary<int, string>();

                // Each row is checked independently in three label columns: column 1 labels fill
                // column 4; column 0 labels fill column 2 or mark the header row; column 8 labels
                // fill column 10.
                for (int i = 0; i < _ws.LastRowNum; i++)
                {
                    string val0 = GetStringValue(_ws.GetRow(i).GetCell(0));
                    string val1 = GetStringValue(_ws.GetRow(i).GetCell(1));
                    string val8 = GetStringValue(_ws.GetRow(i).GetCell(8));

                    if (val1.Contains("样品名称"))
                    {
                        _ws.GetRow(i).GetCell(4).SetCellValue(sampleName);
                    }
                    else if (val1.Contains("数据文件"))
                    {
                        _ws.GetRow(i).GetCell(4).SetCellValue(info.RawPath);
                    }
                    else if (val1.Contains("仪器"))
                    {
                        _ws.GetRow(i).GetCell(4).SetCellValue(usrCfg.DeviceName);
                    }
                    else if (val1.Contains("进样体积"))
                    {
                        _ws.GetRow(i).GetCell(4).SetCellValue(usrCfg.SampleSize);
                    }
                    else if (val1.Contains("采集方法"))
                    {
                        _ws.GetRow(i).GetCell(4).SetCellValue(method.Name);
                    }
                    else if (val1.Contains("处理方法"))
                    {

                        _ws.GetRow(i).GetCell(4).SetCellValue(Path.GetFileName(info.CalibSource.TrimEnd('\\').TrimEnd('/')));
                    }

                    if (val0.Contains("信号"))
                    {
                        _ws.GetRow(i).GetCell(2).SetCellValue(signal);
                    }
                    else if (val0.Contains("名称"))
                    {
                        // Data rows start directly below the header row; if several rows match,
                        // the last one wins.
                        startRow = i + 1;
                        // Columns 0 to 49 are scanned; blank or missing header cells are left out,
                        // so only labelled columns receive data.
                        for (int j = 0; j < 50; j++)
                        {
                            if (_ws.GetRow(i).GetCell(j) != null)
                            {
                                string hdr = _ws.GetRow(i).GetCell(j).StringCellValue;
                                if (!string.IsNullOrWhiteSpace(hdr))
                                {
                                    headers[j] = hdr;
                                }
                            }
                        }
                    }

                    if (val8.Contains("操作者"))
                    {
                        _ws.GetRow(i).GetCell(10).SetCellValue(info.Operator);
                    }
                    else if (val8.Contains("进样日期"))
                    {
                        _ws.GetRow(i).GetCell(10).SetCellValue(injectTime);
                    }
                    else if (val8.Contains("类型"))
                    {
                        _ws.GetRow(i).GetCell(10).SetCellValue(info.BindSeqItem.SampleType.GetDescription());
                    }
                }

                double conSum = 0;
                // Without a header row there is nowhere to place peaks, so the export fails; the
                // open workbook is closed by the next call.
                if (startRow < 0)
                {
                    return false;
                }

                int num = 0;
                for (int i = 0; i < datas.Rows.Count; i++)
                {
                    string name = datas.Rows[i][(int)ResultDef.DataName].ToString();
                    // With ShowUnknownPeak off, unnamed peaks are skipped without advancing num,
                    // so the written rows stay contiguous.
                    if(!usrCfg.ShowUnknownPeak && string.IsNullOrEmpty(name))
                    {
                        continue;
                    }

                    double rt = AConvert.ToDouble(datas.Rows[i][8].ToString());
                    double area = AConvert.ToDouble(datas.Rows[i][(int)IntegrationId.Area].ToString());
                    double con = AConvert.ToDouble(datas.Rows[i][(int)IntegrationId.Concentration].ToString());
                    double unitFactor = AConvert.ToDouble(datas.Rows[i][15].ToString());

                    // The response factor is concentration per unit area, taken before the
                    // column-15 unit factor is applied; a zero area gives 0 instead of dividing.
                    // Concentration 0.5 with area 250 gives 0.002.
                    double factor = area == 0 ? 0 : con / area;
                    con = con * unitFactor;

                    IRow row = _ws.CreateRow(num + startRow);

                    // A header containing 名称 gets the name in its own check; the else-if chain
                    // then tests the other labels in order, and both 含量 and 浓度 columns receive the
                    // scaled concentration.
                    foreach(var p in headers)
                    {
                        if(p.Value.Contains("名称"))
                        {
                            row.CreateCell(p.Key).SetCellValue(name);
                        }
                        if ( p.Value.Contains("保留时间"))
                        {
                            row.CreateCell(p.Key).SetCellValue(rt.ToString("0.000"));
                        }
                        else if (p.Value.Contains("响应因子"))
                        {
                            row.CreateCell(p.Key).SetCellValue(factor.ToString("0.000"));
                        }
                        else if (p.Value.Contains("峰面积"))
                        {
                            row.CreateCell(p.Key).SetCellValue(area.ToString("0.000"));
                        }
                        else if (p.Value.Contains("含量"))
                        {
                            row.CreateCell(p.Key).SetCellValue(con.ToString("0.000"));

                        }
                        else if (p.Value.Contains("浓度"))
                        {
                            row.CreateCell(p.Key).SetCellValue(con.ToString("0.000"));
                        }
                        else if (p.Value.Contains("组"))
                        {
                            row.CreateCell(p.Key).SetCellValue("");
                        }
                    }

                    // conSum adds the scaled concentration of every written row, unnamed ones
                    // included when they are shown.
                    conSum += con;
                    num++;
                }
                // The total row goes directly below the last peak row: header row 9 with three
                // peaks gives data rows 10 to 12 and the total on row 13. The 总和 label goes one
                // column left of each 含量 column.
                if (num>0)
                {
                    IRow row = _ws.CreateRow(num + startRow);
                    foreach (var p in headers)
                    {
                        if (p.Value.Contains("含量"))
                        {
                            row.CreateCell(p.Key).SetCellValue(conSum.ToString("0.000"));
                            row.CreateCell(p.Key-1).SetCellValue("总和");
                        }
                    }
                }


                ExcelOper.Write(FileName);
                ExcelOper.Close();
                _excel = null;
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);

                return false;
            }
        }


    }
}
