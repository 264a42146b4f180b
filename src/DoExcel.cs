/*
 * Builds student rosters as NPOI workbooks and writes them to disk. Project saves create the sheet
 * with CreateStudentWorkbook and write it with WriteWorkbookAtomically, which goes through a temp
 * file. They then copy the result into two backup directories under one shared batch id, trim each
 * directory to its newest files, and hand the resulting paths to FileOperate. All writers that
 * touch project files take the static SaveFileLock, so saves, sheet renames, template exports and
 * session snapshots never overlap in this process. The export methods return in-memory .xls
 * workbooks for the caller to write, and exportErrorData writes its report itself.
 */
using NPOI.HSSF.UserModel;
using NPOI.HSSF.Util;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace RALNERA
{
    /// <summary>
    /// Instance methods keep no per-instance state; every shared piece (lock, extension set, backup
    /// limit) is static, so separate DoExcel instances still serialize against each other.
    /// </summary>
    class DoExcel
    {
        /// <summary>
        /// Limit per backup directory, applied by PruneBackupDirectory after each snapshot; the
        /// preserved primary file does not count toward it.
        /// </summary>
        private const int MaxBackupFiles = 20;
        /// <summary>
        /// Static, so it is shared by every DoExcel instance; it keeps a save, a rename and a
        /// snapshot from building temp files and replacing the same target at the same time.
        /// </summary>
        private static readonly object SaveFileLock = new object();
        /// <summary>
        /// Set under SaveFileLock just before CreateStudentWorkbook and cleared by it, so only that
        /// one workbook is built in the .xls format.
        /// </summary>
        private static bool createXlsWorkbook;
        /// <summary>
        /// Case-insensitive, so ".XLSX" matches. It decides both which extension a save keeps and
        /// which files pruning counts and may delete.
        /// </summary>
        private static readonly HashSet<string> SupportedProjectExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".xlsx",
            ".xls",
            ".vxp"
        };

        /// <summary>
        /// Backup folder next to the executable; one of the two places each save batch is copied
        /// to.
        /// </summary>
        public static string GetRootExcelBackupDirectory()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "excels");
        }

        /// <summary>
        /// Second backup folder under the user's roaming application data; it is also where a
        /// fallback primary file is created when no usable configured path exists.
        /// </summary>
        public static string GetAppDataExcelBackupDirectory()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "学籍拍照助手", "excels");
        }

        /// <summary>
        /// Folder for the single recovery snapshot; it is not pruned by this class.
        /// </summary>
        public static string GetSessionSnapshotDirectory()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "学籍拍照助手", "session");
        }

        /// <summary>
        /// Fixed name, so every SaveCurrentSessionSnapshot call overwrites the same file instead of
        /// accumulating copies.
        /// </summary>
        public static string GetCurrentSessionSnapshotPath()
        {
            return Path.Combine(GetSessionSnapshotDirectory(), "current-session.vxp");
        }

        private static void EnsureDirectoryExists(string directoryPath)
        {
            if (!Directory.Exists(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }
        }

        /// <summary>
        /// Used to tell whether the configured primary path points into a backup folder. Returns
        /// false on blank input or when either path cannot be normalized.
        /// </summary>
        private static bool IsPathUnderDirectory(string filePath, string directoryPath)
        {
            if (string.IsNullOrWhiteSpace(filePath) || string.IsNullOrWhiteSpace(directoryPath))
            {
                return false;
            }

            try
            {
                string fullFilePath = Path.GetFullPath(filePath);
                // Trailing separators are trimmed and exactly one is appended, so "C:\app\excels\"
                // and "C:\app\excels" compare the same.
                string fullDirectoryPath = Path.GetFullPath(directoryPath).TrimEnd(
                    Path.DirectorySeparatorChar,
                    Path.AltDirectorySeparatorChar);
                // The added separator stops sibling folders from matching: with directory
                // "C:\app\excels", the file "C:\app\excels2\a.xlsx" does not start with
                // "C:\app\excels\" and returns false.
                string normalizedDirectory = fullDirectoryPath + Path.DirectorySeparatorChar;
                return fullFilePath.StartsWith(normalizedDirectory, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Creates the directory if needed and returns a new name in the form yyyy-MM-dd_HHmmss_fff
        /// plus extension. A blank extension becomes ".xlsx", and "xls" becomes ".xls". Two calls
        /// within the same millisecond would produce the same name.
        /// </summary>
        private static string CreateTimestampedFilePath(string directoryPath, string extension)
        {
            EnsureDirectoryExists(directoryPath);
            string normalizedExtension = string.IsNullOrWhiteSpace(extension) ? ".xlsx" : extension;
            if (!normalizedExtension.StartsWith("."))
            {
                normalizedExtension = "." + normalizedExtension;
            }
            string timestamp = DateTime.Now.ToString("yyyy-MM-dd_HHmmss_fff");
            return Path.Combine(directoryPath, timestamp + normalizedExtension);
        }

        /// <summary>
        /// Batch id is the millisecond timestamp, an underscore and the first 8 of the 32 hex
        /// digits of a new GUID. Both backup copies of one save share it, and it is stored in the
        /// config as LastProjectSaveBatchId.
        /// </summary>
        private static string CreateSaveBatchId()
        {
            return DateTime.Now.ToString("yyyy-MM-dd_HHmmss_fff") + "_" + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        /// <summary>
        /// Same extension normalization as CreateTimestampedFilePath, but the file name is the
        /// shared batch id, so the two backup folders hold identically named copies of one save.
        /// </summary>
        private static string CreateBatchBackupPath(string directoryPath, string extension, string batchId)
        {
            EnsureDirectoryExists(directoryPath);
            string normalizedExtension = string.IsNullOrWhiteSpace(extension) ? ".xlsx" : extension;
            if (!normalizedExtension.StartsWith("."))
            {
                normalizedExtension = "." + normalizedExtension;
            }
            return Path.Combine(directoryPath, batchId + normalizedExtension);
        }

        /// <summary>
        /// Keeps the target's own extension only when it is .xlsx, .xls or .vxp in any case;
        /// anything else, including no extension, maps to ".xlsx" for the backup copies.
        /// </summary>
        private static string GetProjectFileExtension(string filePath)
        {
            string extension = Path.GetExtension(filePath);
            if (string.IsNullOrWhiteSpace(extension) || !SupportedProjectExtensions.Contains(extension))
            {
                return ".xlsx";
            }
            return extension;
        }

        /// <summary>
        /// Builds the seven-column project sheet, with the header in row 0 and one row per student
        /// from row 1. A null collection produces a header-only sheet, and a null student produces
        /// a row of empty strings. The workbook is XSSF (xlsx format) unless createXlsWorkbook was
        /// set, in which case it is HSSF (.xls format). With protectUuidColumn, data cells get explicit locked/unlocked styles and
        /// the sheet is protected so only the UUID column is read-only.
        /// </summary>
        private static IWorkbook CreateStudentWorkbook(ObservableCollection<Student> students, string projectId, bool protectUuidColumn = false)
        {
            ObservableCollection<Student> sourceStudents = students ?? new ObservableCollection<Student>();
            IWorkbook workbook = createXlsWorkbook ? new HSSFWorkbook() : new XSSFWorkbook();
            createXlsWorkbook = false;
            // A null projectId falls back to a fixed default sheet name; any other value is used
            // as given.
            ISheet sheet = workbook.CreateSheet(projectId ?? "学生数据");
            // Row heights are in twentieths of a point, so 20 * 20 = 400 gives 20-point rows.
            sheet.DefaultRowHeight = 20 * 20;
            sheet.DefaultColumnWidth = 20;

            ICellStyle headerStyle = workbook.CreateCellStyle();
            headerStyle.Alignment = HorizontalAlignment.Center;
            headerStyle.VerticalAlignment = VerticalAlignment.Center;
            IFont headerFont = workbook.CreateFont();
            headerFont.FontName = "宋体";
            headerFont.FontHeightInPoints = 14;
            headerFont.IsBold = true;
            headerStyle.SetFont(headerFont);

            ICellStyle dataStyle = workbook.CreateCellStyle();
            dataStyle.Alignment = HorizontalAlignment.Left;
            dataStyle.VerticalAlignment = VerticalAlignment.Center;
            IFont dataFont = workbook.CreateFont();
            dataFont.FontName = "宋体";
            dataFont.FontHeightInPoints = 12;
            dataStyle.SetFont(dataFont);

            // Both stay null unless protection is on; the row loop then uses dataStyle for every
            // cell, so they are never read while null.
            ICellStyle editableDataStyle = null;
            ICellStyle protectedDataStyle = null;
            if (protectUuidColumn)
            {
                editableDataStyle = workbook.CreateCellStyle();
                editableDataStyle.Alignment = HorizontalAlignment.Left;
                editableDataStyle.VerticalAlignment = VerticalAlignment.Center;
                // Cells only become editable under sheet protection when their style is explicitly
                // unlocked; Excel treats cells as locked by default.
                editableDataStyle.IsLocked = false;
                editableDataStyle.SetFont(dataFont);

                protectedDataStyle = workbook.CreateCellStyle();
                protectedDataStyle.Alignment = HorizontalAlignment.Left;
                protectedDataStyle.VerticalAlignment = VerticalAlignment.Center;
                protectedDataStyle.IsLocked = true;
                protectedDataStyle.SetFont(dataFont);
            }

            // Column order here must match the cell indexes written below, with UUID always at
            // index 6.
            IRow headerRow = sheet.CreateRow(0);
            headerRow.Height = 20 * 20;
            string[] headers = new string[]
            {
                "班级",
                "姓名",
                "自定义照片名1(或学籍号)",
                "自定义照片名2(或身份证号)_选填",
                "学校标识码(选填)",
                "班号(选填)",
                "UUID(系统生成勿改)"
            };
            for (int i = 0; i < headers.Length; i++)
            {
                ICell cell = headerRow.CreateCell(i);
                cell.SetCellValue(headers[i]);
                cell.CellStyle = headerStyle;
            }

            for (int i = 0; i < sourceStudents.Count; i++)
            {
                Student student = sourceStudents[i];
                IRow row = sheet.CreateRow(i + 1);
                // Without protection, both aliases point to the same dataStyle, so locked and
                // unlocked rows look identical.
                ICellStyle editableStyle = protectUuidColumn ? editableDataStyle : dataStyle;
                ICellStyle protectedStyle = protectUuidColumn ? protectedDataStyle : dataStyle;

                ICell classCell = row.CreateCell(0);
                classCell.CellStyle = editableStyle;
                classCell.SetCellValue(student?.className ?? "");

                ICell nameCell = row.CreateCell(1);
                nameCell.CellStyle = editableStyle;
                nameCell.SetCellValue(student?.studentName ?? "");

                ICell photoNameCell = row.CreateCell(2);
                photoNameCell.CellStyle = editableStyle;
                photoNameCell.SetCellValue(student?.photoName ?? "");

                ICell photoName2Cell = row.CreateCell(3);
                photoName2Cell.CellStyle = editableStyle;
                photoName2Cell.SetCellValue(student?.photoName2 ?? "");

                ICell schoolIDCell = row.CreateCell(4);
                schoolIDCell.CellStyle = editableStyle;
                schoolIDCell.SetCellValue(student?.schoolID ?? "");

                ICell classIDCell = row.CreateCell(5);
                classIDCell.CellStyle = editableStyle;
                classIDCell.SetCellValue(student?.classID ?? "");

                // UUID is the only cell given the locked style, so in the batch-update template it
                // is the one data column a user cannot edit.
                ICell uuidCell = row.CreateCell(6);
                uuidCell.CellStyle = protectedStyle;
                uuidCell.SetCellValue(student?.UUID ?? "");
            }

            // Header and unwritten cells keep Excel's default locked state, so under protection
            // only the six data columns of real student rows are editable.
            if (protectUuidColumn)
            {
                // Freezes the header row so it stays visible while scrolling.
                sheet.CreateFreezePane(0, 1);
                // Widths are in 1/256 of a character, so this sets about 38 characters, enough for
                // a hyphenated UUID.
                sheet.SetColumnWidth(6, 38 * 256);
                // Protects the sheet with a fixed password; this is what enforces the locked flags
                // set above.
                sheet.ProtectSheet("vx");
            }

            return workbook;
        }

        /// <summary>
        /// Writes to a uniquely named temp file in the target's own folder, then swaps it into
        /// place. A failed write therefore never truncates an existing target file. Keeping the
        /// temp file in the same directory is what lets File.Replace and File.Move rename instead
        /// of copying across volumes.
        /// </summary>
        private static void WriteWorkbookAtomically(IWorkbook workbook, string targetPath)
        {
            if (workbook == null)
            {
                throw new ArgumentNullException(nameof(workbook));
            }

            if (string.IsNullOrWhiteSpace(targetPath))
            {
                throw new ArgumentNullException(nameof(targetPath));
            }

            string targetDirectory = Path.GetDirectoryName(targetPath);
            if (string.IsNullOrWhiteSpace(targetDirectory))
            {
                throw new InvalidOperationException("目标目录无效。");
            }

            EnsureDirectoryExists(targetDirectory);

            // For "roster.xlsx" this gives "roster.xlsx.<32 hex>.tmp"; the GUID keeps concurrent
            // writers from clashing.
            string tempPath = Path.Combine(
                targetDirectory,
                Path.GetFileName(targetPath) + "." + Guid.NewGuid().ToString("N") + ".tmp");
            string replaceBackupPath = tempPath + ".bak";
            try
            {
                // CreateNew throws if the temp name already exists rather than writing into
                // another writer's file.
                using (FileStream stream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    workbook.Write(stream);
                }

                FileInfo tempInfo = new FileInfo(tempPath);
                // A zero-length result is treated as a failed write, and an exception is thrown
                // before the existing target is touched.
                if (!tempInfo.Exists || tempInfo.Length <= 0)
                {
                    throw new IOException("临时项目文件写入失败，内容为空。");
                }

                if (File.Exists(targetPath))
                {
                    // Replace swaps the new content in and moves the old target to
                    // replaceBackupPath. Passing true asks it to ignore metadata-merge errors.
                    File.Replace(tempPath, targetPath, replaceBackupPath, true);
                }
                else
                {
                    File.Move(tempPath, targetPath);
                }
            }
            finally
            {
                // Cleanup is best-effort. After a successful Replace or Move the temp file no
                // longer exists; after a failure it is removed. Errors here are swallowed so they
                // do not hide the original exception.
                try
                {
                    if (File.Exists(tempPath))
                    {
                        File.Delete(tempPath);
                    }
                }
                catch
                {
                }

                try
                {
                    // The old target moved aside by File.Replace is discarded; history is kept
                    // only through the batch backups.
                    if (File.Exists(replaceBackupPath))
                    {
                        File.Delete(replaceBackupPath);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Copies through a temp file in the target folder and checks that the copy is not empty
        /// before putting it in place. An existing target is deleted just before the move.
        /// </summary>
        private static void CopyFileAtomically(string sourcePath, string targetPath)
        {
            if (string.IsNullOrWhiteSpace(sourcePath))
            {
                throw new ArgumentNullException(nameof(sourcePath));
            }

            if (string.IsNullOrWhiteSpace(targetPath))
            {
                throw new ArgumentNullException(nameof(targetPath));
            }

            string targetDirectory = Path.GetDirectoryName(targetPath);
            if (string.IsNullOrWhiteSpace(targetDirectory))
            {
                throw new InvalidOperationException("备份目录无效。");
            }

            EnsureDirectoryExists(targetDirectory);

            string tempPath = Path.Combine(
                targetDirectory,
                Path.GetFileName(targetPath) + "." + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                File.Copy(sourcePath, tempPath, true);
                FileInfo tempInfo = new FileInfo(tempPath);
                if (!tempInfo.Exists || tempInfo.Length <= 0)
                {
                    throw new IOException("备份文件写入失败，内容为空。");
                }

                if (File.Exists(targetPath))
                {
                    File.Delete(targetPath);
                }
                File.Move(tempPath, targetPath);
            }
            finally
            {
                try
                {
                    if (File.Exists(tempPath))
                    {
                        File.Delete(tempPath);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Returns the backup path, or "" when the source is missing, the batch id is blank, or any
        /// copy or prune step throws. A failed backup never fails the save itself; it only leaves
        /// an empty entry in the config.
        /// </summary>
        private static string CreateBatchBackupSnapshot(string sourcePath, string backupDirectory, string extension, string batchId, string preservePath = null)
        {
            if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath) || string.IsNullOrWhiteSpace(batchId))
            {
                return "";
            }

            try
            {
                string backupPath = CreateBatchBackupPath(backupDirectory, extension, batchId);
                CopyFileAtomically(sourcePath, backupPath);
                // Pruning runs after each copy, so the new backup counts toward the limit
                // immediately. preservePath exempts the primary file when it lives in this same
                // folder.
                PruneBackupDirectory(backupDirectory, preservePath);
                return backupPath;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Hands the primary path and both backup paths of one save batch to FileOperate as a
        /// single group of keys. excelFileAdress and LastProjectPrimaryPath receive the same value,
        /// and null inputs become "".
        /// </summary>
        private static void UpdateLastSuccessfulSaveBatch(string primaryPath, string appDataBackupPath, string rootBackupPath, string batchId)
        {
            FileOperate.WriteConfigValues(new Dictionary<string, string>
            {
                ["excelFileAdress"] = primaryPath ?? "",
                ["LastProjectSaveBatchId"] = batchId ?? "",
                ["LastProjectPrimaryPath"] = primaryPath ?? "",
                ["LastProjectAppDataBackupPath"] = appDataBackupPath ?? "",
                ["LastProjectRootBackupPath"] = rootBackupPath ?? ""
            });
        }

        /// <summary>
        /// Keeps the newest MaxBackupFiles project-format files by last write time and deletes the
        /// rest. Files with other extensions, including leftover .tmp files, are neither counted
        /// nor deleted. Example: 23 matching files plus the preserved primary leaves the primary
        /// and the 20 newest, and deletes the 3 oldest.
        /// </summary>
        private static void PruneBackupDirectory(string backupDirectory, string preservePath = null)
        {
            if (!Directory.Exists(backupDirectory))
            {
                return;
            }
            string preservedFullPath = null;
            if (!string.IsNullOrWhiteSpace(preservePath))
            {
                try
                {
                    // If the preserve path cannot be normalized, nothing is exempted and every
                    // matching file takes part in the count.
                    preservedFullPath = Path.GetFullPath(preservePath);
                }
                catch
                {
                    preservedFullPath = null;
                }
            }

            FileInfo[] allBackups = new DirectoryInfo(backupDirectory)
                .GetFiles()
                .Where(file => SupportedProjectExtensions.Contains(file.Extension))
                .OrderByDescending(file => file.LastWriteTimeUtc)
                .ToArray();

            int retainedCount = 0;
            foreach (FileInfo file in allBackups)
            {
                if (!string.IsNullOrWhiteSpace(preservedFullPath) &&
                    string.Equals(file.FullName, preservedFullPath, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                retainedCount++;
                if (retainedCount <= MaxBackupFiles)
                {
                    continue;
                }

                // A file that cannot be deleted, for example one open in another program, is
                // skipped and tried again on the next prune.
                try
                {
                    file.Delete();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Returns an .xls workbook holding only students whose studentState is false; it does not
        /// write a file. Every student entry is dereferenced, so the collection must be non-null
        /// and hold no null entries.
        /// </summary>
        public HSSFWorkbook exportNoPhotoedStudents(ObservableCollection<Student> students)
        {
            HSSFWorkbook excel = new HSSFWorkbook();
            ISheet sheet = excel.CreateSheet("未拍照");
            sheet.DefaultRowHeight = 20 * 20;
            sheet.DefaultColumnWidth = 30;
            IRow excelRow1 = sheet.CreateRow(0);
            excelRow1.Height = 20 * 20;

            ICellStyle excel_headStyle = excel.CreateCellStyle();
            excel_headStyle.Alignment = HorizontalAlignment.Center;
            excel_headStyle.VerticalAlignment = VerticalAlignment.Center;
            IFont excel_headFont = excel.CreateFont();
            excel_headFont.FontName = "宋体";
            excel_headFont.FontHeightInPoints = 18;
            excel_headFont.IsBold = true;
            excel_headStyle.SetFont(excel_headFont);

            string[] str = new string[] { "班级", "姓名", "自定义照片名1(或学籍号)", "自定义照片名2(或身份证号)_选填", "学校表标识码", "班号", "UUID(系统生成勿改)" };
            for (int i = 0; i < str.Length; i++)
            {
                ICell ce = excelRow1.CreateCell(i);
                ce.SetCellValue(str[i]);
                ce.CellStyle = excel_headStyle;
            }

            ICellStyle xssf_style = excel.CreateCellStyle();
            xssf_style.Alignment = HorizontalAlignment.Left;
            xssf_style.VerticalAlignment = VerticalAlignment.Center;

            IFont xssf_font = excel.CreateFont();
            xssf_font.FontName = "宋体";
            xssf_font.FontHeightInPoints = 16;
            xssf_font.IsBold = false;
            xssf_style.SetFont(xssf_font);

            // rowIndex advances only for matching students, so rows stay contiguous: for states
            // [true, false, false], the output rows are 1 and 2.
            int rowIndex = 0;
            for (int i = 0; i < students.Count; i++)
            {
                if (students[i].studentState == false)
                {
                    rowIndex++;
                    IRow excelRow = sheet.CreateRow(rowIndex);
                    excelRow.CreateCell(0).SetCellValue(students[i].className);
                    excelRow.CreateCell(1).SetCellValue(students[i].studentName);
                    excelRow.CreateCell(2).SetCellValue(students[i].photoName);
                    excelRow.CreateCell(3).SetCellValue(students[i].photoName2);
                    excelRow.CreateCell(4).SetCellValue(students[i].schoolID);
                    excelRow.CreateCell(5).SetCellValue(students[i].classID);
                    excelRow.CreateCell(6).SetCellValue(students[i].UUID);

                    // Styles are set after all seven cells exist, since GetCell(j) returns only
                    // cells created above.
                    for (int j = 0; j <= 6; j++)
                    {
                        excelRow.GetCell(j).CellStyle = xssf_style;
                    }
                }
            }
            return excel;
        }

        /// <summary>
        /// Mirror of exportNoPhotoedStudents for students whose studentState is true; same columns,
        /// styles and contiguous row numbering.
        /// </summary>
        public HSSFWorkbook exportHavePhotoedStudents(ObservableCollection<Student> students)
        {
            HSSFWorkbook excel = new HSSFWorkbook();
            ISheet sheet = excel.CreateSheet("已拍照");
            sheet.DefaultRowHeight = 20 * 20;
            sheet.DefaultColumnWidth = 30;
            IRow excelRow1 = sheet.CreateRow(0);
            excelRow1.Height = 20 * 20;

            ICellStyle excel_headStyle = excel.CreateCellStyle();
            excel_headStyle.Alignment = HorizontalAlignment.Center;
            excel_headStyle.VerticalAlignment = VerticalAlignment.Center;
            IFont excel_headFont = excel.CreateFont();
            excel_headFont.FontName = "宋体";
            excel_headFont.FontHeightInPoints = 18;
            excel_headFont.IsBold = true;
            excel_headStyle.SetFont(excel_headFont);

            string[] str = new string[] { "班级", "姓名", "自定义照片名1(或学籍号)", "自定义照片名2(或身份证号)_选填", "学校表标识码", "班号", "UUID(系统生成勿改)" };
            for (int i = 0; i < str.Length; i++)
            {
                ICell ce = excelRow1.CreateCell(i);
                ce.SetCellValue(str[i]);
                ce.CellStyle = excel_headStyle;
            }

            ICellStyle xssf_style = excel.CreateCellStyle();
            xssf_style.Alignment = HorizontalAlignment.Left;
            xssf_style.VerticalAlignment = VerticalAlignment.Center;

            IFont xssf_font = excel.CreateFont();
            xssf_font.FontName = "宋体";
            xssf_font.FontHeightInPoints = 16;
            xssf_font.IsBold = false;
            xssf_style.SetFont(xssf_font);

            int rowIndex = 0;
            for (int i = 0; i < students.Count; i++)
            {
                if (students[i].studentState == true)
                {
                    rowIndex++;
                    IRow excelRow = sheet.CreateRow(rowIndex);
                    excelRow.CreateCell(0).SetCellValue(students[i].className);
                    excelRow.CreateCell(1).SetCellValue(students[i].studentName);
                    excelRow.CreateCell(2).SetCellValue(students[i].photoName);
                    excelRow.CreateCell(3).SetCellValue(students[i].photoName2);
                    excelRow.CreateCell(4).SetCellValue(students[i].schoolID);
                    excelRow.CreateCell(5).SetCellValue(students[i].classID);
                    excelRow.CreateCell(6).SetCellValue(students[i].UUID);

                    for (int j = 0; j <= 6; j++)
                    {
                        excelRow.GetCell(j).CellStyle = xssf_style;
                    }
                }
            }
            return excel;
        }

        /// <summary>
        /// Exports every student regardless of studentState, with only six columns. The UUID column
        /// is left out, unlike the project sheet and the two filtered exports.
        /// </summary>
        public HSSFWorkbook exportAllStudentsForUser(ObservableCollection<Student> students)
        {
            HSSFWorkbook excel = new HSSFWorkbook();
            ISheet sheet = excel.CreateSheet("所有学生信息");
            sheet.DefaultRowHeight = 20 * 20;
            sheet.DefaultColumnWidth = 30;
            IRow excelRow1 = sheet.CreateRow(0);
            excelRow1.Height = 20 * 20;

            ICellStyle excel_headStyle = excel.CreateCellStyle();
            excel_headStyle.Alignment = HorizontalAlignment.Center;
            excel_headStyle.VerticalAlignment = VerticalAlignment.Center;
            IFont excel_headFont = excel.CreateFont();
            excel_headFont.FontName = "宋体";
            excel_headFont.FontHeightInPoints = 18;
            excel_headFont.IsBold = true;
            excel_headStyle.SetFont(excel_headFont);

            string[] str = new string[] { "班级", "姓名", "自定义照片名1(或学籍号)", "自定义照片名2(或身份证号)_选填", "学校表标识码", "班号" };
            for (int i = 0; i < str.Length; i++)
            {
                ICell ce = excelRow1.CreateCell(i);
                ce.SetCellValue(str[i]);
                ce.CellStyle = excel_headStyle;
            }

            ICellStyle xssf_style = excel.CreateCellStyle();
            xssf_style.Alignment = HorizontalAlignment.Left;
            xssf_style.VerticalAlignment = VerticalAlignment.Center;

            IFont xssf_font = excel.CreateFont();
            xssf_font.FontName = "宋体";
            xssf_font.FontHeightInPoints = 16;
            xssf_font.IsBold = false;
            xssf_style.SetFont(xssf_font);

            int rowIndex = 0;
            for (int i = 0; i < students.Count; i++)
            {
                // rowIndex simply equals i + 1 here, since no student is skipped.
                rowIndex++;
                IRow excelRow = sheet.CreateRow((int)rowIndex);
                excelRow.CreateCell(0).SetCellValue(students[i].className);
                excelRow.CreateCell(1).SetCellValue(students[i].studentName);
                excelRow.CreateCell(2).SetCellValue(students[i].photoName);
                excelRow.CreateCell(3).SetCellValue(students[i].photoName2);
                excelRow.CreateCell(4).SetCellValue(students[i].schoolID);
                excelRow.CreateCell(5).SetCellValue(students[i].classID);

                for (int j = 0; j <= 5; j++)
                {
                    excelRow.GetCell(j).CellStyle = xssf_style;
                }
            }
            return excel;
        }

        /// <summary>
        /// Convenience overload: a null window passes a null projectId, which gives the default
        /// sheet name.
        /// </summary>
        public bool saveAllStudentData(ObservableCollection<Student> students, MainWindow window)
        {
            return saveAllStudentData(students, window?.projectID);
        }

        /// <summary>
        /// Main save path. It picks the primary file, writes it atomically, copies it into both
        /// backup folders under one batch id, then records the batch. Returns false instead of
        /// throwing. An IOException, such as the target being locked, returns false without
        /// logging; any other exception is logged first.
        /// </summary>
        public bool saveAllStudentData(ObservableCollection<Student> students, string projectId)
        {
            try
            {
                lock (SaveFileLock)
                {
                    string configredPath = FileOperate.ReadConfigValue("excelFileAdress");
                    string rootBackupDirectory = GetRootExcelBackupDirectory();
                    string appDataBackupDirectory = GetAppDataExcelBackupDirectory();
                    EnsureDirectoryExists(rootBackupDirectory);
                    EnsureDirectoryExists(appDataBackupDirectory);

                    // Falls back to a new timestamped file when there is no configured path, the
                    // file no longer exists, or the path points into either backup folder. A
                    // fallback file recorded as the last primary in the AppData backup folder is
                    // reused by the next call instead of creating another new file.
                    if (string.IsNullOrEmpty(configredPath) || !File.Exists(configredPath) ||
                        (IsPathUnderDirectory(configredPath, appDataBackupDirectory) &&
                            !string.Equals(configredPath, FileOperate.ReadConfigValue("LastProjectPrimaryPath"), StringComparison.OrdinalIgnoreCase)) ||
                        IsPathUnderDirectory(configredPath, rootBackupDirectory))
                    {
                        configredPath = CreateTimestampedFilePath(appDataBackupDirectory, ".xlsx");
                    }

                    // Taken from the chosen primary path, so backups share its extension; the
                    // content is .xls-format for an .xls path and xlsx-format otherwise.
                    string saveExtension = GetProjectFileExtension(configredPath);
                    string saveBatchId = CreateSaveBatchId();
                    createXlsWorkbook = string.Equals(saveExtension, ".xls", StringComparison.OrdinalIgnoreCase);
                    IWorkbook workbook = CreateStudentWorkbook(students, projectId, false);

                    // The primary is written before any backup is taken, so each backup copies the
                    // just-saved content.
                    WriteWorkbookAtomically(workbook, configredPath);

                    // The primary path is passed as preservePath so that a fallback primary inside
                    // this folder is never pruned as an old backup.
                    string appDataBackupPath = CreateBatchBackupSnapshot(
                        configredPath,
                        appDataBackupDirectory,
                        saveExtension,
                        saveBatchId,
                        configredPath);
                    string rootBackupPath = CreateBatchBackupSnapshot(
                        configredPath,
                        rootBackupDirectory,
                        saveExtension,
                        saveBatchId,
                        configredPath);
                    // Runs even if one or both backups returned "", so the config can record a
                    // primary with missing backup entries.
                    UpdateLastSuccessfulSaveBatch(configredPath, appDataBackupPath, rootBackupPath, saveBatchId);

                    return true;
                }
            }
            catch (IOException)
            {
                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine("保存Excel失败: " + ex.Message);
                LogReporter.ReportHandled(
                    "SavePipeline_Exception",
                    "自动保存项目数据时发生未预期异常。",
                    ex);
                return false;
            }
        }

        /// <summary>
        /// Writes an .xls report with the failure reason in column 0 in bold red, followed by the
        /// six student fields. FileMode.Create overwrites any existing file directly rather than
        /// through a temp file, and it does not take SaveFileLock. Any failure is printed and
        /// rethrown to the caller.
        /// </summary>
        public void exportErrorData(List<ImportErrorItem> errorItems, string savePath)
        {
            try
            {
                HSSFWorkbook excel = new HSSFWorkbook();
                ISheet sheet = excel.CreateSheet("错误数据修正");
                sheet.DefaultRowHeight = 20 * 20;
                sheet.DefaultColumnWidth = 20;

                ICellStyle headStyle = excel.CreateCellStyle();
                headStyle.Alignment = HorizontalAlignment.Center;
                headStyle.VerticalAlignment = VerticalAlignment.Center;
                IFont headFont = excel.CreateFont();
                headFont.FontName = "宋体";
                headFont.FontHeightInPoints = 12;
                headFont.IsBold = true;
                headStyle.SetFont(headFont);

                ICellStyle cellStyle = excel.CreateCellStyle();
                cellStyle.Alignment = HorizontalAlignment.Left;
                cellStyle.VerticalAlignment = VerticalAlignment.Center;
                IFont cellFont = excel.CreateFont();
                cellFont.Color = HSSFColor.Red.Index;
                cellFont.FontName = "宋体";
                cellFont.IsBold = true;
                cellStyle.SetFont(cellFont);

                ICellStyle normalStyle = excel.CreateCellStyle();
                normalStyle.Alignment = HorizontalAlignment.Left;
                normalStyle.VerticalAlignment = VerticalAlignment.Center;

                IRow headerRow = sheet.CreateRow(0);
                string[] headers = new string[] { "失败原因(请修正)", "班级", "姓名", "自定义照片名1(或学籍号)", "自定义照片名2(或身份证号)_选填", "学校标识码", "班号" };
                for (int i = 0; i < headers.Length; i++)
                {
                    ICell cell = headerRow.CreateCell(i);
                    cell.SetCellValue(headers[i]);
                    cell.CellStyle = headStyle;
                }

                // Column 0 is widened to about 40 characters for the reason text; the rest keep
                // the 20-character default.
                sheet.SetColumnWidth(0, 40 * 256);

                for (int i = 0; i < errorItems.Count; i++)
                {
                    IRow row = sheet.CreateRow(i + 1);
                    var item = errorItems[i];

                    ICell errCell = row.CreateCell(0);
                    // Only the reason is written without a null fallback; the other fields use ""
                    // for null.
                    errCell.SetCellValue(item.ErrorReason);
                    errCell.CellStyle = cellStyle;

                    row.CreateCell(1).SetCellValue(item.ClassName ?? "");
                    row.CreateCell(2).SetCellValue(item.StudentName ?? "");
                    row.CreateCell(3).SetCellValue(item.PhotoName ?? "");
                    row.CreateCell(4).SetCellValue(item.PhotoName2 ?? "");
                    row.CreateCell(5).SetCellValue(item.SchoolID ?? "");
                    row.CreateCell(6).SetCellValue(item.ClassID ?? "");

                    for (int j = 1; j <= 6; j++)
                    {
                        row.GetCell(j).CellStyle = normalStyle;
                    }
                }

                using (FileStream stream = new FileStream(savePath, FileMode.Create, FileAccess.Write))
                {
                    excel.Write(stream);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("导出错误报告失败: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Reads only to report the first sheet's name. It returns "" for a missing file, an
        /// unsupported extension, a workbook with no sheets, or any read error, and only read
        /// errors are logged. .vxp is parsed as xlsx format.
        /// </summary>
        public string GetFirstSheetName(string filePath)
        {
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                return "";

            try
            {
                IWorkbook workbook = null;
                string extension = Path.GetExtension(filePath).ToLower();

                // FileShare.ReadWrite lets this read succeed while another process has the file
                // open for writing.
                using (FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    if (extension == ".xlsx" || extension == ".vxp")
                    {
                        workbook = new XSSFWorkbook(stream);
                    }
                    else if (extension == ".xls")
                    {
                        workbook = new HSSFWorkbook(stream);
                    }
                    else
                    {
                        return "";
                    }
                }

                if (workbook != null && workbook.NumberOfSheets > 0)
                {
                    return workbook.GetSheetName(0);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("获取工作表名称失败: " + ex.Message);
                LogReporter.ReportHandled(
                    "ExcelRead_Exception",
                    "读取项目工作表名称时发生未预期异常。",
                    ex);
            }
            return "";
        }

        /// <summary>
        /// Renames the first sheet in place: it loads the whole workbook, sets the name, then
        /// writes it back through WriteWorkbookAtomically. Returns false on a blank name, missing
        /// file, unsupported extension, no sheets, or any exception. Holding SaveFileLock keeps a
        /// concurrent save from replacing the file between the read and the write.
        /// </summary>
        public bool SetFirstSheetName(string filePath, string newName)
        {
            if (string.IsNullOrWhiteSpace(filePath) || !System.IO.File.Exists(filePath))
                return false;

            if (string.IsNullOrWhiteSpace(newName))
            {
                System.Console.WriteLine("新名称不能为空");
                return false;
            }

            IWorkbook workbook = null;
            string extension = System.IO.Path.GetExtension(filePath).ToLower();

            try
            {
                lock (SaveFileLock)
                {
                    // The read stream is closed when this using block ends, before the file is
                    // replaced below, so no handle from this method stays open on the target
                    // during the swap.
                    using (FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        if (extension == ".xlsx" || extension == ".vxp")
                        {
                            workbook = new XSSFWorkbook(stream);
                        }
                        else if (extension == ".xls")
                        {
                            workbook = new HSSFWorkbook(stream);
                        }
                        else
                        {
                            return false;
                        }
                    }

                    if (workbook != null && workbook.NumberOfSheets > 0)
                    {
                        workbook.SetSheetName(0, newName);
                    }
                    else
                    {
                        return false;
                    }

                    // The workbook is written in the format it was read in (XSSF or HSSF), so an
                    // .xls file stays .xls.
                    WriteWorkbookAtomically(workbook, filePath);
                }

                return true;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("修改工作表名称失败: " + ex.Message);
                LogReporter.ReportHandled(
                    "SavePipeline_Exception",
                    "修改项目工作表名称时发生未预期异常。",
                    ex);
                return false;
            }
        }

        /// <summary>
        /// Saves to an explicit path and makes it the recorded primary, with the same two-folder
        /// backups as saveAllStudentData. Unlike that method it does not check the path against the
        /// backup folders, and it logs and rethrows every exception, so it returns true or throws.
        /// </summary>
        public bool saveDataToPath(ObservableCollection<Student> students, string targetPath, string projectID)
        {
            try
            {
                lock (SaveFileLock)
                {
                    // A null or empty projectID gives the sheet name "StudentData" here, while
                    // saveAllStudentData leaves a null id to CreateStudentWorkbook's own default.
                    createXlsWorkbook = string.Equals(Path.GetExtension(targetPath), ".xls", StringComparison.OrdinalIgnoreCase);
                    IWorkbook workbook = CreateStudentWorkbook(students, string.IsNullOrEmpty(projectID) ? "StudentData" : projectID, false);
                    WriteWorkbookAtomically(workbook, targetPath);

                    string rootBackupDirectory = GetRootExcelBackupDirectory();
                    string appDataBackupDirectory = GetAppDataExcelBackupDirectory();
                    string saveExtension = GetProjectFileExtension(targetPath);
                    string saveBatchId = CreateSaveBatchId();
                    string appDataBackupPath = CreateBatchBackupSnapshot(targetPath, appDataBackupDirectory, saveExtension, saveBatchId, targetPath);
                    string rootBackupPath = CreateBatchBackupSnapshot(targetPath, rootBackupDirectory, saveExtension, saveBatchId, targetPath);
                    UpdateLastSuccessfulSaveBatch(targetPath, appDataBackupPath, rootBackupPath, saveBatchId);

                    return true;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("保存指定路径失败: " + ex.Message);
                LogReporter.ReportHandled(
                    "SavePipeline_Exception",
                    "保存项目到指定路径时发生未预期异常。",
                    ex);
                throw;
            }
        }

        /// <summary>
        /// Exports the protected batch-edit sheet, where data columns are editable and UUID is
        /// locked. No backups are taken and the config is left unchanged. A blank targetPath throws
        /// before the lock is taken; other failures are logged and rethrown.
        /// </summary>
        public bool exportBatchUpdateTemplate(IEnumerable<Student> sourceStudents, string targetPath, string projectID)
        {
            if (string.IsNullOrWhiteSpace(targetPath))
            {
                throw new ArgumentNullException(nameof(targetPath));
            }

            try
            {
                lock (SaveFileLock)
                {
                    // Null entries are dropped here, so they never become empty rows in the
                    // template.
                    ObservableCollection<Student> students = new ObservableCollection<Student>(
                        (sourceStudents ?? Enumerable.Empty<Student>()).Where(s => s != null));
                    IWorkbook workbook = CreateStudentWorkbook(
                        students,
                        string.IsNullOrWhiteSpace(projectID) ? "StudentData" : projectID,
                        true);
                    WriteWorkbookAtomically(workbook, targetPath);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("导出批量修改专用模板失败: " + ex.Message);
                LogReporter.ReportHandled(
                    "BatchUpdateTemplate_Exception",
                    "导出批量修改专用模板时发生未预期异常。",
                    ex);
                throw;
            }
        }

        /// <summary>
        /// Same flow as exportBatchUpdateTemplate but unprotected, so every cell including UUID
        /// stays editable; it also writes no backups and no config.
        /// </summary>
        public bool exportStudentImportTemplate(IEnumerable<Student> sourceStudents, string targetPath, string projectID)
        {
            if (string.IsNullOrWhiteSpace(targetPath))
            {
                throw new ArgumentNullException(nameof(targetPath));
            }

            try
            {
                lock (SaveFileLock)
                {
                    ObservableCollection<Student> students = new ObservableCollection<Student>(
                        (sourceStudents ?? Enumerable.Empty<Student>()).Where(s => s != null));
                    IWorkbook workbook = CreateStudentWorkbook(
                        students,
                        string.IsNullOrWhiteSpace(projectID) ? "StudentData" : projectID,
                        false);
                    WriteWorkbookAtomically(workbook, targetPath);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("导出演示导入模板失败: " + ex.Message);
                LogReporter.ReportHandled(
                    "GuideImportTemplate_Exception",
                    "导出演示导入模板时发生未预期异常。",
                    ex);
                throw;
            }
        }

        /// <summary>
        /// Overwrites the single recovery file at GetCurrentSessionSnapshotPath. It writes
        /// atomically, takes no backups and leaves the config unchanged, so it does not change
        /// which file is the primary. Failures are logged and return false.
        /// </summary>
        public bool SaveCurrentSessionSnapshot(ObservableCollection<Student> students, string projectId)
        {
            try
            {
                lock (SaveFileLock)
                {
                    string snapshotPath = GetCurrentSessionSnapshotPath();
                    IWorkbook workbook = CreateStudentWorkbook(students, projectId, false);
                    WriteWorkbookAtomically(workbook, snapshotPath);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("保存当前项目临时快照失败: " + ex.Message);
                LogReporter.ReportHandled(
                    "Recovery_Exception",
                    "保存当前项目恢复快照时发生未预期异常。",
                    ex);
                return false;
            }
        }

    }
}
