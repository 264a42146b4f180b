/*
 * Holds the sync server settings: a base address read once from app settings, the relative script
 * names resolved against it, and a per-machine data folder for the sync cache, queue and log.
 * InitDirectories creates those folders and then brings over any queue, cache files and log left
 * beside the executable.
 */
using System;
using System.Configuration;
using System.IO;

namespace RALNERA
{
    public static class ApiConfig
    {
        private static string _baseUrl;
        /// <summary>
        /// Read on first access and then cached for the life of the process, so later changes to
        /// app settings are not picked up.
        /// </summary>
        public static string BaseUrl
        {
            get
            {
                if (_baseUrl == null) _baseUrl = ReadBaseUrl();
                return _baseUrl;
            }
        }

        // 接口地址常量
        public const string UploadStudent = "sync_upload_student.php";
        public const string SaveInfo = "sync_save_info.php";
        public const string SaveInfoBatch = "sync_save_info_batch.php";
        public const string DeleteStudent = "sync_delete_student.php";
        public const string ClearPhoto = "sync_clear_photo.php";
        public const string GetProjectStatus = "get_project_status.php";
        public const string Ping = "ping.php";
        public const string ResetProject = "reset_project.php";
        public const string SaveProjectConfig = "sync_save_config.php"; // 保存项目配置

        /// <summary>
        /// A blank or missing SyncBaseUrl, or any error while reading settings, falls back to the
        /// built-in default. The trailing slash matters for Uri resolution: without it, a base path
        /// ending in /api would have its api segment replaced by the relative path.
        /// </summary>
        private static string ReadBaseUrl()
        {
            try
            {
                string configured = ConfigurationManager.AppSettings["SyncBaseUrl"];
                if (!string.IsNullOrWhiteSpace(configured))
                {
                    string value = configured.Trim();
                    if (!value.EndsWith("/")) value = value + "/";
                    return value;
                }
            }
            catch { }

            return "https://sync.example/api/";
        }

        public static string GetPhotoUrl(string projectId, string uuid)
        {
            // Against a base path /api/, project p1 and uuid u1 resolve to /api/photos/p1/u1.jpg.
            // Neither part is escaped before joining.
            Uri baseUri = new Uri(BaseUrl, UriKind.Absolute);
            return new Uri(baseUri, "photos/" + projectId + "/" + uuid + ".jpg").ToString();
        }

        // 同步数据根目录（公共应用数据目录）
        public static string DataRoot
        {
            get
            {
                // The common application data folder is shared by all accounts on the machine, so
                // every user sees the same queue, cache and log.
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ZENNERIO", "Sync");
            }
        }

        public static string CacheFolder
        {
            get { return Path.Combine(DataRoot, "SyncCache"); }
        }

        public static string QueueFile
        {
            get { return Path.Combine(DataRoot, "sync_queue.json"); }
        }

        public static string LogFile
        {
            get { return Path.Combine(DataRoot, "sync_log.txt"); }
        }

        // 初始化必要的文件夹
        public static void InitDirectories()
        {
            // The cache folder already exists when MigrateLegacyData runs from here. Its
            // move-whole-folder branch is therefore not taken, and legacy cache files are merged
            // one by one.
            if (!Directory.Exists(DataRoot)) Directory.CreateDirectory(DataRoot);
            if (!Directory.Exists(CacheFolder)) Directory.CreateDirectory(CacheFolder);
            MigrateLegacyData();
        }

        private static void MigrateLegacyData()
        {
            try
            {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                string legacyCacheFolder = Path.Combine(baseDir, "SyncCache");
                string legacyQueueFile = Path.Combine(baseDir, "sync_queue.json");
                string legacyLogFile = Path.Combine(baseDir, "sync_log.txt");

                // An existing file at the new location is never overwritten. If the move fails, a
                // copy is tried, which leaves the legacy file in place.
                if (File.Exists(legacyQueueFile) && !File.Exists(QueueFile))
                {
                    try { File.Move(legacyQueueFile, QueueFile); }
                    catch { try { File.Copy(legacyQueueFile, QueueFile, true); } catch { } }
                }

                if (Directory.Exists(legacyCacheFolder))
                {
                    if (!Directory.Exists(CacheFolder))
                    {
                        try { Directory.Move(legacyCacheFolder, CacheFolder); }
                        catch { Directory.CreateDirectory(CacheFolder); }
                    }

                    if (Directory.Exists(CacheFolder))
                    {
                        try
                        {
                            foreach (string file in Directory.GetFiles(legacyCacheFolder))
                            {
                                string targetPath = Path.Combine(CacheFolder, Path.GetFileName(file));
                                // Files whose names already exist in the new cache stay in the
                                // legacy folder.
                                if (!File.Exists(targetPath))
                                {
                                    try { File.Move(file, targetPath); }
                                    catch { try { File.Copy(file, targetPath, true); } catch { } }
                                }
                            }
                        }
                        catch { }
                    }
                }

                if (File.Exists(legacyLogFile) && !File.Exists(LogFile))
                {
                    try { File.Move(legacyLogFile, LogFile); }
                    catch { try { File.Copy(legacyLogFile, LogFile, true); } catch { } }
                }
            }
            catch { }
        }
    }
}
