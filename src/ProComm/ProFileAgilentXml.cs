/*
 * Turns one batch of result rows into a ChemStation-style XML report. Write walks the DataTable to
 * build per-peak ResultItems and takes the sample name and data path from the first usable rows.
 * It then reads Info.xml, the per-channel peak files and Method.xml from that data path. From
 * these it fills the report's acquisition, module, sample and result sections, builds the output
 * name from the configured pattern and passes the object to XmlWrite. Settings come from the
 * ProFileTrans singleton, so its Init must have run first. Any exception is logged and Write
 * returns false.
 */
using System.Data;
using System.Text;
using System.Text.RegularExpressions;
using PelteTor.Common;
using PelteTor.DataDef;
using PelteTor.Logger;
using PelteTor.Modules;

namespace PelteTor.Communication
{
    internal class ProFileAgilentXml : ProFileData
    {
        /// <summary>
        /// Returns XmlWrite's result, or false if any step throws; FileName is set to the output
        /// path just before writing.
        /// </summary>
        public override bool Write(DataTable datas)
        {
            StreamWriter writer = null;
            try
            {
                var cfg = ProFileTrans.GetInstance().UsrCfg.Agilent;
                ChemStationResult csr = new ChemStationResult();
                ResultRecord rr = new ResultRecord();
                string name = "", path = "";

                for (int i = 0; i < datas.Rows.Count; i++)
                {
                    string pName = datas.Rows[i][(int)ResultDef.DataName].ToString();
                    // Rows without a name add no ResultItem and cannot supply the sample name or
                    // data path.
                    if (string.IsNullOrEmpty(pName))
                    {
                        continue;
                    }
                    ResultItem ri = new ResultItem();
                    double rawCon = AConvert.ToDouble(datas.Rows[i][(int)IntegrationId.Concentration].ToString());
                    double normCon = AConvert.ToDouble(datas.Rows[i][13].ToString());
                    double factor = AConvert.ToDouble(datas.Rows[i][15].ToString());
                    ResultFlag rf = (ResultFlag)AConvert.ToInt32(datas.Rows[i][17].ToString());
                    // Only the first named row with a non-empty value sets name, and likewise
                    // path; later rows cannot overwrite them.
                    if (string.IsNullOrEmpty(name))
                    {
                        name = datas.Rows[i][(int)ResultRecordId.SampleName].ToString();
                    }
                    if (string.IsNullOrEmpty(path))
                    {
                        path = datas.Rows[i][(int)ResultRecordId.DataPath].ToString();
                    }
                    //转化单位 ug/L
                    rawCon = rawCon * factor * 1000;
                    // rawCon was scaled by factor and 1000 just above, e.g. 0.002 with factor 1.5
                    // becomes 3.
                    ri.RT = AConvert.ToDouble(datas.Rows[i][8].ToString());
                    ri.Area = AConvert.ToDouble(datas.Rows[i][(int)IntegrationId.Area].ToString());
                    ri.PeakT = datas.Rows[i][12].ToString();
                    ri.Name = pName;
                    ri.RawCon = rawCon;
                    ri.NormCon = normCon;
                    ri.Flag = rf;
                    rr.Results.Add(ri);
                }
                if (datas.Rows.Count > 0)
                {
                    // The time comes from row 0 even when that row was skipped for having no name;
                    // an empty table uses the current time in a format that Convert.ToDateTime
                    // below can parse.
                    rr.Time = datas.Rows[0][(int)ResultRecordId.BOTime].ToString();
                }
                else
                {
                    rr.Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                }

                // path holds the first non-empty DataPath seen; if no row gave one it stays empty
                // and the read targets "/Info.xml".
                var info = mConfig.XmlRead(path + "/Info.xml", typeof(DataInfo), false) as DataInfo;
                IntegResult integResult = new IntegResult();
                for (int i = 0; i < info.List.Count; i++)
                {
                    IntegResult it = mConfig.XmlRead<IntegResult>(path + "/" + info.List[i].Peaks, true);
                    integResult.List.AddRange(it.List);
                }
                var mtds = mConfig.XmlRead(path + "/Method.xml", typeof(MtdValues), false) as MtdValues;
                var integName = new FileInfo(path + "/" + info.List[0].IntegCalibs);

                // This parsed time supplies the date-format tokens of the file name further down.
                DateTime dateTime = Convert.ToDateTime(rr.Time);

                csr.Acquisition.InjectionTime = info.Time;
                csr.Acquisition.MethodPath = mtds.Path;
                csr.Acquisition.MethodLastModifiedBy = info.Operator;
                csr.Acquisition.MethodLastModifiedTime = mtds.EditedTime;

                csr.ModuleInformation.Add(new Module()
                {
                    ModuleName = cfg.DeviceName
                });

                // Takes the last segment of CalibSource without its extension; trailing slashes
                // are trimmed first so a folder path still yields its name, e.g.
                // "C:\cal\AirMix.m\" gives "AirMix".
                csr.SampleInformation.Method = Path.GetFileNameWithoutExtension(info.CalibSource.TrimEnd('\\').TrimEnd('/'));
                csr.SampleInformation.ResModDateTime = mtds.EditedTime;
                csr.SampleInformation.CalMethod = mtds.Path;
                csr.SampleInformation.InjectionDateTime = info.Time;
                csr.SampleInformation.SampleName = name;
                csr.SampleInformation.InjVolume = cfg.SampleSize;

                // LimsID comes from the bound method value whose Name equals the configured
                // LIMSIDName; if several match the last wins, and if none match it is not set
                // here.
                foreach (MtdValue mtd in info.BindSeqItem.BindMtdValues)
                {
                    if (mtd.Name == cfg.LIMSIDName)
                    {
                        csr.SampleInformation.LimsID = mtd.Params[0].Value.ToString();
                    }
                }

                // These two fixed items always come before the per-channel groups.
                csr.Results.Items.Add(new AgQuantCalc("Percent"));
                csr.Results.Items.Add(new AgQuantBase("Area"));

                // Each channel in Info.xml becomes one group: the channel name first, then its
                // peaks read again from that channel's peak file.
                foreach (var cha in info.List)
                {
                    AgResultsGroup group = new AgResultsGroup();
                    IntegResult intergResult = mConfig.XmlRead(path + "/" + cha.Peaks, typeof(IntegResult), false) as IntegResult;
                    group.Items.Add(cha.Name);
                    foreach (var peak in intergResult.List)
                    {
                        //去掉未命名的峰
                        if (!cfg.ShowUnknownPeak && string.IsNullOrEmpty(peak.name))
                        {
                            continue;
                        }
                        // Amount starts as the peak's own raw concentration and unit, and may be
                        // replaced below.
                        var ap = new AgPeak()
                        {
                            Name = peak.name,
                            Area = new AgValueWithUnit(cha.YUnit + "*s", peak.area),
                            Height = new AgValueWithUnit(cha.YUnit, peak.height),
                            Width = new AgValueWithUnit("min", peak.width),
                            Amount = new AgValueWithUnit(peak.unit, peak.rawCon),
                            SignalDesc = cha.Name
                        };

                        //使用归一法浓度值
                        if (ProFileTrans.GetInstance().UsrCfg.Agilent.IsNormal)
                        {
                            // The percent value is looked up by peak name among the rows collected
                            // above; with no match a fresh ResultItem supplies its default
                            // NormCon.
                            ResultItem ri = rr.Results.Find(a => a.Name == peak.name);
                            if (ri == null)
                            {
                                ri = new ResultItem();
                            }
                            ap.Amount = new AgValueWithUnit("%", ri.NormCon);
                        }
                        group.Items.Add(ap);
                    }
                    csr.Results.Items.Add(group);
                }

                string fileName = cfg.FileFormat;
                // A blank pattern falls back to "Air_" plus the injection time as yyyyMMddHHmm.
                if (string.IsNullOrWhiteSpace(fileName))
                {
                    fileName = "Air_[yyyyMMddHHmm]";
                }

                // [S] and [M] are replaced before the generic bracket pass, which would otherwise
                // pass S and M to DateTime.ToString as format strings.
                if (fileName.Contains("[S]"))
                {
                    fileName = fileName.Replace("[S]", name);
                }

                if (fileName.Contains("[M]"))
                {
                    fileName = fileName.Replace("[M]", mtds.Name);
                }

                if (fileName.Contains("["))
                {
                    // The lazy match keeps each bracket pair a separate token, e.g. "[yyyy]_[MM]"
                    // yields two tokens, not one.
                    string pattern = @"\[.*?\]";
                    string str = fileName;
                    Regex regex = new Regex(pattern, RegexOptions.IgnoreCase);
                    MatchCollection matches = regex.Matches(str);
                    foreach (Match match in matches)
                    {
                        string time = match.Value.Trim(new char[] { '[', ']' });
                        // Every remaining token is used as a DateTime format, so brackets brought
                        // in by the sample or method name are formatted the same way.
                        fileName = fileName.Replace("[" + time + "]", dateTime.ToString(time));
                    }
                }
                // The report always goes under DataPath with an .xml extension.
                FileName = DataPath + "/" + fileName + ".xml";
                Log.Info("将" + csr.SampleInformation.InjectionDateTime + "的数据存入" + FileName);
                return XmlWrite(FileName, csr);
            }
            catch (Exception e)
            {
                Log.Error(e.Message + e.InnerException + e.StackTrace);
                if (writer != null)
                {
                    writer.Close();
                }
                return false;
            }
        }

        /// <summary>
        /// Serializes sourceObj as UTF-16 XML to strPath, replacing any existing file; returns
        /// false for an empty path or on any exception, including a null sourceObj, which throws at
        /// GetType and ends in the catch.
        /// </summary>
        public bool XmlWrite(string strPath, object sourceObj,
                            System.Xml.Serialization.XmlSerializerNamespaces ns = null)
        {
            try
            {
                // Locking on this serializes concurrent writes through the same instance.
                lock (this)
                {
                    if (string.IsNullOrEmpty(strPath))
                    {
                        return false;
                    }
                    // Backslashes become forward slashes before the path is opened.
                    strPath = strPath.Replace("\\", "/");
                    Type type = null;
                    string temp = sourceObj.GetType().Name;
                    if (!string.IsNullOrWhiteSpace(strPath) && sourceObj != null)
                    {
                        type = (type != null) ? type : sourceObj.GetType();
                        // false means overwrite rather than append.
                        using (StreamWriter fs = new StreamWriter(strPath, false, Encoding.Unicode))
                        {
                            System.Xml.Serialization.XmlSerializer xmlser = String.IsNullOrWhiteSpace(temp)
                                ? new System.Xml.Serialization.XmlSerializer(type)
                                : new System.Xml.Serialization.XmlSerializer(type);
                            // Namespaces are passed only when the caller gives them; otherwise the
                            // serializer's default namespace handling applies.
                            if (null == ns)
                            {
                                xmlser.Serialize(fs, sourceObj);
                            }
                            else
                            {
                                xmlser.Serialize(fs, sourceObj, ns);
                            }
                            fs.Close();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message + ex.InnerException + ex.StackTrace);
                return false;
            }
            return true;
        }
    }
}
