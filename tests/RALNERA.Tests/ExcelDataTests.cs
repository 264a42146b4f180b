/*
 * Checks ExcelData against workbooks built during the test. A roster written with NPOI in XSSF
 * format must pass validation and read back into a DataTable. A plain-text file must fail
 * validation and give a reason. Each test instance gets its own temp folder: the constructor
 * creates it and Dispose, which xUnit calls after every test, removes it with all its contents.
 */
using System;
using System.Data;
using System.IO;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using RALNERA;
using Xunit;

namespace RALNERA.Tests
{
    public class ExcelDataTests : IDisposable
    {
        /// <summary>
        /// The GUID in "N" format, 32 hex digits with no dashes, keeps the folders of repeated or
        /// parallel runs apart.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "ExcelDataTests_" + Guid.NewGuid().ToString("N"));

        public ExcelDataTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            // Any exception from the recursive delete is swallowed, so a locked or already-removed
            // folder cannot fail a test that passed.
            try { Directory.Delete(folder, true); } catch { }
        }

        [Fact]
        public void ImportReadsRosterRowsUnderTheHeader()
        {
            // A project file (.vxp) holds xlsx content, as DoExcel saves it; the student number
            // is a numeric cell and row 2 is left out of the sheet.
            string path = Path.Combine(folder, "roster.vxp");
            IWorkbook workbook = new XSSFWorkbook();
            ISheet sheet = workbook.CreateSheet("0123456789abcdef");
            IRow header = sheet.CreateRow(0);
            string[] headers = { "班级", "姓名", "自定义照片名1(或学籍号)" };
            for (int i = 0; i < headers.Length; i++) header.CreateCell(i).SetCellValue(headers[i]);
            IRow first = sheet.CreateRow(1);
            first.CreateCell(0).SetCellValue("一年级1班");
            first.CreateCell(1).SetCellValue("张三");
            // The number is stored as a double; the expected "20230101" below requires the reader
            // to return it as text with no decimal part.
            first.CreateCell(2).SetCellValue(20230101d);
            // Row index 2 is never created, so the reader must pass over the missing row without
            // stopping and without adding a blank row.
            IRow second = sheet.CreateRow(3);
            second.CreateCell(0).SetCellValue("一年级2班");
            second.CreateCell(1).SetCellValue("李四");
            second.CreateCell(2).SetCellValue("G002");
            using (FileStream stream = File.Create(path)) workbook.Write(stream);

            ExcelData excel = new ExcelData();
            string error;
            Assert.True(excel.TryValidateWorkbook(path, out error));
            // The true argument makes row 0 the column names, which the Columns[0] check and the
            // count of two data rows rely on.
            DataTable table = excel.ExcelToDataTable(path, true);

            Assert.Equal(2, table.Rows.Count);
            Assert.Equal("班级", table.Columns[0].ColumnName);
            Assert.Equal(new object[] { "一年级1班", "张三", "20230101" }, table.Rows[0].ItemArray);
            Assert.Equal(new object[] { "一年级2班", "李四", "G002" }, table.Rows[1].ItemArray);
        }

        [Fact]
        public void UnreadableFileFailsValidationWithReason()
        {
            string path = Path.Combine(folder, "broken.xlsx");
            // Plain text is not an xlsx package, so opening it as a workbook fails.
            File.WriteAllText(path, "not a workbook");

            string error;
            bool valid = new ExcelData().TryValidateWorkbook(path, out error);

            Assert.False(valid);
            Assert.StartsWith("文件无法读取：", error);
        }
    }
}
