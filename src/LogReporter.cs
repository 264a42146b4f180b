/*
 * Records error and diagnostic reports. Each report becomes a LogPayload whose free text is
 * trimmed and shortened and whose context is filtered; it is appended to a local crash log and,
 * outside guide mode, written as a JSON file into a pending-logs folder. A background drain then
 * uploads queued files oldest first, but only after the current privacy policy is accepted and
 * with at most one drain running at a time. A file is deleted after a confirmed upload or when it
 * is empty or unreadable as a payload, and the drain stops at the first failed upload so later
 * files wait for the next attempt.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RALNERA
{
    public static class LogReporter
    {
        /// <summary>
        /// The application setting LogUploadUrl takes precedence over the built-in fallback
        /// address.
        /// </summary>
        private static readonly string SERVER_URL = System.Configuration.ConfigurationManager.AppSettings["LogUploadUrl"] ?? "https://server.example/vx/log/upload_log.php";
        private const string QueueDirectoryName = "pending_logs";
        /// <summary>
        /// One shared client for every upload; a request exceeding five seconds throws and is
        /// counted as a failed upload.
        /// </summary>
        private static readonly HttpClient client = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(5)
        };
        /// <summary>
        /// Acquired with a zero timeout, so a drain requested while another runs returns
        /// immediately instead of queuing.
        /// </summary>
        private static readonly SemaphoreSlim UploadSemaphore = new SemaphoreSlim(1, 1);
        private static readonly string LogRootDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "学籍拍照助手");
        private static readonly string PendingLogDirectory = Path.Combine(LogRootDirectory, QueueDirectoryName);
        private const string BuildTag = "20260319@A";

        /// <summary>
        /// These property names are the upload wire format and the queued-file format;
        /// SanitizeQueuedLogJson reads files back through this same type.
        /// </summary>
        private sealed class LogPayload
        {
            public string Id { get; set; }
            public string AppName { get; set; }
            public string Version { get; set; }
            public string BuildTag { get; set; }
            public string ExecutableName { get; set; }
            public string OS { get; set; }
            public string Time { get; set; }
            public string Source { get; set; }
            public string Message { get; set; }
            public string ExceptionType { get; set; }
            public string HResult { get; set; }
            public bool Handled { get; set; }
            public string UserMessage { get; set; }
            public IDictionary<string, object> Context { get; set; }
        }

        /// <summary>
        /// Only success is checked; a missing or false value makes the upload count as failed.
        /// </summary>
        private sealed class UploadResponse
        {
            public bool success { get; set; }
            public string file { get; set; }
        }

        /// <summary>
        /// Marks the payload unhandled; a null exception throws, while null source or context just
        /// become empty or absent.
        /// </summary>
        public static void Report(Exception ex, string source, IDictionary<string, object> context = null)
        {
            if (ex == null)
            {
                throw new ArgumentNullException(nameof(ex));
            }

            var payload = CreatePayload(ex, source, false, null, null, context);
            QueueAndUpload(payload);
        }

        public static void ReportHandled(string source, string userMessage, Exception ex, IDictionary<string, object> context = null)
        {
            if (ex == null)
            {
                throw new ArgumentNullException(nameof(ex));
            }

            var payload = CreatePayload(ex, source, true, userMessage, null, context);
            QueueAndUpload(payload);
        }

        /// <summary>
        /// No exception involved: the message text becomes Message and ExceptionType and HResult
        /// stay empty.
        /// </summary>
        public static void ReportDiagnostic(string source, string message, IDictionary<string, object> context = null)
        {
            var payload = CreatePayload(null, source, true, "", message, context);
            QueueAndUpload(payload);
        }

        /// <summary>
        /// Fire and forget; does nothing in guide mode.
        /// </summary>
        public static void FlushPendingInBackground()
        {
            if (GuideRuntime.IsGuideMode)
            {
                return;
            }

            _ = TryUploadPendingLogsAsync();
        }

        private static LogPayload CreatePayload(
            Exception ex,
            string source,
            bool handled,
            string userMessage,
            string messageOverride,
            IDictionary<string, object> context)
        {
            // Id is a fresh 32-digit hex GUID, and HResult is formatted as eight hex digits, so 5
            // becomes "0x00000005".
            return new LogPayload
            {
                Id = Guid.NewGuid().ToString("N"),
                AppName = "学籍拍照助手",
                Version = Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                BuildTag = BuildTag,
                ExecutableName = GetExecutableName(),
                OS = Environment.OSVersion.ToString(),
                Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                Source = SanitizeText(source),
                Message = BuildSafeMessage(ex, messageOverride),
                ExceptionType = ex?.GetType().FullName ?? "",
                HResult = ex == null ? "" : $"0x{ex.HResult:X8}",
                Handled = handled,
                UserMessage = SanitizeText(userMessage),
                Context = PrepareContext(context)
            };
        }

        /// <summary>
        /// Exception message text is never included; an override wins, otherwise only the type's
        /// short name is sent, so an IOException gives "IOException".
        /// </summary>
        private static string BuildSafeMessage(Exception ex, string messageOverride)
        {
            if (!string.IsNullOrWhiteSpace(messageOverride))
            {
                return SanitizeText(messageOverride);
            }

            if (ex != null)
            {
                return ex.GetType().Name;
            }

            return "";
        }

        /// <summary>
        /// Null or empty input, or input whose every pair is rejected, returns null rather than an
        /// empty dictionary.
        /// </summary>
        private static IDictionary<string, object> PrepareContext(IDictionary<string, object> context)
        {
            if (context == null || context.Count == 0)
            {
                return null;
            }

            var safeContext = new Dictionary<string, object>();

            foreach (var pair in context)
            {
                if (!TryCreateSafeContextPair(pair.Key, pair.Value, out var safeKey, out var safeValue))
                {
                    continue;
                }

                safeContext[safeKey] = safeValue;
            }

            return safeContext.Count > 0 ? safeContext : null;
        }

        /// <summary>
        /// Keys that look like names, paths, files, directories, addresses, students, photos or ids
        /// are dropped unless they also read as a count, total or phase. Remaining numeric and bool
        /// values pass as is, and text passes, cut to 80 characters, only for count, total, phase,
        /// status or source keys.
        /// </summary>
        private static bool TryCreateSafeContextPair(string key, object value, out string safeKey, out object safeValue)
        {
            safeKey = null;
            safeValue = null;

            if (string.IsNullOrWhiteSpace(key) || value == null)
            {
                return false;
            }

            var normalizedKey = key.ToLowerInvariant();
            var isNumericSummary = normalizedKey.Contains("count")
                || normalizedKey.Contains("total")
                || normalizedKey.Contains("phase");
            var isSensitiveKey = normalizedKey.Contains("name")
                || normalizedKey.Contains("path")
                || normalizedKey.Contains("file")
                || normalizedKey.Contains("directory")
                || normalizedKey.Contains("address")
                || normalizedKey.Contains("student")
                || normalizedKey.Contains("photo")
                || normalizedKey.Contains("uuid")
                || normalizedKey.Contains("projectid");

            // For example "studentName" is dropped, "fileCount" survives, "status" with text "ok"
            // is kept and "mode" with text is dropped while "mode" with 3 is kept.
            if (isSensitiveKey && !isNumericSummary)
            {
                return false;
            }

            safeKey = key;

            if (value is bool || value is byte || value is short || value is int || value is long
                || value is float || value is double || value is decimal)
            {
                safeValue = value;
                return true;
            }

            // A JValue is rendered as its raw value rather than its JSON form.
            var jsonValue = value as JValue;
            var text = jsonValue != null ? jsonValue.ToString() : value.ToString();

            if (isNumericSummary
                || normalizedKey.Contains("status")
                || normalizedKey.Contains("source"))
            {
                safeValue = SanitizeText(text, 80);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Line breaks become spaces before trimming and cutting: a 200-character message keeps its
        /// first 160, and null or whitespace-only text becomes empty.
        /// </summary>
        private static string SanitizeText(string value, int maxLength = 160)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "";
            }

            var normalized = value
                .Replace("\r", " ")
                .Replace("\n", " ")
                .Trim();

            if (normalized.Length <= maxLength)
            {
                return normalized;
            }

            return normalized.Substring(0, maxLength);
        }

        /// <summary>
        /// Tries the entry assembly file, then the process main module, then the AppDomain name;
        /// failures in the first two fall through silently.
        /// </summary>
        private static string GetExecutableName()
        {
            try
            {
                string entryAssemblyPath = null;
                try
                {
                    entryAssemblyPath = Assembly.GetEntryAssembly()?.Location;
                }
                catch
                {
                }

                if (!string.IsNullOrWhiteSpace(entryAssemblyPath))
                {
                    return Path.GetFileName(entryAssemblyPath);
                }

                var modulePath = Process.GetCurrentProcess().MainModule?.FileName;
                if (!string.IsNullOrWhiteSpace(modulePath))
                {
                    return Path.GetFileName(modulePath);
                }
            }
            catch
            {
            }

            return AppDomain.CurrentDomain.FriendlyName ?? "";
        }

        /// <summary>
        /// The local log is written even in guide mode; only queuing and uploading are skipped
        /// there. Errors here go to the local log instead of propagating.
        /// </summary>
        private static void QueueAndUpload(LogPayload payload)
        {
            try
            {
                var json = JsonConvert.SerializeObject(payload, Formatting.Indented);
                WriteLocalLog(json);

                if (GuideRuntime.IsGuideMode)
                {
                    return;
                }

                WritePendingLog(json);
                _ = TryUploadPendingLogsAsync();
            }
            catch (Exception ex)
            {
                WriteLocalLog($"[LogReporter Error]: {ex.Message}");
            }
        }

        /// <summary>
        /// The UTC timestamp prefix plus a GUID keeps names unique and roughly ordered.
        /// </summary>
        private static void WritePendingLog(string json)
        {
            string tempPath = null;

            try
            {
                EnsureDirectoryExists(PendingLogDirectory);

                var fileName = $"{DateTime.UtcNow:yyyyMMdd_HHmmss_fff}_{Guid.NewGuid():N}.json";
                var finalPath = Path.Combine(PendingLogDirectory, fileName);
                tempPath = finalPath + ".tmp";

                // Written to a temporary name first and then moved, so the drain's search for
                // .json files does not pick up a half-written file.
                File.WriteAllText(tempPath, json, new UTF8Encoding(false));
                File.Move(tempPath, finalPath);
            }
            catch (Exception ex)
            {
                WriteLocalLog($"[LogReporter Queue Error]: {ex.Message}");
                TryDeleteFile(tempPath);
            }
        }

        /// <summary>
        /// Without accepted consent nothing leaves the machine, and queued files stay on disk for a
        /// later attempt.
        /// </summary>
        private static async Task TryUploadPendingLogsAsync()
        {
            if (!PrivacyConsentManager.HasAcceptedCurrentPolicy())
            {
                return;
            }

            if (!await UploadSemaphore.WaitAsync(0).ConfigureAwait(false))
            {
                return;
            }

            try
            {
                foreach (var file in GetPendingLogFiles())
                {
                    string json;
                    try
                    {
                        json = File.ReadAllText(file, Encoding.UTF8);
                    }
                    catch (Exception ex)
                    {
                        WriteLocalLog($"[LogReporter Queue Read Error]: {file} | {ex.Message}");
                        continue;
                    }

                    // Empty files and files that no longer parse as a payload are deleted without
                    // being sent.
                    if (string.IsNullOrWhiteSpace(json))
                    {
                        TryDeleteFile(file);
                        continue;
                    }

                    json = SanitizeQueuedLogJson(json);
                    if (string.IsNullOrWhiteSpace(json))
                    {
                        TryDeleteFile(file);
                        continue;
                    }

                    // Stopping here keeps the queue in order; the failed file and all after it
                    // stay for the next drain.
                    var uploadSucceeded = await TryUploadJsonAsync(json).ConfigureAwait(false);
                    if (!uploadSucceeded)
                    {
                        break;
                    }

                    TryDeleteFile(file);
                }
            }
            finally
            {
                UploadSemaphore.Release();
            }
        }

        /// <summary>
        /// Reapplies the current text and context rules to files queued earlier; ExceptionType,
        /// HResult and the other fields are sent as stored.
        /// </summary>
        private static string SanitizeQueuedLogJson(string json)
        {
            try
            {
                var payload = JsonConvert.DeserializeObject<LogPayload>(json);
                if (payload == null)
                {
                    return "";
                }

                payload.Source = SanitizeText(payload.Source);
                payload.Message = SanitizeText(payload.Message);
                payload.UserMessage = SanitizeText(payload.UserMessage);
                payload.Context = PrepareContext(payload.Context);

                return JsonConvert.SerializeObject(payload, Formatting.Indented);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Creation time orders the queue, and the timestamped file name breaks ties.
        /// </summary>
        private static string[] GetPendingLogFiles()
        {
            if (!Directory.Exists(PendingLogDirectory))
            {
                return Array.Empty<string>();
            }

            return new DirectoryInfo(PendingLogDirectory)
                .GetFiles("*.json")
                .OrderBy(file => file.CreationTimeUtc)
                .ThenBy(file => file.Name, StringComparer.OrdinalIgnoreCase)
                .Select(file => file.FullName)
                .ToArray();
        }

        /// <summary>
        /// Counts as success only when the status is 2xx, the body is non-empty and it parses with
        /// success true; each failure is written to the local log.
        /// </summary>
        private static async Task<bool> TryUploadJsonAsync(string json)
        {
            try
            {
                using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
                using (var response = await client.PostAsync(SERVER_URL, content).ConfigureAwait(false))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        WriteLocalLog($"[LogReporter Upload Error]: HTTP {(int)response.StatusCode} {response.ReasonPhrase}");
                        return false;
                    }

                    var responseText = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (string.IsNullOrWhiteSpace(responseText))
                    {
                        WriteLocalLog("[LogReporter Upload Error]: Empty response body.");
                        return false;
                    }

                    var result = JsonConvert.DeserializeObject<UploadResponse>(responseText);
                    if (result == null || !result.success)
                    {
                        WriteLocalLog("[LogReporter Upload Error]: Server did not confirm success.");
                        return false;
                    }

                    return true;
                }
            }
            catch (Exception ex)
            {
                WriteLocalLog($"[LogReporter Upload Error]: {ex.Message}");
                return false;
            }
        }

        private static void EnsureDirectoryExists(string path)
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
        }

        private static void TryDeleteFile(string path)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Appends to crash_log.txt beside the executable with a separator and local time; any
        /// write error is swallowed so logging never throws.
        /// </summary>
        private static void WriteLocalLog(string content)
        {
            try
            {
                var logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "crash_log.txt");
                var text = $"\n====================\n{DateTime.Now}\n{content}\n";
                File.AppendAllText(logPath, text);
            }
            catch
            {
            }
        }
    }
}
