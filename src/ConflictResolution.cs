/*
 * Defines the data shapes sync uses: a user's conflict choice, the server row for a student,
 * project sizing config, operation and download results, and the queued job.
 * DownloadOnlySyncService holds the only logic. It fetches a project's server rows and compares
 * each student's stored photo with the server's MD5. It then downloads only photos that differ or
 * are missing locally and saves them through FileOperate. It never uploads, and it reports how
 * many students it found, matched and downloaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace RALNERA
{
    // 专门用于管理“云端冲突”时的用户决策
    public class ConflictResolution
    {
        /// <summary>
        /// Nullable, so that "no decision yet" can be told apart from an explicit yes or no.
        /// </summary>
        public bool? OverwriteCloud { get; set; }
        public bool ApplyToAll { get; set; }
    }

    // --- 3. 数据模型层 (Models) ---
    public class ServerDto // 与数据库一一对应
    {
        /// <summary>
        /// The property names are snake_case, so Json.NET maps the server's keys to them without
        /// attributes.
        /// </summary>
        public string project_uuid { get; set; }
        public string uuid { get; set; }
        public string school_code { get; set; }
        public string class_name { get; set; }
        public string class_no { get; set; }
        public string student_name { get; set; }
        public string photo_name1 { get; set; }
        public string photo_name2 { get; set; }
        public int    status { get; set; }
        // 【新增】携带照片指纹(MD5)
        public string photo_md5 { get; set; }
        // 【新增】基础指纹
        public string base_md5 { get; set; }

        // 转换工厂：Student -> ServerDto
        public static ServerDto FromStudent(Student s, string projectId, string currentPhotoMD5 = "", string baseMD5 = "")
        {
            // A studentState of true maps to status 1 and false to 0. Both MD5 values default to
            // empty strings when the caller does not pass them.
            return new ServerDto
            {
                project_uuid = projectId,
                uuid = s.UUID,
                school_code = s.schoolID,
                class_name = s.className,
                class_no = s.classID,
                student_name = s.studentName,
                photo_name1 = s.photoName,
                photo_name2 = s.photoName2,
                status = s.studentState ? 1 : 0,
                photo_md5 = currentPhotoMD5,
                base_md5 = baseMD5
            };
        }
    }

    // --- 【新增】专门用于承载项目配置的 DTO ---
    public class ProjectConfigDto
    {
        public string project_uuid { get; set; }
        public double config_width { get; set; }
        public double config_height { get; set; }
        public int config_unit { get; set; }
        public string updated_at { get; set; }
    }

    public class SyncResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
    }

    public class DownloadResult
    {
        public bool Success { get; set; }
        /// <summary>
        /// Kept separate from Success, so a missing remote file can be told apart from other
        /// download failures.
        /// </summary>
        public bool NotFound { get; set; }
        public byte[] Data { get; set; }
        public string Message { get; set; }
    }

    public class DownloadOnlySyncResult
    {
        public int SnapshotCount { get; set; }
        public int MatchedCount { get; set; }
        public int DownloadedCount { get; set; }
        public List<string> DownloadedUuids { get; } = new List<string>();
    }

    public static class DownloadOnlySyncService
    {
        /// <summary>
        /// Handles students one at a time, awaiting each download before moving to the next.
        /// </summary>
        public static async Task<DownloadOnlySyncResult> PullServerPhotosAsync(string projectId, IEnumerable<Student> sourceStudents)
        {
            DownloadOnlySyncResult result = new DownloadOnlySyncResult();
            if (string.IsNullOrWhiteSpace(projectId) || sourceStudents == null) return result;

            // The input is copied to a list first, so later changes to the source collection do
            // not affect the loop. Students without a UUID or a photo path are dropped.
            List<Student> snapshot = sourceStudents.Where(s =>
                s != null &&
                !string.IsNullOrWhiteSpace(s.UUID) &&
                !string.IsNullOrWhiteSpace(s.photoPath)).ToList();

            result.SnapshotCount = snapshot.Count;
            if (snapshot.Count == 0) return result;

            try
            {
                string encodedProjectId = Uri.EscapeDataString(projectId);
                string url = "get_project_status.php?uuid=" + encodedProjectId;
                string json = await NetworkService.GetStringAsync(url);

                if (string.IsNullOrWhiteSpace(json)) return result;

                // A JSON null gives an empty list. Rows with the same UUID, compared without case,
                // keep only the first row, which stops ToDictionary from throwing on repeats.
                List<ServerDto> serverList = Newtonsoft.Json.JsonConvert.DeserializeObject<List<ServerDto>>(json) ?? new List<ServerDto>();
                Dictionary<string, ServerDto> serverMap = serverList
                    .Where(item => item != null && !string.IsNullOrWhiteSpace(item.uuid))
                    .GroupBy(item => item.uuid, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

                if (serverMap.Count == 0) return result;

                FileOperate fileOperate = new FileOperate();
                Crypto crypto = new Crypto();

                foreach (Student student in snapshot)
                {
                    ServerDto serverItem;
                    if (!serverMap.TryGetValue(student.UUID, out serverItem)) continue;

                    // Rows without an MD5 are skipped before counting, so MatchedCount only counts
                    // rows that can be compared.
                    string remoteMd5 = serverItem.photo_md5 != null ? serverItem.photo_md5.Trim() : "";
                    if (string.IsNullOrWhiteSpace(remoteMd5)) continue;

                    result.MatchedCount++;

                    // An equal hash, compared without case, skips the student. A missing local
                    // file or a hashing error falls through to the download. For example, 3
                    // students, 2 server rows with an MD5 and one equal local hash give
                    // MatchedCount 2 and at most one download.
                    if (File.Exists(student.photoPath))
                    {
                        try
                        {
                            string localMd5 = crypto.getFileMd5Hash(student.photoPath);
                            if (string.Equals(localMd5, remoteMd5, StringComparison.OrdinalIgnoreCase))
                                continue;
                        }
                        catch { }
                    }

                    string photoUrl = ApiConfig.GetPhotoUrl(projectId, student.UUID);
                    DownloadResult download = await NetworkService.DownloadBytesResultAsync(photoUrl);
                    // A failed, null or empty download is skipped without logging.
                    if (!download.Success || download.Data == null || download.Data.Length == 0) continue;

                    // Counted only when saveDownloadedPhoto returns true.
                    if (fileOperate.saveDownloadedPhoto(student.photoPath, download.Data))
                    {
                        result.DownloadedCount++;
                        result.DownloadedUuids.Add(student.UUID);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception inside the try ends the loop. The counts reached so far are logged
                // and returned as a partial result.
                LogReporter.ReportHandled("DownloadOnlySync_Exception", "只下载服务器照片时发生未预期异常。", ex, new Dictionary<string, object>
                {
                    { "projectIdPresent", !string.IsNullOrWhiteSpace(projectId) },
                    { "snapshotCount", result.SnapshotCount },
                    { "matchedCount", result.MatchedCount },
                    { "downloadedCount", result.DownloadedCount }
                });
            }

            return result;
        }
    }

    // --- 3. 任务模型 ---
    public class SyncJob
    {
        /// <summary>
        /// Format N gives 32 hex digits without hyphens.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N"); // UUID
        public JobType Type { get; set; }
        public ServerDto Payload { get; set; }
        public List<ServerDto> BatchPayload { get; set; } // 批次上传
        public string LocalTempPath { get; set; } // 临时下载路径
        public string DownloadTargetPath { get; set; } // 下载直接写入的目标路径（避免二次复制）
        public bool IsOfflineCreated { get; set; } // 是否离线新建
        public bool RequiresConflictCheck { get; set; } // 是否需要检查冲突（来自服务器的同步任务）
        public string LogMessage { get; set; }
        public int RetryCount { get; set; }
        // 项目配置推送
        public ProjectConfigDto ConfigPayload { get; set; }
        // 任务首次创建时间
        public DateTime CreatedAt { get; set; } = DateTime.Now;
        // 下次允许尝试出队的UTC时间
        public DateTime NextAttemptAtUtc { get; set; } = DateTime.MinValue;
    }
}
