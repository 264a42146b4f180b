/*
 * Keeps one in-memory photo settings object, loaded once from up to three copies of
 * image_settings.json (roaming app data, the application folder and local app data) and written
 * back to all of them. On load, the first copy that parses supplies every setting except the
 * consent and privacy-policy choices, which are merged across all parsed copies by timestamp.
 * Every read through Settings or EnsureSettings normalizes the object first, so callers never see
 * null lists, null strings or out-of-range indexes. Save serializes once and writes each copy
 * through a temporary file, and a failure at one location does not stop the others.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace RALNERA
{
    /// <summary>
    /// 照片规格配置的读取与保存
    /// </summary>
    public static class ConfigManager
    {
        private const string ConfigFileName = "image_settings.json";
        private static readonly string RoamingFolderPath;
        private static readonly string BaseDirectoryFolderPath;
        private static readonly string LocalFolderPath;
        /// <summary>
        /// Assigned only through NormalizeSettings; EnsureSettings replaces it with defaults when
        /// it is null.
        /// </summary>
        private static ImageSettingsModel _settings;

        public static ImageSettingsModel Settings
        {
            get { return EnsureSettings(); }
            private set { _settings = NormalizeSettings(value); }
        }

        static ConfigManager()
        {
            RoamingFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "学籍拍照助手");
            BaseDirectoryFolderPath = AppDomain.CurrentDomain.BaseDirectory;
            LocalFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "学籍拍照助手");
            // Runs once per process, before any member is used; later changes to the files are not
            // re-read.
            Settings = LoadFromFile();
        }

        public static ImageSettingsModel EnsureSettings()
        {
            // Normalizing on every access repairs values that a caller may have set to null or out
            // of range since the last read.
            if (_settings == null) _settings = new ImageSettingsModel();
            _settings = NormalizeSettings(_settings);
            return _settings;
        }

        //保存配置到所有候选位置
        public static void Save()
        {
            ImageSettingsModel settings = EnsureSettings();
            string json;
            try
            {
                // If serialization fails, the failure is reported and nothing is written, so all
                // copies stay as they were.
                json = JsonConvert.SerializeObject(settings, Formatting.Indented);
            }
            catch (Exception ex)
            {
                Console.WriteLine("保存配置失败: " + ex.Message);
                LogReporter.ReportHandled("ConfigWrite_Exception", "序列化照片规格配置时发生未预期异常。", ex, null);
                return;
            }

            Exception firstError = null;
            bool anySaved = false;
            // Each location is tried on its own. The error is reported only when no copy could be
            // written, so a read-only application folder alone stays silent.
            foreach (string path in GetConfigFileCandidates())
            {
                try
                {
                    WriteConfigFileAtomically(path, json);
                    anySaved = true;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("保存配置失败[" + path + "]: " + ex.Message);
                    if (firstError == null) firstError = ex;
                }
            }
            if (!anySaved && firstError != null)
            {
                LogReporter.ReportHandled("ConfigWrite_Exception", "保存照片规格配置文件时发生未预期异常。", firstError, null);
            }
        }

        //从候选位置读取配置，取第一个有效配置，并合并授权信息
        private static ImageSettingsModel LoadFromFile()
        {
            Exception firstError = null;
            ImageSettingsModel primary = null;
            List<ImageSettingsModel> loadedConfigs = new List<ImageSettingsModel>();
            // Candidate order sets the priority: roaming first, then the application folder, then
            // local.
            foreach (string path in GetConfigFileCandidates())
            {
                // Missing or empty files are skipped without counting as errors.
                if (!IsConfigFileUsable(path)) continue;
                try
                {
                    ImageSettingsModel config = JsonConvert.DeserializeObject<ImageSettingsModel>(File.ReadAllText(path));
                    if (config != null)
                    {
                        config = NormalizeSettings(config);
                        // The first copy that parses becomes the source of all ordinary settings;
                        // later copies only feed the consent merge.
                        if (primary == null) primary = config;
                        loadedConfigs.Add(config);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("读取配置失败[" + path + "]: " + ex.Message);
                    if (firstError == null) firstError = ex;
                }
            }

            if (primary != null)
            {
                MergeAuthorizationSettings(primary, loadedConfigs);
                return NormalizeSettings(primary);
            }
            // An error is logged only when no copy loaded at all; read failures alongside a good
            // copy are only written to the console.
            if (firstError != null)
            {
                LogReporter.ReportHandled("ConfigRead_Exception", "读取照片规格配置文件时发生未预期异常。", firstError, null);
            }
            return new ImageSettingsModel();
        }

        private static void MergeAuthorizationSettings(ImageSettingsModel target, IEnumerable<ImageSettingsModel> configs)
        {
            if (target == null || configs == null) return;

            DateTime? updatedAt;
            // Each consent flag is resolved separately, and its timestamp is replaced with the one
            // that decided it, or with null when untimed values decided it.
            target.MobileNetworkConsentAccepted = ResolveAuthorizationValue(configs, config => config.MobileNetworkConsentAccepted, config => config.MobileNetworkConsentUpdatedAtUtc, out updatedAt);
            target.MobileNetworkConsentUpdatedAtUtc = updatedAt;
            target.AiNetworkConsentAccepted = ResolveAuthorizationValue(configs, config => config.AiNetworkConsentAccepted, config => config.AiNetworkConsentUpdatedAtUtc, out updatedAt);
            target.AiNetworkConsentUpdatedAtUtc = updatedAt;
            target.PaperOrderUploadConsentAccepted = ResolveAuthorizationValue(configs, config => config.PaperOrderUploadConsentAccepted, config => config.PaperOrderUploadConsentUpdatedAtUtc, out updatedAt);
            target.PaperOrderUploadConsentUpdatedAtUtc = updatedAt;
            MergePrivacyPolicySettings(target, configs);
        }

        //隐私政策：取更新时间最新的配置，没有时间时取已同意的配置
        private static void MergePrivacyPolicySettings(ImageSettingsModel target, IEnumerable<ImageSettingsModel> configs)
        {
            // Ties on the timestamp keep the earlier candidate, because the comparison is strict.
            // When no copy has a time or an untimed acceptance, the target keeps its own values.
            ImageSettingsModel latest = null;
            ImageSettingsModel acceptedWithoutTime = null;
            DateTime latestTime = DateTime.MinValue;
            foreach (ImageSettingsModel config in configs)
            {
                if (config == null) continue;
                if (config.PrivacyPolicyAcceptedUpdatedAtUtc.HasValue)
                {
                    DateTime time = config.PrivacyPolicyAcceptedUpdatedAtUtc.Value;
                    if (latest == null || time > latestTime)
                    {
                        latest = config;
                        latestTime = time;
                    }
                }
                else if (config.PrivacyPolicyAccepted && acceptedWithoutTime == null)
                {
                    acceptedWithoutTime = config;
                }
            }
            if (latest == null) latest = acceptedWithoutTime;
            if (latest == null) return;

            // The accepted flag, version and time are copied together from a single copy so that
            // they stay consistent.
            target.PrivacyPolicyAccepted = latest.PrivacyPolicyAccepted;
            target.PrivacyPolicyAcceptedVersion = latest.PrivacyPolicyAcceptedVersion ?? "";
            target.PrivacyPolicyAcceptedUpdatedAtUtc = latest.PrivacyPolicyAcceptedUpdatedAtUtc;
        }

        //授权值：优先取更新时间最新的值；都没有时间时，任一为true则为true
        private static bool? ResolveAuthorizationValue(IEnumerable<ImageSettingsModel> configs, Func<ImageSettingsModel, bool?> valueSelector, Func<ImageSettingsModel, DateTime?> timeSelector, out DateTime? selectedUpdatedAt)
        {
            // Example: copies holding true with no time, false at time t1 and true at a later t2
            // give true with t2. With no timed values, untimed true and false give true, and
            // copies that all lack the value give null.
            selectedUpdatedAt = null;
            bool hasAnyValue = false;
            bool hasTimedValue = false;
            bool timedValue = false;
            DateTime latestTime = DateTime.MinValue;
            bool anyAcceptedWithoutTime = false;
            foreach (ImageSettingsModel config in configs)
            {
                if (config == null) continue;
                bool? value = valueSelector(config);
                if (!value.HasValue) continue;
                hasAnyValue = true;
                DateTime? time = timeSelector(config);
                if (time.HasValue)
                {
                    if (!hasTimedValue || time.Value > latestTime)
                    {
                        hasTimedValue = true;
                        latestTime = time.Value;
                        timedValue = value.Value;
                        selectedUpdatedAt = time.Value;
                    }
                }
                else if (value.Value)
                {
                    anyAcceptedWithoutTime = true;
                }
            }
            if (hasTimedValue) return timedValue;
            if (!hasAnyValue) return null;
            return anyAcceptedWithoutTime;
        }

        private static ImageSettingsModel NormalizeSettings(ImageSettingsModel settings)
        {
            ImageSettingsModel result = settings ?? new ImageSettingsModel();
            if (result.Width <= 0d) result.Width = 307d;
            if (result.Height <= 0d) result.Height = 378d;
            if (result.UnitIndex != 0 && result.UnitIndex != 1) result.UnitIndex = 0;
            // ResolutionIndex must be 0 to 8, otherwise it becomes 6; MaxSizeIndex has only a
            // lower bound.
            if (result.ResolutionIndex < 0 || result.ResolutionIndex > 8) result.ResolutionIndex = 6;
            if (result.MaxSizeIndex < 0) result.MaxSizeIndex = 4;
            // Blank raw strings are rebuilt from the numbers, rounded to whole units; for example,
            // 307.6 becomes "308".
            if (string.IsNullOrWhiteSpace(result.RawWidth))
                result.RawWidth = result.Width.ToString("#0", CultureInfo.InvariantCulture);
            if (string.IsNullOrWhiteSpace(result.RawHeight))
                result.RawHeight = result.Height.ToString("#0", CultureInfo.InvariantCulture);
            if (result.Watermarks == null) result.Watermarks = new List<WatermarkLayer>();
            // Path and id strings become empty instead of null, so callers can use them without
            // null checks.
            result.ExcelFileAddress = result.ExcelFileAddress ?? "";
            result.LastProjectSaveBatchId = result.LastProjectSaveBatchId ?? "";
            result.LastProjectPrimaryPath = result.LastProjectPrimaryPath ?? "";
            result.LastProjectAppDataBackupPath = result.LastProjectAppDataBackupPath ?? "";
            result.LastProjectRootBackupPath = result.LastProjectRootBackupPath ?? "";
            result.CurrentSessionSnapshotPath = result.CurrentSessionSnapshotPath ?? "";
            result.CurrentSessionBaseProjectPath = result.CurrentSessionBaseProjectPath ?? "";
            result.CurrentSessionProjectId = result.CurrentSessionProjectId ?? "";
            result.PrivacyPolicyAcceptedVersion = result.PrivacyPolicyAcceptedVersion ?? "";
            return result;
        }

        //先写临时文件，再替换目标文件
        private static void WriteConfigFileAtomically(string path, string json)
        {
            string directory = Path.GetDirectoryName(path);
            if (string.IsNullOrWhiteSpace(directory))
            {
                throw new InvalidOperationException("配置目录无效。");
            }
            if (!Directory.Exists(directory)) Directory.CreateDirectory(directory);

            // The GUID makes the temporary name unique, so concurrent saves do not collide.
            string tempPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            string backupPath = tempPath + ".bak";
            try
            {
                File.WriteAllText(tempPath, json, new UTF8Encoding(false));
                FileInfo tempInfo = new FileInfo(tempPath);
                // An empty temporary file aborts the save before the target is touched, so a
                // failed write never replaces a good config.
                if (!tempInfo.Exists || tempInfo.Length <= 0)
                {
                    throw new IOException("配置临时文件写入失败，内容为空。");
                }
                if (File.Exists(path))
                {
                    // File.Replace swaps the new content in and moves the old file to backupPath,
                    // which the finally block then deletes.
                    File.Replace(tempPath, path, backupPath, true);
                    return;
                }
                File.Move(tempPath, path);
            }
            finally
            {
                try
                {
                    // After a successful Replace or Move the temporary file no longer exists.
                    // These deletes only clear leftovers from a failure, and their own errors are
                    // ignored.
                    if (File.Exists(tempPath)) File.Delete(tempPath);
                }
                catch { }
                try
                {
                    if (File.Exists(backupPath)) File.Delete(backupPath);
                }
                catch { }
            }
        }

        private static IEnumerable<string> GetConfigFileCandidates()
        {
            string[] candidates = new string[]
            {
                Path.Combine(RoamingFolderPath, ConfigFileName),
                Path.Combine(BaseDirectoryFolderPath, ConfigFileName),
                Path.Combine(LocalFolderPath, ConfigFileName)
            };
            // Duplicate paths are removed case-insensitively. If the application folder resolves
            // to the same path as another candidate, that file is read and written only once.
            return candidates.Where(path => !string.IsNullOrWhiteSpace(path)).Distinct(StringComparer.OrdinalIgnoreCase);
        }

        private static bool IsConfigFileUsable(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return false;
            try
            {
                FileInfo info = new FileInfo(path);
                // Zero-length files count as unusable, so an empty copy is skipped instead of
                // taking priority.
                return info.Exists && info.Length > 0;
            }
            catch
            {
                return false;
            }
        }
    }
}
