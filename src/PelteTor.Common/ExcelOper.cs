/*
 * Keeps one workbook in a static field that every caller shares. Read opens it from a file,
 * ChangeSheet and Write act on it, and Close releases it and clears the field. So ChangeSheet and
 * Write need a Read first, and only one workbook is open at a time.
 */
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace PelteTor.Common
{
    /// <summary>
    /// Excel操作，保存当前打开的工作簿。sheet索引从0开始；.xls用HSSF，.xlsx用XSSF。
    /// </summary>
    public static class ExcelOper
    {
        static IWorkbook _workbook = null;

        public static IWorkbook Read(string path, out ISheet sheet, int sheetIndex)
        {
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                // Only a case-insensitive ".xlsx" ending selects XSSF; any other path is read as
                // the older binary format.
                if (path.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase))
                    _workbook = new XSSFWorkbook(fs);
                else
                    _workbook = new HSSFWorkbook(fs);
            }
            sheet = _workbook.GetSheetAt(sheetIndex);
            return _workbook;
        }

        public static ISheet ChangeSheet(int sheetIndex)
        {
            return _workbook.GetSheetAt(sheetIndex);
        }

        public static void Write(string path)
        {
            using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                _workbook.Write(fs);
            }
        }

        public static void Close()
        {
            _workbook?.Close();
            _workbook = null;
        }
    }
}
