/*
 * Defines the settings for a spreadsheet export, plus XML-serializable classes that model an
 * instrument result: acquisition, modules, sample information, peaks and grouped results. The
 * exporter's Write ignores the table it is given and reloads the most recently inserted record
 * from Sqliter. It fills key/value header cells of an .xls template with sample, method and
 * calibration details, then writes one row per result peak into another sheet. The workbook is
 * saved as FileData.xls inside a directory derived from FileFormat with a .D suffix, and is held
 * in _excel between calls so it can be closed before the next read.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Xml.Serialization;
using NPOI.SS.UserModel;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Logger;
using PelteTor.Modules;

namespace PelteTor.Communication
{
    /// <summary>
    /// User settings for the spreadsheet exports; this Write reads FileFormat, FileData,
    /// DeviceName, SampleSize and IsNormal, while ShowUnknownPeak is read by the .xlsx exporter.
    /// </summary>
    public class AgilentUsrCfg
    {
        public string ReportType = "面积百分比报告";
        public string DeviceName = "仪器1";

        /// <summary>
        /// Passed to ParseDataPath to build the output directory, to which Write appends .D/.
        /// </summary>
        public string FileFormat = "Air_yyyyMMddHH";
        public string FileData = "Data";
        public string SampleSize = "0.1 µl";
        /// <summary>
        /// When true, Write puts the percent-normalized value in column 13 instead of the scaled
        /// raw concentration.
        /// </summary>
        public bool IsNormal = false;
        public bool ShowUnknownPeak = true;
        public bool ShowAmount = true;
        public string LIMSIDName = "LIMS ID";
    }
    public class AgAcquisition
    {
        public string Version = "版本 01.00.20211101 Copyright © Dravobex Technologies";

        public string InstrumentName = "P5100";
        public string MethodPath = "";

        public string InjectionTime = "";
        public string MethodLastModifiedTime = "";
        public string MethodLastModifiedBy = "系统";
        public string MethodModifiedAtRun = "0";
        public string BarCode = "";
    }

    public class Module
    {
        public int Number = 1;
        public int NumberInModule = 1;
        public string ModuleName = "P5100";
        public string SerialNumber = "";
        public string FirmwareRevision = "";
        public string PartNumber = "P5100";


    }

    public class AgSampleInformation
    {
        public string Version = "版本 01.00.20211101 Copyright © Dravobex Technologies";

        public string SequencePath = "";

        public double Dilution = 1;
        public string InjVolume = "-2";
        public double ActInjVolume = -2;

        public int VialUnused = 0;
        public string AcqInstName = "mto-2";
        public int Location = 1;
        public int SeqLine = 0;
        public int Inj = 0;
        public string Method = "C2H2.M";
        public string Operator = "系统";
        public string InjectionDateTime = "26-Oct-17, 09:02:07";
        public string SampleName = "";
        public string SampleInfo = "";
        public int InternalStandardAmount = 0;
        public int IstdNum = 1;
        public double Multiplier = 1;
        public int SampleAmount = 0;
        public string MethodInfo = "";
        public string CalMethod = "D:\\MTO2\\METHOD\\C2H2OFF.M";
        public string ResModDateTime = "2017年11月7日 14:04:32";
        public string LimsID = "";
        public string LimsKField2 = "";
        public string LimsKField3 = "";

    }

    /// <summary>
    /// Serializes as an element whose Unit attribute carries the unit and whose text content is the
    /// number.
    /// </summary>
    public class AgValueWithUnit
    {
        [XmlAttribute(AttributeName = "Unit")]
        public string Unit { get; set; } = "";
        [XmlText]
        public double Value = 0;

        /// <summary>
        /// XmlSerializer needs a public parameterless constructor; this one delegates with an empty
        /// unit and zero.
        /// </summary>
        public AgValueWithUnit() : this("", 0) { }

        public AgValueWithUnit(string unit, double value)
        {
            Unit = unit;
            Value = value;
        }
    }

    public class AgPeak
    {
        public int CompoundID = 0;
        public string SignalDesc = "";
        public string PeakType = "";

        public AgValueWithUnit Area = new();

        public AgValueWithUnit Height = new();

        public AgValueWithUnit Width = new();

        public double Symmetry = 1;
        public string Name = "";//1-氮气

        public AgValueWithUnit Amount = new();





    }
    /// <summary>
    /// Wraps a single text value that becomes the element's content. The parameterless constructor
    /// runs after the Percent field initializer and sets Value to an empty string, so a
    /// default-constructed instance is empty, not Percent.
    /// </summary>
    public class AgQuantCalc
    {
        public AgQuantCalc() : this("") { }

        public AgQuantCalc(string v)
        {
            Value = v;
        }

        [XmlText]
        public string Value = "Percent";
    }
    /// <summary>
    /// Same shape as AgQuantCalc: the constructor assignment follows the Area initializer, so the
    /// parameterless constructor leaves Value empty.
    /// </summary>
    public class AgQuantBase
    {
        public AgQuantBase() : this("") { }

        public AgQuantBase(string v)
        {
            Value = v;
        }
        [XmlText]
        public string Value = "Area";
    }

    /// <summary>
    /// Holds ResultsGroupDescription strings and Peak elements in one list in document order; the
    /// XmlElement attributes choose the element name from each item's type, and XmlAnyElement keeps
    /// unrecognized elements as raw XML nodes on read.
    /// </summary>
    public class AgResultsGroup
    {
        [System.Xml.Serialization.XmlAnyElementAttribute()]
        [System.Xml.Serialization.XmlElementAttribute("ResultsGroupDescription", typeof(string))]
        [System.Xml.Serialization.XmlElementAttribute("Peak", typeof(AgPeak))]
        public System.Collections.Generic.List<object> Items
        {
            get
            {
                return this.itemsField;
            }
            set
            {
                this.itemsField = value;
            }
        }

        private System.Collections.Generic.List<object> itemsField = new();
    }
    /// <summary>
    /// Mixed list of QuantCalc, QuantBase and ResultsGroup children, mapped by item type in the
    /// same way as AgResultsGroup.
    /// </summary>
    public class AgResults
    {
        [System.Xml.Serialization.XmlAnyElementAttribute()]
        [System.Xml.Serialization.XmlElementAttribute("QuantCalc", typeof(AgQuantCalc))]
        [System.Xml.Serialization.XmlElementAttribute("QuantBase", typeof(AgQuantBase))]
        [System.Xml.Serialization.XmlElementAttribute("ResultsGroup", typeof(AgResultsGroup))]
        public System.Collections.Generic.List<object> Items
        {
            get
            {
                return this.itemsField;
            }
            set
            {
                this.itemsField = value;
            }
        }

        private System.Collections.Generic.List<object> itemsField = new();
    }

    /// <summary>
    /// Root object tying the acquisition, module list, sample information and results sections
    /// together for serialization.
    /// </summary>
    public class ChemStationResult
    {
        public AgAcquisition Acquisition = new AgAcquisition();
        public List<Module> ModuleInformation = new List<Module>();
        public AgSampleInformation SampleInformation = new AgSampleInformation();
        public AgResults Results = new AgResults();
    }


    class ProFileAgilent : ProFileData
    {
        /// <summary>
        /// Workbook read from the template; non-null while a workbook is open, so the next Write
        /// knows to close it first.
        /// </summary>
        private IWorkbook _excel;
        private ISheet _ws;

        /// <summary>
        /// Returns an empty string; Write sets FileName itself.
        /// </summary>
        public override string GetFileName()
        {
            return "";
        }

        public override bool Write(DataTable datas)
        {
            try
            {
                // The datas argument is replaced: the latest insert date is mapped to a result
                // date and that date's rows are loaded from Sqliter, so the export reflects the
                // newest stored record.
                string lastDate = Sqliter.GetInstance().GetLastInsertDate();
                DateTime fileDate = Convert.ToDateTime(Sqliter.GetInstance().GetResultDateFromInsertDate(lastDate));
                datas = Sqliter.GetInstance().GetRecord(fileDate, fileDate, 0, 1000, false);

                AgilentUsrCfg usrCfg = ProFileTrans.GetInstance().UsrCfg.Agilent;
                // A workbook left open by an earlier call, including one that threw before its own
                // Close, is closed here before a new template is read.
                if (_excel != null)
                {
                    ExcelOper.Close();
                    _excel = null;
                }
                if (datas.Rows.Count < 1)
                {
                    return false;
                }

                // Header values come from the first row only.
                string sampleName = datas.Rows[0][(int)ResultRecordId.SampleName].ToString();
                string injectTime = datas.Rows[0][(int)ResultRecordId.BOTime].ToString();
                string datafilepath = datas.Rows[0][(int)ResultRecordId.DataPath].ToString();

                string templatePath = mConfig.GetRootPath() + "/UsrCfg/ProComm_FileUsrCfg_Agilent.xls";
                string saveDir = ParseDataPath(usrCfg.FileFormat, datas);
                // A null path from ParseDataPath aborts the export; otherwise .D/ is appended and
                // the directory is created if absent.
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

                FileName = saveDir + usrCfg.FileData + ".xls";

                _excel = ExcelOper.Read(templatePath, out _ws, 1);

                // A template sheet whose last row index is below 2 (at most two rows) is rejected
                // before any cell is filled.
                if (_ws.LastRowNum < 2)
                {
                    return false;
                }

                // Method.xml and Info.xml in the record's data directory supply the method name
                // and path and the calibration source used by the key rows below.
                MtdValues method = mConfig.XmlRead(datafilepath + "/Method.xml", typeof(MtdValues), false) as MtdValues;
                DataInfo info = mConfig.XmlRead(datafilepath + "/Info.xml", typeof(DataInfo), false) as DataInfo;

                // Column 0 of each template row holds a key and column 1 receives its value; rows
                // without a key cell are skipped.
                for (int i = 0; i < _ws.LastRowNum; i++)
                {
                    ICell keyCell = _ws.GetRow(i).GetCell(0);
                    if (keyCell == null)
                    {
                        continue;
                    }
                    string key = keyCell.StringCellValue;

                    if (key.Contains("SampleName"))
                    {
                        _ws.GetRow(i).GetCell(1).SetCellValue(sampleName);
                    }
                    else if (key.Contains("InjDateTime"))
                    {
                        _ws.GetRow(i).GetCell(1).SetCellValue(injectTime);
                    }
                    else if (key.Contains("AcqInjTime"))
                    {
                        _ws.GetRow(i).GetCell(1).SetCellValue(injectTime);
                    }
                    else if (key.Contains("AcqInstName"))
                    {
                        _ws.GetRow(i).GetCell(1).SetCellValue(usrCfg.DeviceName);
                    }
                    else if (key.Contains("SampleAmount"))
                    {
                        _ws.GetRow(i).GetCell(1).SetCellValue(usrCfg.SampleSize);
                    }
                    else if (key.Contains("AcqMethPath"))
                    {
                        // AcqMethPath and AcqMethFile are tested before the shorter AcqMeth,
                        // because Contains for AcqMeth is also true for both and would otherwise
                        // claim their rows.
                        _ws.GetRow(i).GetCell(1).SetCellValue(method.Path);
                    }
                    else if (key.Contains("AcqMethFile"))
                    {
                        _ws.GetRow(i).GetCell(1).SetCellValue(method.Name);
                    }
                    else if (key.Contains("AcqMeth"))
                    {
                        _ws.GetRow(i).GetCell(1).SetCellValue(method.Name);
                    }
                    else if (key.Contains("DAMethPath"))
                    {
                        _ws.GetRow(i).GetCell(1).SetCellValue(info.CalibSource);
                    }
                    else if (key.Contains("DAMethFile"))
                    {
                        // Trailing separators are trimmed so GetFileName returns the last path
                        // segment; for a CalibSource ending in a separator it would otherwise
                        // return an empty string.
                        _ws.GetRow(i).GetCell(1).SetCellValue(Path.GetFileName(info.CalibSource.TrimEnd('\\').TrimEnd('/')));
                    }
                }

                // Result rows go to the sheet ExcelOper.ChangeSheet returns for 6, which replaces
                // _ws.
                _ws = ExcelOper.ChangeSheet(6);

                ResultRecord record = new ResultRecord();
                double conSum = 0;
                for (int i = 0; i < datas.Rows.Count; i++)
                {
                    string name = datas.Rows[i][(int)ResultDef.DataName].ToString();
                    double conRaw = AConvert.ToDouble(datas.Rows[i][(int)IntegrationId.Concentration].ToString());
                    // Column 13's stored value is read into NormCon but is overwritten below by
                    // the recomputed percentage.
                    double conNorm = AConvert.ToDouble(datas.Rows[i][13].ToString());
                    double conFactor = AConvert.ToDouble(datas.Rows[i][15].ToString());
                    ResultFlag flag = (ResultFlag)AConvert.ToInt32(datas.Rows[i][17].ToString());
                    if (string.IsNullOrEmpty(sampleName))
                    {
                        sampleName = datas.Rows[i][(int)ResultRecordId.SampleName].ToString();
                    }
                    // No factor of 1000 is applied here, unlike the text exporters: the value is
                    // concentration times the column-15 factor.
                    conRaw = conRaw * conFactor;

                    ResultItem item = new ResultItem();
                    item.Name = name;
                    item.RawCon = conRaw;
                    item.NormCon = conNorm;
                    item.Flag = flag;
                    record.Results.Add(item);
                    // Only named peaks count toward conSum, yet every item, unnamed ones included,
                    // gets a percentage against it.
                    if (!string.IsNullOrEmpty(item.Name))
                    {
                        conSum += item.RawCon;
                    }
                }
                // A zero sum becomes 1 to avoid dividing by zero, making each percentage RawCon ×
                // 100. Named peaks of 2 and 6 give conSum 8 and percentages 25 and 75.
                if (conSum == 0)
                {
                    conSum = 1;
                }
                foreach (ResultItem item in record.Results)
                {
                    item.NormCon = item.RawCon * 100 / conSum;
                }

                for (int i = 0; i < record.Results.Count; i++)
                {
                    // Rows start at index 1, leaving row 0 in place; column 2 gets a 1-based
                    // sequence number, column 12 the name and column 13 the value as text.
                    IRow row = _ws.CreateRow(i + 1);
                    row.CreateCell(2).SetCellValue((i + 1).ToString());
                    row.CreateCell(12).SetCellValue(record.Results[i].Name);
                    if (usrCfg.IsNormal)
                    {
                        row.CreateCell(13).SetCellValue(record.Results[i].NormCon.ToString());
                    }
                    else
                    {
                        row.CreateCell(13).SetCellValue(record.Results[i].RawCon.ToString());
                    }
                }

                // On success the workbook is saved to FileName and closed, and _excel is cleared
                // so the next call does not close it again.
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
