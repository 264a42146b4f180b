/*
 * Checks a bulk-update Excel template against the current project's students without changing
 * anything, and returns the rows to apply plus any errors. ValidateFile runs fixed stages in
 * order: argument checks, a sheet name equal to the project ID, an exact header row, a UUID map of
 * the project's students, per-row reading, and a photo-name clash check over the project as it
 * would look after the update. Each stage adds to the shared result, and the first stage that
 * leaves errors ends validation, so later stages can rely on the earlier ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace RALNERA;

public class BatchStudentUpdateService
{
    /// <summary>
    /// Exact text of the first seven header cells in column order; ReadRows reads cells 0 to 6 in
    /// this same order, so both must change together. Columns past the seventh are neither checked
    /// nor read.
    /// </summary>
    private static readonly string[] ExpectedHeaders =
    {
        "班级",
        "姓名",
        "自定义照片名1(或学籍号)",
        "自定义照片名2(或身份证号)_选填",
        "学校标识码(选填)",
        "班号(选填)",
        "UUID(系统生成勿改)"
    };

    public BatchStudentUpdateResult ValidateFile(
        string filePath,
        string currentProjectId,
        IList<Student> currentStudents,
        FileOperate fileOperate)
    {
        var result = new BatchStudentUpdateResult();
        var fo = fileOperate ?? new FileOperate();

        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            AddError(result, 0, "", "", "文件不存在或路径为空。");
            return result;
        }

        if (string.IsNullOrWhiteSpace(currentProjectId))
        {
            AddError(result, 0, "", "", "当前项目ID为空，不能执行批量修改。");
            return result;
        }

        if (currentStudents == null || currentStudents.Count == 0)
        {
            AddError(result, 0, "", "", "当前项目没有学生数据。");
            return result;
        }

        try
        {
            // Opened read-only with ReadWrite sharing so the file can be read while another
            // program holds it open for writing; WorkbookFactory accepts both .xls and .xlsx.
            using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            IWorkbook workbook = WorkbookFactory.Create(fs);

            if (workbook == null || workbook.NumberOfSheets == 0)
            {
                AddError(result, 0, "", "", "工作簿中没有可读取的工作表。");
                return result;
            }

            var sheet = workbook.GetSheetAt(0);
            string actualSheetName = workbook.GetSheetName(0)?.Trim() ?? "";
            // The first sheet must be named after the project, compared exactly and
            // case-sensitively after trimming, so a template exported for another project is
            // refused.
            if (!string.Equals(actualSheetName, currentProjectId, StringComparison.Ordinal))
            {
                AddError(
                    result,
                    0,
                    "",
                    "",
                    $"工作表名称不是当前项目ID。请确认使用的是当前项目导出的批量修改专用模板。当前项目ID：{currentProjectId}，文件中为：{actualSheetName}");
                return result;
            }

            if (!ValidateHeaders(sheet, result))
            {
                return result;
            }

            var studentsByUuid = BuildStudentMap(currentStudents, result);
            // Duplicate UUIDs in the project itself stop validation before any row is read.
            if (result.Errors.Count > 0)
            {
                return result;
            }

            ReadRows(sheet, studentsByUuid, fo, result);
            if (result.Errors.Count > 0)
            {
                return result;
            }

            // Runs only after ReadRows reported no errors, which guarantees Updates has no
            // duplicate UUIDs; otherwise the ToDictionary call inside would throw.
            ValidatePhotoNameUniqueness(currentStudents, result);
            if (result.Errors.Count > 0)
            {
                return result;
            }

            result.SuccessCount = result.Updates.Count;
        }
        catch (Exception ex)
        {
            // Any read failure becomes a single row-0 error instead of propagating to the caller.
            AddError(result, 0, "", "", "读取批量修改专用模板失败：" + ex.Message);
        }

        return result;
    }

    private static Dictionary<string, Student> BuildStudentMap(IList<Student> currentStudents, BatchStudentUpdateResult result)
    {
        // Keys are canonical GUID strings compared case-insensitively; students without a UUID are
        // left out, so no template row can target them.
        var map = new Dictionary<string, Student>(StringComparer.OrdinalIgnoreCase);

        foreach (var student in currentStudents.Where(s => s != null))
        {
            string uuid = NormalizeUuid(student.UUID);
            if (string.IsNullOrWhiteSpace(uuid))
            {
                continue;
            }

            if (map.ContainsKey(uuid))
            {
                // Only the second and later holders of a UUID are reported; the first stays in the
                // map.
                AddError(result, 0, uuid, student.studentName, "当前项目中存在重复 UUID，请先修复项目数据。");
                continue;
            }

            map[uuid] = student;
        }

        return map;
    }

    private static bool ValidateHeaders(ISheet sheet, BatchStudentUpdateResult result)
    {
        var row = sheet?.GetRow(0);
        if (row == null)
        {
            // Row numbers in messages are 1-based like Excel's, so the header at index 0 is
            // reported as row 1.
            AddError(result, 1, "", "", "专用模板缺少表头。");
            return false;
        }

        for (int i = 0; i < ExpectedHeaders.Length; i++)
        {
            string actual = GetCellText(row.GetCell(i));
            // Stops at the first mismatching column, so one message names that column and the text
            // found there.
            if (!string.Equals(actual, ExpectedHeaders[i], StringComparison.Ordinal))
            {
                AddError(
                    result,
                    1,
                    "",
                    "",
                    $"表头第 {i + 1} 列应为“{ExpectedHeaders[i]}”，当前为“{actual}”。请不要使用普通导入数据模板。");
                return false;
            }
        }

        return true;
    }

    private static void ReadRows(
        ISheet sheet,
        Dictionary<string, Student> studentsByUuid,
        FileOperate fo,
        BatchStudentUpdateResult result)
    {
        var rowUuidSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Index 0 is the header; LastRowNum is inclusive, and rows never created come back null
        // and are skipped.
        for (int r = 1; r <= sheet.LastRowNum; r++)
        {
            var row = sheet.GetRow(r);
            if (row == null)
            {
                continue;
            }

            string className = Clean(fo, GetCellText(row.GetCell(0)));
            string studentName = Clean(fo, GetCellText(row.GetCell(1)));
            string photoName = Clean(fo, GetCellText(row.GetCell(2)));
            string photoName2 = Clean(fo, GetCellText(row.GetCell(3)));
            string schoolId = Clean(fo, GetCellText(row.GetCell(4)));
            string classId = Clean(fo, GetCellText(row.GetCell(5)));
            string uuid = NormalizeUuid(GetCellText(row.GetCell(6)));

            // Rows with all seven cells blank are ignored and not counted in AllCount.
            if (IsEmptyRow(className, studentName, photoName, photoName2, schoolId, classId, uuid))
            {
                continue;
            }

            result.AllCount++;

            // Converts the 0-based index to Excel's row number, e.g. index 4 is row 5.
            int rowNumber = r + 1;
            var missing = new List<string>();
            if (string.IsNullOrWhiteSpace(className)) missing.Add("班级");
            if (string.IsNullOrWhiteSpace(studentName)) missing.Add("姓名");
            if (string.IsNullOrWhiteSpace(photoName)) missing.Add("自定义照片名1(学籍号)");
            if (string.IsNullOrWhiteSpace(uuid)) missing.Add("UUID");

            // Each faulty row records one error and moves on, so all bad rows are reported in one
            // pass.
            if (missing.Count > 0)
            {
                AddError(result, rowNumber, uuid, studentName, "缺少必填项：" + string.Join("、", missing));
                continue;
            }

            if (!Guid.TryParse(uuid, out Guid parsedUuid))
            {
                AddError(result, rowNumber, uuid, studentName, "UUID 格式无效，请使用生成的批量修改专用模板，不要修改 UUID 列。");
                continue;
            }

            // Re-serialising the parsed GUID gives the lowercase hyphenated form, so braces or
            // uppercase in the cell still match the project's keys and the duplicate check.
            uuid = parsedUuid.ToString();

            if (!rowUuidSet.Add(uuid))
            {
                AddError(result, rowNumber, uuid, studentName, "专用模板中出现重复 UUID。");
                continue;
            }

            if (!studentsByUuid.ContainsKey(uuid))
            {
                AddError(result, rowNumber, uuid, studentName, "UUID 不属于当前项目，不能更新。");
                continue;
            }

            result.Updates.Add(new BatchStudentUpdateItem
            {
                RowNumber = rowNumber,
                UUID = uuid,
                ClassName = className,
                StudentName = studentName,
                PhotoName = photoName,
                PhotoName2 = photoName2,
                SchoolID = schoolId,
                ClassID = classId
            });
        }

        // A sheet holding only blank rows is reported as an error, so an empty result is never a
        // success.
        if (result.AllCount == 0)
        {
            AddError(result, 0, "", "", "专用模板中没有可更新的数据。");
        }
    }

    /// <summary>
    /// Checks photo name 1 across all project students as they would be after the update: an
    /// imported row's name replaces the stored one, and others keep theirs. The first student
    /// holding a name (case-insensitive) owns it; a later holder with another UUID produces an
    /// error only for whichever of the two are template rows, each row at most once. E.g. stored
    /// student A has 001 and row 7 gives B 001: row 7 is reported, A is not.
    /// </summary>
    private static void ValidatePhotoNameUniqueness(IList<Student> currentStudents, BatchStudentUpdateResult result)
    {
        var updatesByUuid = result.Updates.ToDictionary(x => x.UUID, StringComparer.OrdinalIgnoreCase);
        var photoMap = new Dictionary<string, Student>(StringComparer.OrdinalIgnoreCase);
        var conflictRows = new HashSet<int>();

        foreach (var student in currentStudents.Where(s => s != null))
        {
            string uuid = NormalizeUuid(student.UUID);
            // NormalizeUuid never returns null, so a student without a UUID just misses the lookup
            // and keeps its stored name.
            string photoName = updatesByUuid.TryGetValue(uuid, out var update)
                ? update.PhotoName
                : student.photoName;

            if (string.IsNullOrWhiteSpace(photoName))
            {
                continue;
            }

            if (photoMap.TryGetValue(photoName, out var existing))
            {
                string existingUuid = NormalizeUuid(existing.UUID);
                if (!string.Equals(existingUuid, uuid, StringComparison.OrdinalIgnoreCase))
                {
                    if (updatesByUuid.TryGetValue(uuid, out var imported) && conflictRows.Add(imported.RowNumber))
                    {
                        AddError(result, imported.RowNumber, imported.UUID, imported.StudentName, $"照片名1“{photoName}”与其他学生重复。");
                    }

                    if (updatesByUuid.TryGetValue(existingUuid, out var existingImported) && conflictRows.Add(existingImported.RowNumber))
                    {
                        AddError(result, existingImported.RowNumber, existingImported.UUID, existingImported.StudentName, $"照片名1“{photoName}”与其他学生重复。");
                    }
                }
            }
            else
            {
                photoMap[photoName] = student;
            }
        }
    }

    private static string Clean(FileOperate fo, string value)
    {
        return fo.stringFilter(value ?? "");
    }

    private static string NormalizeUuid(string value)
    {
        string text = (value ?? "").Trim();
        return Guid.TryParse(text, out var guid) ? guid.ToString() : text;
    }

    private static string GetCellText(ICell cell)
    {
        if (cell == null)
        {
            return "";
        }

        // DataFormatter returns the text as Excel displays it, so a numeric student number reads
        // as its digits rather than as a floating-point value.
        var formatter = new DataFormatter();
        return formatter.FormatCellValue(cell)?.Trim() ?? "";
    }

    private static bool IsEmptyRow(params string[] values)
    {
        return values == null || values.All(string.IsNullOrWhiteSpace);
    }

    private static void AddError(BatchStudentUpdateResult result, int rowNumber, string uuid, string studentName, string reason)
    {
        // Null arguments become empty text and a null reason gets a default message, so the error
        // list never holds nulls.
        result.Errors.Add(new BatchStudentUpdateError
        {
            RowNumber = rowNumber,
            UUID = uuid ?? "",
            StudentName = studentName ?? "",
            Reason = reason ?? "未知错误"
        });
    }
}
