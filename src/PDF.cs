/*
 * Writes the photo confirmation sheet (照片信息确认表) of a photo export: an A4 grid, twenty
 * students a page, each with a thumbnail of the photo, the name, the class and the file name the
 * photo was exported under. It runs on CopyFile's worker thread, reports progress through the
 * same worker and stops, without writing a file, when the export is cancelled. PDFsharp's core
 * build has no fonts of its own, so a Chinese TrueType font is read from the system fonts folder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using PdfSharp;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace RALNERA
{
    class PDF
    {
        private const string FontFamilyName = "ConfirmSheetFont";
        private const int Columns = 5;
        private const int RowsPerPage = 4;
        private const double Margin = 28;
        private const double GridTop = 84;
        private const double GridBottomSpace = 40;
        private const int ThumbPixelWidth = 240;

        private static readonly object FontLock = new object();
        private static readonly char[] InvalidChars = new char[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' };
        private static readonly XPdfFontOptions FontOptions = new XPdfFontOptions(PdfFontEncoding.Unicode);

        /// <summary>
        /// Lists the students the photo loop exports (a photo on disk and inside the output
        /// scope). After each one it reports done * 100 / expectedCount, which can pass 100 when
        /// more photos are on disk than ImageOutput counted; CopyFile ignores those values. A
        /// cancel returns before the file is saved. Failures are logged, leave no file and return
        /// false, so the caller can tell the user while its later steps still run.
        /// </summary>
        public bool creatPdf(CopyFile copyFile, string pdfPath, List<Student> students, int expectedCount, FileOperate fo, Crypto crypto, ImageOutput imageOutput)
        {
            try
            {
                EnsureFontResolver();

                List<Student> sheetStudents = new List<Student>();
                foreach (Student student in students)
                {
                    if (fo.getPictureState(student, crypto) && imageOutput.isStudentInOutputScope(student))
                    {
                        sheetStudents.Add(student);
                    }
                }

                int perPage = Columns * RowsPerPage;
                int pageCount = Math.Max(1, (sheetStudents.Count + perPage - 1) / perPage);
                string photoSuffix = fo.getPhotoSuffix();
                string exportTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm");

                using (PdfDocument document = new PdfDocument())
                {
                    document.Info.Title = "照片信息确认表";
                    XGraphics gfx = AddSheetPage(document, 1, pageCount, sheetStudents.Count, exportTime);
                    double cellWidth = (gfx.PageSize.Width - Margin * 2) / Columns;
                    double cellHeight = (gfx.PageSize.Height - GridTop - GridBottomSpace) / RowsPerPage;

                    for (int i = 0; i < sheetStudents.Count; i++)
                    {
                        if (i > 0 && i % perPage == 0)
                        {
                            gfx.Dispose();
                            gfx = AddSheetPage(document, i / perPage + 1, pageCount, sheetStudents.Count, exportTime);
                        }

                        int slot = i % perPage;
                        double x = Margin + (slot % Columns) * cellWidth;
                        double y = GridTop + (slot / Columns) * cellHeight;
                        DrawStudentCell(gfx, copyFile, sheetStudents[i], fo.getPictureAdress(sheetStudents[i], crypto),
                            GetExportFileName(sheetStudents[i], i + 1, photoSuffix), x, y, cellWidth, cellHeight);

                        if (expectedCount > 0) copyFile.copyFileWorker.ReportProgress((i + 1) * 100 / expectedCount);
                        if (copyFile.isCopyFileCancel)
                        {
                            gfx.Dispose();
                            return true;
                        }
                    }

                    gfx.Dispose();
                    document.Save(pdfPath);
                }
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("生成照片信息确认表失败: " + ex.Message);
                LogReporter.ReportHandled(
                    "ExportPdf_Exception",
                    "导出照片时生成照片信息确认表发生未预期异常。",
                    ex);
                return false;
            }
        }

        /// <summary>
        /// The same name the photo loop writes: the display name with characters Windows forbids
        /// turned into '-', or "未命名 n" plus the suffix when the display name is blank.
        /// </summary>
        private static string GetExportFileName(Student student, int number, string photoSuffix)
        {
            string name = student.DisplayNameMain;
            if (string.IsNullOrWhiteSpace(name))
            {
                return "未命名 " + number.ToString() + photoSuffix;
            }
            foreach (char c in InvalidChars) name = name.Replace(c, '-');
            return name;
        }

        /// <summary>
        /// Adds an A4 page with the title, the head count and export time, and the page number.
        /// </summary>
        private static XGraphics AddSheetPage(PdfDocument document, int pageNumber, int pageCount, int studentCount, string exportTime)
        {
            PdfPage page = document.AddPage();
            page.Size = PageSize.A4;
            XGraphics gfx = XGraphics.FromPdfPage(page);
            double width = page.Width.Point;
            double height = page.Height.Point;
            gfx.DrawString("照片信息确认表", new XFont(FontFamilyName, 18, XFontStyleEx.Regular, FontOptions), XBrushes.Black,
                new XRect(0, Margin, width, 26), XStringFormats.Center);
            gfx.DrawString("共 " + studentCount + " 人    导出时间：" + exportTime, new XFont(FontFamilyName, 9, XFontStyleEx.Regular, FontOptions),
                XBrushes.DimGray, new XRect(0, Margin + 30, width, 14), XStringFormats.Center);
            gfx.DrawString("第 " + pageNumber + " / " + pageCount + " 页", new XFont(FontFamilyName, 8, XFontStyleEx.Regular, FontOptions),
                XBrushes.DimGray, new XRect(0, height - GridBottomSpace + 12, width, 12), XStringFormats.Center);
            return gfx;
        }

        /// <summary>
        /// A bordered cell: the thumbnail fitted into its box without stretching, then name, class and exported
        /// file name, each shrunk until it fits the cell's width. An unreadable photo leaves the
        /// box empty.
        /// </summary>
        private static void DrawStudentCell(XGraphics gfx, CopyFile copyFile, Student student, string photoPath, string fileName,
            double x, double y, double width, double height)
        {
            gfx.DrawRectangle(XPens.LightGray, x, y, width, height);

            XRect box = new XRect(x + 12, y + 6, width - 24, height - 6 - 3 * 14 - 12);
            gfx.DrawRectangle(XPens.Gainsboro, box);
            using (Bitmap thumb = copyFile.adjustImageSize(photoPath, ThumbPixelWidth, 0))
            {
                if (thumb != null)
                {
                    MemoryStream stream = new MemoryStream();
                    thumb.Save(stream, ImageFormat.Jpeg);
                    stream.Position = 0;
                    XImage image = XImage.FromStream(stream);
                    double scale = Math.Min(box.Width / thumb.Width, box.Height / thumb.Height);
                    double drawWidth = thumb.Width * scale;
                    double drawHeight = thumb.Height * scale;
                    gfx.DrawImage(image, box.X + (box.Width - drawWidth) / 2, box.Y + (box.Height - drawHeight) / 2, drawWidth, drawHeight);
                }
            }

            double textTop = box.Bottom + 6;
            DrawFittedString(gfx, student.studentName, 10, XBrushes.Black, new XRect(x + 3, textTop, width - 6, 14));
            DrawFittedString(gfx, string.IsNullOrWhiteSpace(student.className) ? "未命名班级" : student.className, 8, XBrushes.DimGray,
                new XRect(x + 3, textTop + 14, width - 6, 14));
            DrawFittedString(gfx, fileName, 8, XBrushes.DimGray, new XRect(x + 3, textTop + 28, width - 6, 14));
        }

        private static void DrawFittedString(XGraphics gfx, string text, double size, XBrush brush, XRect rect)
        {
            if (string.IsNullOrEmpty(text)) return;
            XFont font = new XFont(FontFamilyName, size, XFontStyleEx.Regular, FontOptions);
            while (size > 4 && gfx.MeasureString(text, font).Width > rect.Width)
            {
                size -= 0.5;
                font = new XFont(FontFamilyName, size, XFontStyleEx.Regular, FontOptions);
            }
            gfx.DrawString(text, font, brush, rect, XStringFormats.Center);
        }

        /// <summary>
        /// PDFsharp takes one resolver per process and refuses a change once fonts were used, so
        /// it is set only while none is set.
        /// </summary>
        private static void EnsureFontResolver()
        {
            lock (FontLock)
            {
                if (GlobalFontSettings.FontResolver == null)
                {
                    GlobalFontSettings.FontResolver = new ChineseFontResolver();
                }
            }
        }

        /// <summary>
        /// Answers every family with the first Chinese TrueType font found in the system fonts
        /// folder. PDFsharp cannot read font collections (.ttc), so 微软雅黑 and 宋体 are not
        /// among them; 黑体 ships with every Chinese Windows.
        /// </summary>
        private class ChineseFontResolver : IFontResolver
        {
            private static readonly string[] FontFiles = new string[] { "simhei.ttf", "Deng.ttf", "simkai.ttf", "simfang.ttf" };
            private byte[] fontBytes;

            public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
            {
                return new FontResolverInfo(FontFamilyName);
            }

            public byte[] GetFont(string faceName)
            {
                if (fontBytes != null) return fontBytes;

                string fontsFolder = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
                foreach (string fontFile in FontFiles)
                {
                    string path = Path.Combine(fontsFolder, fontFile);
                    if (File.Exists(path))
                    {
                        fontBytes = File.ReadAllBytes(path);
                        return fontBytes;
                    }
                }
                throw new FileNotFoundException("系统字体文件夹中没有可用的中文字体（黑体/等线/楷体/仿宋）。", fontsFolder);
            }
        }
    }
}
