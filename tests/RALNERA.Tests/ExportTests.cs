/*
 * Exercises two export helpers. The AI result cache must match the photo version and every
 * processing option. DoExcel's export of rejected roster rows is read back through ExcelData. The
 * cache test keys on a random md5 string, so entries left by earlier runs cannot give a false hit.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Xunit;

namespace RALNERA.Tests
{
    public class ExportTests
    {
        [Fact]
        public void AiResultIsReusedOnlyForSamePhotoVersionAndOptions()
        {
            // GetTempFileName creates an empty file, so the photo has a real last-write time that
            // the cache entry is tied to.
            string photo = Path.GetTempFileName();
            string md5 = Guid.NewGuid().ToString("N");
            byte[] processed;
            using (var bitmap = new Bitmap(2, 3))
            using (var ms = new MemoryStream())
            {
                bitmap.Save(ms, ImageFormat.Png);
                processed = ms.ToArray();
            }

            // The lookups below change one thing at a time, the last flag or the 307 by 378 size.
            // Each change on its own must miss the entry.
            AiCacheManager.SaveCache(md5, photo, true, false, 307, 378, true, processed);
            Assert.True(AiCacheManager.HasCache(md5, photo, true, false, 307, 378, true));
            Assert.False(AiCacheManager.HasCache(md5, photo, true, false, 307, 378, false));
            Assert.False(AiCacheManager.HasCache(md5, photo, true, false, 358, 441, true));
            using (Bitmap cached = AiCacheManager.LoadCacheBitmap(md5, photo, true, false, 307, 378, true))
            {
                Assert.Equal(new Size(2, 3), cached.Size);
            }

            // A photo taken again gets a new write time, so the old AI result no longer applies.
            File.SetLastWriteTimeUtc(photo, DateTime.UtcNow.AddMinutes(5));
            Assert.False(AiCacheManager.HasCache(md5, photo, true, false, 307, 378, true));
            File.Delete(photo);
        }

        [Fact]
        public void RejectedRosterRowsAreWrittenWithTheirReasonFirst()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xls");
            new DoExcel().exportErrorData(new List<ImportErrorItem>
            {
                new ImportErrorItem { ClassName = "一班", StudentName = "张三", PhotoName = "001", ErrorReason = "照片名称重复" }
            }, path);

            // With the header flag set to true, the first exported row becomes the column names,
            // so the reason heading must be column 0.
            DataTable table = new ExcelData().ExcelToDataTable(path, true);
            Assert.Equal("失败原因(请修正)", table.Columns[0].ColumnName);
            // Only the first four cells are compared, so any extra columns the export writes do
            // not affect the check.
            Assert.Equal(new object[] { "照片名称重复", "一班", "张三", "001" }, new[] { table.Rows[0][0], table.Rows[0][1], table.Rows[0][2], table.Rows[0][3] });
            File.Delete(path);
        }
    }
}
