/*
 * Helpers for configuration files and loose values: XML reading and writing with XmlSerializer
 * that turns failures into null or false plus a log line, a root path that config paths are
 * appended to, a deep copy through XML, number conversion that yields 0 instead of throwing, and
 * enum descriptions.
 */
using System.ComponentModel;
using System.Reflection;
using System.Xml.Serialization;

namespace PelteTor.Common
{
    /// <summary>
    /// 配置文件的读写。所有配置路径都是 GetRootPath() + "/SysCfg/..." 或 "/UsrCfg/..."。
    /// </summary>
    public static class mConfig
    {
        /// <summary>
        /// 程序所在目录，不带结尾的分隔符。
        /// </summary>
        public static string GetRootPath()
        {
            // Trailing separators are trimmed so callers can append paths that begin with "/",
            // e.g. root + "/SysCfg/x.xml" ends up with exactly one separator.
            return AppContext.BaseDirectory.TrimEnd('/', '\\');
        }

        /// <summary>
        /// 读取XML文件，失败返回null。
        /// </summary>
        public static object XmlRead(string path, Type type, bool isLog)
        {
            try
            {
                // FileShare.ReadWrite lets the file be read while another handle has it open for
                // writing.
                using (var fs = new FileStream(path.Replace("\\", "/"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    return new XmlSerializer(type).Deserialize(fs);
                }
            }
            catch (Exception ex)
            {
                // Any failure, a missing file or bad XML alike, ends in null; isLog only decides
                // whether it is logged.
                if (isLog)
                {
                    Logger.Log.Error(path + ":" + ex.Message);
                }
            }
            return null;
        }

        public static T XmlRead<T>(string path, bool isLog) where T : class
        {
            return XmlRead(path, typeof(T), isLog) as T;
        }

        public static bool XmlWrite(string path, object obj)
        {
            try
            {
                path = path.Replace("\\", "/");
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                // FileMode.Create truncates an existing file before it is written.
                using (var fs = new FileStream(path, FileMode.Create))
                {
                    new XmlSerializer(obj.GetType()).Serialize(fs, obj);
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log.Error(path + ":" + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// 深拷贝，经XML序列化。
        /// </summary>
        public static T Clone<T>(T obj)
        {
            // Only what XmlSerializer writes, public fields and settable properties, survives the
            // copy, and T needs a public parameterless constructor.
            var serializer = new XmlSerializer(typeof(T));
            using (var ms = new MemoryStream())
            {
                serializer.Serialize(ms, obj);
                ms.Position = 0;
                return (T)serializer.Deserialize(ms);
            }
        }
    }

    /// <summary>
    /// 转换，null、DBNull、空或不能解析的值返回0。
    /// </summary>
    public static class AConvert
    {
        public static int ToInt32(object value)
        {
            // Non-string convertibles go through Convert, so 2.5 becomes 2 by banker's rounding
            // and an out-of-range value throws and yields 0; strings and DBNull are parsed as
            // text, so "12.5" fails integer parsing and gives 0.
            if (value is IConvertible && !(value is string) && !(value is DBNull))
            {
                try { return Convert.ToInt32(value); } catch { return 0; }
            }
            int.TryParse(value?.ToString(), out int ret);
            return ret;
        }

        public static double ToDouble(object value)
        {
            if (value is IConvertible && !(value is string) && !(value is DBNull))
            {
                try { return Convert.ToDouble(value); } catch { return 0; }
            }
            // Parsing uses the current culture, so the accepted decimal separator depends on the
            // machine's settings.
            double.TryParse(value?.ToString(), out double ret);
            return ret;
        }
    }

    public static class EnumExtensions
    {
        /// <summary>
        /// 枚举的Description特性，没有时返回名称。
        /// </summary>
        public static string GetDescription(this Enum value)
        {
            string name = value.ToString();
            // GetField finds nothing for a value that is not a single named member, such as 5 or a
            // combination of flags, and then the ToString text is returned.
            var attr = value.GetType().GetField(name)?.GetCustomAttribute<DescriptionAttribute>();
            return attr?.Description ?? name;
        }
    }
}
