/*
 * Reads the first sheet of a roster or project workbook (.xlsx, .xls or .vxp) into a DataTable for
 * the importer, and tells the recovery check why a file cannot be read. DoExcel always writes
 * xlsx content whatever the extension, so the format is taken from the file's content rather
 * than from its name.
 */
using NPOI.SS.UserModel;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;

namespace RALNERA
{
    public class ExcelData
    {
        private static readonly HashSet<string> SupportedExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".xlsx",
            ".xls",
            ".vxp"
        };

        /// <summary>
        /// With firstRowIsHeader the sheet's first row names the columns and is not returned as
        /// data. Every cell is read as text, and rows NPOI does not hold are skipped. A sheet with
        /// no rows gives an empty table; a file that cannot be opened gives null.
        /// </summary>
        public DataTable ExcelToDataTable(string filePath, bool firstRowIsHeader)
        {
            try
            {
                IWorkbook workbook = OpenWorkbook(filePath);
                if (workbook.NumberOfSheets < 1) return null;

                DataTable data = new DataTable();

                ISheet sheet = workbook.GetSheetAt(0);
                int startRow = sheet.FirstRowNum;
                IRow firstRow = sheet.GetRow(startRow);
                if (firstRow == null) return data;

                if (firstRowIsHeader)
                {
                    for (int j = 0; j < firstRow.LastCellNum; j++)
                    {
                        string columnName = GetCellText(firstRow.GetCell(j)).Trim();
                        // A blank or repeated header gets the default column name.
                        if (columnName == "" || data.Columns.Contains(columnName))
                        {
                            data.Columns.Add();
                        }
                        else
                        {
                            data.Columns.Add(columnName);
                        }
                    }
                    startRow++;
                }

                for (int i = startRow; i <= sheet.LastRowNum; i++)
                {
                    IRow row = sheet.GetRow(i);
                    if (row == null) continue;

                    // Rows wider than the header add unnamed columns, so an extra cell is kept.
                    while (data.Columns.Count < row.LastCellNum)
                    {
                        data.Columns.Add();
                    }

                    DataRow dataRow = data.NewRow();
                    for (int j = 0; j < row.LastCellNum; j++)
                    {
                        dataRow[j] = GetCellText(row.GetCell(j));
                    }
                    data.Rows.Add(dataRow);
                }

                return data;
            }
            catch (Exception ex)
            {
                Console.WriteLine("读取Excel失败: " + ex.Message);
                LogReporter.ReportHandled(
                    "ExcelRead_Exception",
                    "读取 Excel 名单时发生未预期异常。",
                    ex);
                return null;
            }
        }

        /// <summary>
        /// True when the file opens as a workbook with at least one sheet. Otherwise error says
        /// why: a missing file, an unsupported type, no sheet, or the reader's own message.
        /// </summary>
        public bool TryValidateWorkbook(string filePath, out string error)
        {
            error = null;

            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                error = "文件不存在。";
                return false;
            }

            if (!SupportedExtensions.Contains(Path.GetExtension(filePath)))
            {
                error = "文件类型不支持。";
                return false;
            }

            try
            {
                IWorkbook workbook = OpenWorkbook(filePath);
                if (workbook.NumberOfSheets < 1)
                {
                    error = "文件中没有工作表。";
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                error = "文件无法读取：" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// FileShare.ReadWrite, as in DoExcel, lets a file that another program holds open still
        /// be read. WorkbookFactory picks xls or xlsx from the content.
        /// </summary>
        private static IWorkbook OpenWorkbook(string filePath)
        {
            if (!SupportedExtensions.Contains(Path.GetExtension(filePath)))
            {
                throw new NotSupportedException("文件类型不支持。");
            }

            using (FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                return WorkbookFactory.Create(stream);
            }
        }

        /// <summary>
        /// Formulas give their cached result. Numbers are written without grouping or exponent, so
        /// a student number stored as 20230101 reads "20230101"; date cells read yyyy-MM-dd.
        /// </summary>
        private static string GetCellText(ICell cell)
        {
            if (cell == null) return "";

            CellType type = cell.CellType == CellType.Formula ? cell.CachedFormulaResultType : cell.CellType;
            switch (type)
            {
                case CellType.String:
                    return cell.StringCellValue ?? "";
                case CellType.Numeric:
                    if (DateUtil.IsCellDateFormatted(cell))
                    {
                        return cell.DateCellValue.HasValue ? cell.DateCellValue.Value.ToString("yyyy-MM-dd") : "";
                    }
                    return cell.NumericCellValue.ToString("0.##########", CultureInfo.InvariantCulture);
                case CellType.Boolean:
                    return cell.BooleanCellValue ? "TRUE" : "FALSE";
                default:
                    return "";
            }
        }
    }
}
