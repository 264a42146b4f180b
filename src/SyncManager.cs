/*
 * Keeps a queue of sync jobs for one project, saves it to disk, and works through it on a
 * background worker that calls the cloud endpoints through NetworkService. The public Push, Clear,
 * Delete and Update methods only add jobs. EnqueueJob merges jobs that share a type, project and
 * student, and downloads are placed ahead of other work. Start runs ProcessLoop, which takes the
 * ready job with the lowest priority number, runs it, and either removes it or sets a later retry
 * time. The two snapshot sync methods compare local photo hashes with the cloud status list and
 * queue downloads or uploads. _queueLock guards the list, an autosave loop writes it out every
 * five seconds when it has changed, and an MD5 cache avoids hashing unchanged files again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace RALNERA
{
    /// <summary>
    /// There is one instance per project id. ApiConfig.QueueFile does not depend on the project, so
    /// the restored queue can hold jobs for other projects, and those always run last.
    /// </summary>
    public class SyncManager
    {
        /// <summary>
        /// The upload conflict check throws this when the cloud status cannot be read. ProcessLoop
        /// catches it on its own path, so the job is retried after DelayMilliseconds without
        /// raising RetryCount or the loop's failure counter.
        /// </summary>
        private sealed class DeferredSyncException : Exception
        {
            public DeferredFailureKind Kind { get; }
            public int DelayMilliseconds { get; }

            public DeferredSyncException(DeferredFailureKind kind, string message, int delayMilliseconds)
                : base(message)
            {
                Kind = kind;
                DelayMilliseconds = delayMilliseconds;
            }
        }

        /// <summary>
        /// This enum has only one kind, which is stored on the exception; no code here branches on
        /// it.
        /// </summary>
        private enum DeferredFailureKind
        {
            CloudStatusUnavailable
        }

        private readonly string _projectId;
        /// <summary>
        /// Jobs are kept in insertion order, and every read or write goes through _queueLock. The
        /// order matters because among ready jobs of equal priority the earliest one runs first.
        /// </summary>
        private readonly List<SyncJob> _jobQueue = new List<SyncJob>();
        private readonly object _queueLock = new object();
        /// <summary>
        /// This lock serialises SaveQueueToDisk and LoadQueueFromDisk against each other. It is
        /// always taken before _queueLock and never inside it.
        /// </summary>
        private readonly object _fileLock = new object();
        private readonly object _md5Lock = new object();
        /// <summary>
        /// Keyed by file path, ignoring case. An entry is reused only while the file's size and
        /// last-write time still match what was recorded.
        /// </summary>
        private readonly Dictionary<string, Md5CacheEntry> _md5Cache = new Dictionary<string, Md5CacheEntry>(StringComparer.OrdinalIgnoreCase);

        private CancellationTokenSource _cts;
        private Task _workerTask;
        private Task _autoSaveTask;
        private readonly Crypto _crypto = new Crypto();
        private readonly FileOperate _fo = new FileOperate();
        /// <summary>
        /// MarkQueueDirty sets this flag and AutoSaveLoop clears it before a save. It is volatile
        /// because different threads write and read it.
        /// </summary>
        private volatile bool _isQueueDirty = false;
        /// <summary>
        /// Called with the student name, the job's ticket MD5 and the cloud MD5 when an upload
        /// conflicts. The returned resolution decides whether to upload, pull the cloud copy or
        /// drop the job.
        /// </summary>
        public Func<string, string, string, Task<ConflictResolution>> OnConflictResolved;

        public event Action<string> OnLog;
        public event Action<int> OnQueueCountChanged;
        public event Action<string> OnDownloadCompleted;

        // 🔥 缓存冲突解决策略
        private ConflictResolution _cachedResolution = null;

        // 🔥 重入锁
        private bool _isSyncing = false;
        /// <summary>
        /// Set while SyncCurrentProjectServerPhotosAsync runs, so an overlapping call returns at
        /// once; it is cleared in that method's finally block.
        /// </summary>
        private bool _isPullingLatestServerPhotos = false;

        /// <summary>
        /// Holds a cached hash together with the size and UTC last-write time the file had when the
        /// hash was recorded.
        /// </summary>
        private class Md5CacheEntry
        {
            public string Md5;
            public long Size;
            public DateTime LastWriteUtc;
        }

        private readonly object _guardReportLock = new object();
        /// <summary>
        /// Phases that ReportSyncGuardIfNeeded has already reported. The set lasts for the
        /// instance's lifetime, so each phase is reported at most once.
        /// </summary>
        private readonly HashSet<string> _reportedGuardPhases =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Saved jobs are restored before anything else can enqueue, then orphan cleanup and the
        /// autosave loop start in the background; the worker runs only after Start. No handler can
        /// be subscribed to OnLog yet, so the restore message reaches only NetworkService.LogSync.
        /// </summary>
        public SyncManager(string projectId)
        {
            _projectId = projectId;
            ApiConfig.InitDirectories();

            LoadQueueFromDisk();
            Task.Run(() => CleanUpOrphanFiles());
            // 🔥 启动异步自动保存
            _autoSaveTask = Task.Run(async () => await AutoSaveLoop());
        }

        /// <summary>
        /// False before the first Start because _cts is null, so the sync methods work even if the
        /// worker was never started. It is true after Stop.
        /// </summary>
        private bool IsStopped => _cts != null && _cts.IsCancellationRequested;

        public int PendingJobCount
        {
            get
            {
                lock (_queueLock)
                {
                    return _jobQueue.Count;
                }
            }
        }

        /// <summary>
        /// A null or whitespace id never matches, even if _projectId itself is empty.
        /// </summary>
        public bool IsForProject(string projectId)
        {
            return !string.IsNullOrWhiteSpace(projectId) &&
                   string.Equals(_projectId, projectId, StringComparison.OrdinalIgnoreCase);
        }

        private bool TryGetStudentUuid(Student s, out string uuid)
        {
            // A null student yields a null uuid and false instead of throwing.
            uuid = s?.UUID;
            return !string.IsNullOrWhiteSpace(uuid);
        }

        private bool HasUsablePhotoPath(Student s)
        {
            return !string.IsNullOrWhiteSpace(s?.photoPath);
        }

        /// <summary>
        /// Base fields are added first and extras after, so an extra with the same key overwrites a
        /// base value. Reading PendingJobCount takes _queueLock.
        /// </summary>
        private Dictionary<string, object> CreateSyncContext(string phase, int snapshotCount,
            IDictionary<string, object> extras = null)
        {
            var context = new Dictionary<string, object>
            {
                ["phase"] = phase ?? "",
                ["projectIdPresent"] = !string.IsNullOrWhiteSpace(_projectId),
                ["snapshotCount"] = snapshotCount,
                ["pendingJobCount"] = PendingJobCount
            };

            if (extras != null)
            {
                foreach (var pair in extras)
                {
                    context[pair.Key] = pair.Value;
                }
            }

            return context;
        }

        /// <summary>
        /// Does nothing when every counter is zero or below. Otherwise it reports once per phase
        /// key, and a null phase counts as the empty string.
        /// </summary>
        private void ReportSyncGuardIfNeeded(
            string phase,
            int snapshotCount,
            int invalidStudentCount,
            int invalidUuidCount,
            int invalidPathCount,
            int invalidServerDtoCount)
        {
            if (invalidStudentCount <= 0 &&
                invalidUuidCount <= 0 &&
                invalidPathCount <= 0 &&
                invalidServerDtoCount <= 0)
            {
                return;
            }

            var phaseKey = phase ?? "";
            // The check and the add happen under one lock, so two threads cannot both report the
            // same phase.
            lock (_guardReportLock)
            {
                if (_reportedGuardPhases.Contains(phaseKey))
                    return;

                _reportedGuardPhases.Add(phaseKey);
            }

            LogReporter.ReportDiagnostic(
                "SyncService_Guard",
                "同步服务跳过了无效数据。",
                CreateSyncContext(phase, snapshotCount, new Dictionary<string, object>
                {
                    ["invalidStudentCount"] = invalidStudentCount,
                    ["invalidUuidCount"] = invalidUuidCount,
                    ["invalidPathCount"] = invalidPathCount,
                    ["invalidServerDtoCount"] = invalidServerDtoCount
                }));
        }

        /// <summary>
        /// Only queues the work. EnqueueJob replaces any queued PushInfo for the same student, so
        /// repeated edits leave one job with the latest details.
        /// </summary>
        public async Task PushStudentInfo(Student s)
        {
            if (s == null || string.IsNullOrWhiteSpace(s.UUID)) return;
            EnqueueJob(new SyncJob
            {
                Type = JobType.PushInfo,
                Payload = ServerDto.FromStudent(s, _projectId, "", ""),
                LogMessage = "更新信息: " + s.studentName
            });
            await Task.CompletedTask;
        }

        /// <summary>
        /// Copies the photo into the cache folder, so the queued upload keeps this exact image even
        /// if the original file changes later. baseMd5 is the ticket that the conflict check
        /// compares with the cloud. Students whose studentState is false, or who have no existing
        /// photo file, are ignored.
        /// </summary>
        public async Task PushStudentPhoto(Student s, string baseMd5)
        {
            if (s == null || string.IsNullOrWhiteSpace(s.UUID)) return;
            if (!s.studentState || !HasUsablePhotoPath(s) || !File.Exists(s.photoPath)) return;

            string cachePath = Path.Combine(ApiConfig.CacheFolder, $"{Guid.NewGuid()}.jpg");
            string localMd5 = "";
            // A non-empty queue counts as an offline capture without a ping, since older work is
            // still waiting; only an empty queue costs a network check.
            bool isOfflineCapture = PendingJobCount > 0;
            if (!isOfflineCapture)
            {
                isOfflineCapture = !await NetworkService.IsOnlineAsync();
            }

            try
            {
                // CopyFileSafe swallows errors, so success is judged by whether the copy exists.
                CopyFileSafe(s.photoPath, cachePath);
                if (!File.Exists(cachePath))
                {
                    Log("错误: 缓存失败 " + s.studentName);
                    return;
                }
                // The copy is hashed, not the original, so the MD5 sent matches the bytes
                // uploaded. The cache entry is then stored under the original path, using that
                // file's current size and write time.
                localMd5 = _crypto.getFileMd5Hash(cachePath);
                UpdateMd5Cache(s.photoPath, localMd5);
            }
            catch (Exception ex)
            {
                Log("快照异常: " + ex.Message);
                LogReporter.ReportHandled(
                    "SyncService_Exception",
                    "同步服务创建照片快照时发生未预期异常。",
                    ex);
                return;
            }

            // Offline captures are marked for a conflict check before upload, and IsOfflineCreated
            // also gives them priority 0 in GetJobPriority.
            EnqueueJob(new SyncJob
            {
                Type = JobType.UploadPhoto,
                Payload = ServerDto.FromStudent(s, _projectId, localMd5, baseMd5),
                LocalTempPath = cachePath,
                DownloadTargetPath = s.photoPath,
                LogMessage = "上传照片: " + s.studentName,
                IsOfflineCreated = isOfflineCapture,
                RequiresConflictCheck = isOfflineCapture
            });
            await Task.CompletedTask;
        }

        /// <summary>
        /// Queued like any other job; a later ClearPhoto for the same student replaces this one.
        /// </summary>
        public async Task ClearServerPhoto(Student s)
        {
            if (s == null || string.IsNullOrWhiteSpace(s.UUID)) return;
            EnqueueJob(new SyncJob
            {
                Type = JobType.ClearPhoto,
                Payload = ServerDto.FromStudent(s, _projectId, "", ""),
                LogMessage = "撤销云端照片: " + s.studentName
            });
            await Task.CompletedTask;
        }

        /// <summary>
        /// First drops every queued job of any type for this student in this project, so no stale
        /// upload or download runs after the delete. Their cache copies are not deleted here;
        /// CleanUpOrphanFiles removes unreferenced copies older than an hour on a later start.
        /// </summary>
        public async Task DeleteStudent(Student s)
        {
            if (s == null || string.IsNullOrWhiteSpace(s.UUID)) return;
            lock (_queueLock)
            {
                _jobQueue.RemoveAll(j =>
                    string.Equals(GetJobProjectId(j), _projectId, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(GetJobStudentUuid(j), s.UUID, StringComparison.OrdinalIgnoreCase));
            }
            EnqueueJob(new SyncJob
            {
                Type = JobType.DeleteStudent,
                Payload = ServerDto.FromStudent(s, _projectId, "", ""),
                LogMessage = "彻底删除: " + s.studentName
            });
            await Task.CompletedTask;
        }

        /// <summary>
        /// Empties the whole queue, including jobs of other projects, before the reset request. It
        /// returns true only when the server reports success, and any exception gives false.
        /// </summary>
        public async Task<bool> ClearCloudProjectData()
        {
            try
            {
                // 1. 本地队列清理
                lock (_queueLock)
                {
                    var count = _jobQueue.Count;
                    _jobQueue.Clear();
                    MarkQueueDirty();
                    if (count > 0) Log($"已丢弃 {count} 个积压任务");
                }

                // 2. 发起请求并等待业务层结果
                var payload = new { project_uuid = _projectId };
                // The request is awaited directly rather than queued, so the caller learns the
                // outcome. The discarded jobs are not restored if it fails.
                var res = await NetworkService.PostJsonAsync("reset_project.php", payload);

                // 3. 根据 res.Success 显式返回 true 或 false
                if (res.Success)
                {
                    Log("√ 云端数据已清空，准备接收新数据");
                    return true;
                }
                else
                {
                    Log("× 清空失败: " + res.Message);
                    return false;
                }
            }
            catch (Exception ex)
            {
                Log("× 清空异常: " + ex.Message);
                LogReporter.ReportHandled(
                    "SyncService_Exception",
                    "同步服务清空云端项目数据时发生未预期异常。",
                    ex);
                return false;
            }
        }

        // SyncService.cs
        public async Task UpdateProjectPhotoSetting(string projectId, double width, double height, int unitIndex)
        {
            // 使用强类型 DTO 替代匿名类型
            var payload = new ProjectConfigDto
            {
                project_uuid = projectId,
                config_width = width,
                config_height = height,
                config_unit = unitIndex,
                updated_at = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
            };

            // Config jobs have no student uuid, so GetJobStudentUuid gives an empty string and
            // EnqueueJob keeps only the newest UpdateConfig per project. The log shows px only for
            // unitIndex 0 and mm for any other value, and updated_at uses local time.
            EnqueueJob(new SyncJob
            {
                Type = JobType.UpdateConfig,
                ConfigPayload = payload, // 注入配置对象
                LogMessage = $"更新配置: {width}x{height} ({(unitIndex == 0 ? "px" : "mm")})"
            });
            await Task.CompletedTask;
        }

        /// <summary>
        /// A fast pass that only downloads. For each student with no queued job, it queues a
        /// download when the cloud has a hash and the local file is missing or hashes differently.
        /// Nothing is uploaded, and nothing is logged when no download was queued.
        /// </summary>
        public async Task SyncCurrentProjectServerPhotosAsync(List<Student> snapshot)
        {
            if (_isPullingLatestServerPhotos) return;
            if (IsStopped) return;
            _isPullingLatestServerPhotos = true;
            try
            {
                if (snapshot == null || !snapshot.Any()) return;
                if (IsStopped) return;
                // The list is copied so the caller's list can change while the background pass
                // runs.
                var bgSnapshot = snapshot.ToList();
                await Task.Run(async () =>
                {
                    int down = 0;
                    int invalidStudentCount = 0;
                    int invalidUuidCount = 0;
                    int invalidPathCount = 0;
                    int invalidServerDtoCount = 0;
                    try
                    {
                        if (IsStopped) return;
                        // Read once before the loop. Students with any queued job are skipped, so
                        // a pending local change is not overwritten by a download.
                        var pendingUuids = GetPendingStudentUuidsForCurrentProject();
                        var url = "get_project_status.php?uuid=" + _projectId;
                        string json = await NetworkService.GetStringAsync(url);
                        if (IsStopped) return;
                        // An empty response ends the pass quietly with nothing queued.
                        if (string.IsNullOrEmpty(json)) return;
                        var serverList = JsonConvert.DeserializeObject<List<ServerDto>>(json) ?? new List<ServerDto>();
                        // The counter inside the filter rises once per null or uuid-less entry,
                        // because ToDictionary enumerates only once. When a uuid appears twice,
                        // the earlier row is kept.
                        var serverMap = serverList
                            .Where(x =>
                            {
                                var valid = x != null && !string.IsNullOrWhiteSpace(x.uuid);
                                if (!valid)
                                    invalidServerDtoCount++;
                                return valid;
                            })
                            .GroupBy(x => x.uuid)
                            .ToDictionary(g => g.Key, g => g.First());
                        foreach (var s in bgSnapshot)
                        {
                            if (IsStopped) return;
                            if (s == null)
                            {
                                invalidStudentCount++;
                                continue;
                            }

                            if (!TryGetStudentUuid(s, out var uuid))
                            {
                                invalidUuidCount++;
                                continue;
                            }
                            var hasPhotoPath = HasUsablePhotoPath(s);
                            if (pendingUuids.Contains(uuid)) continue;
                            bool hasLocal = s.studentState && hasPhotoPath && File.Exists(s.photoPath);
                            // The hash is taken before the server lookup, but GetLocalMd5Cached
                            // avoids rereading unchanged files.
                            string localMd5 = hasLocal ? GetLocalMd5Cached(s.photoPath) : "";
                            if (!serverMap.TryGetValue(uuid, out var sData)) continue;
                            var serverMd5 = sData.photo_md5 ?? "";
                            if (string.IsNullOrEmpty(serverMd5)) continue;
                            // Example: with local hash X, cloud hash Y and a path set, a download
                            // is queued. With local X and cloud X the student is skipped. A blank
                            // cloud hash was already skipped above, even when no local file
                            // exists.
                            if (!hasLocal || localMd5 != serverMd5)
                            {
                                // A student without a path is counted only when a download would
                                // otherwise be needed.
                                if (!hasPhotoPath)
                                {
                                    invalidPathCount++;
                                    continue;
                                }
                                if (EnqueueDownloadInternal(s, serverMd5))
                                {
                                    // The uuid is added to the set, so a duplicate snapshot entry
                                    // for the same student is not queued twice.
                                    pendingUuids.Add(uuid);
                                    down++;
                                }
                            }
                        }
                        ReportSyncGuardIfNeeded(
                            "fast_sync",
                            bgSnapshot.Count,
                            invalidStudentCount,
                            invalidUuidCount,
                            invalidPathCount,
                            invalidServerDtoCount);
                        if (down > 0)
                        {
                            Log($"[快同步] 下载修正{down}");
                        }
                    }
                    catch (Exception ex)
                    {
                        Log("快同步异常: " + ex.Message);
                        LogReporter.ReportHandled(
                            "SyncService_Exception",
                            "同步服务执行快同步时发生未预期异常。",
                            ex,
                            CreateSyncContext("fast_sync", bgSnapshot.Count, new Dictionary<string, object>
                            {
                                ["downloadQueuedCount"] = down,
                                ["invalidStudentCount"] = invalidStudentCount,
                                ["invalidUuidCount"] = invalidUuidCount,
                                ["invalidPathCount"] = invalidPathCount,
                                ["invalidServerDtoCount"] = invalidServerDtoCount
                            }));
                    }

                });
            }
            finally
            {
                _isPullingLatestServerPhotos = false;
            }
        }
        /// <summary>
        /// A full pass that sends every valid student's details as one batch, then queues downloads
        /// and reuploads per student. It returns at once while another call is running or after
        /// Stop.
        /// </summary>
        public async Task SyncAllSmartAsync(List<Student> snapshot)
        {
            // 🔥 重入锁
            if (_isSyncing) return;
            if (IsStopped) return;
            _isSyncing = true;

            try
            {
                if (snapshot == null || !snapshot.Any()) return;
                if (IsStopped) return;

                var bgSnapshot = snapshot.ToList();

                await Task.Run(async () =>
                {
                    // Tracked so the error report names the step that failed.
                    string currentPhase = "prepare";
                    int down = 0, up = 0, skipped = 0;
                    int invalidStudentCount = 0;
                    int invalidUuidCount = 0;
                    int invalidPathCount = 0;
                    int invalidServerDtoCount = 0;
                    try
                    {
                        if (IsStopped) return;
                        var validStudents = new List<Student>();
                        foreach (var s in bgSnapshot)
                        {
                            if (IsStopped) return;
                            if (s == null)
                            {
                                invalidStudentCount++;
                                continue;
                            }

                            if (!TryGetStudentUuid(s, out _))
                            {
                                invalidUuidCount++;
                                continue;
                            }

                            // Students without a path are counted but kept, so their details are
                            // still sent; the photo passes below never download for them.
                            if (!HasUsablePhotoPath(s))
                            {
                                invalidPathCount++;
                            }

                            validStudents.Add(s);
                        }

                        var pendingUuids = GetPendingStudentUuidsForCurrentProject();

                        var listToSend = validStudents.Select(s =>
                            ServerDto.FromStudent(s, _projectId, "", "")
                        ).ToList();

                        currentPhase = "prepare";
                        if (IsStopped) return;

                        // A failed ping does not stop the pass. It only decides whether an empty
                        // status reply below is saved as an offline batch.
                        bool isOnline = await NetworkService.IsOnlineAsync();
                        if (IsStopped) return;
                        if (!isOnline)
                        {
                            Log("Ping 失败，继续尝试直接同步...");
                        }

                        currentPhase = "heavy_sync";
                        Log("=== 智能同步 (优化版) 开始 ===");

                        if (IsStopped) return;

                        var url = "get_project_status.php?uuid=" + _projectId;
                        var json = await NetworkService.GetStringAsync(url);
                        if (IsStopped) return;

                        // Without the cloud list, a missing hash cannot be told apart from a
                        // missing photo, so the pass stops. Only when the ping also failed is the
                        // batch queued, and IsOfflineCreated makes it a priority 0 job.
                        if (string.IsNullOrEmpty(json))
                        {
                            Log("× 获取云端状态失败(返回空或超时)，为防止误判，本次跳过。");
                            if (!isOnline)
                            {
                                EnqueueJob(new SyncJob
                                {
                                    Type = JobType.BatchPushInfo,
                                    BatchPayload = listToSend,
                                    IsOfflineCreated = true,
                                    LogMessage = $"[离线] 缓存名单 ({listToSend.Count}人)"
                                });
                            }
                            return;
                        }

                        if (IsStopped) return;

                        // Details are posted directly, after the status was read and before any
                        // photo job is queued.
                        var batchResult = await NetworkService.PostJsonAsync("sync_save_info_batch.php", listToSend);
                        if (!batchResult.Success)
                        {
                            Log("× 名单同步失败，已加入队列: " + batchResult.Message);
                            EnqueueJob(new SyncJob
                            {
                                Type = JobType.BatchPushInfo,
                                BatchPayload = listToSend,
                                LogMessage = $"缓存名单 ({listToSend.Count}人)"
                            });
                        }
                        if (IsStopped) return;

                        // 2. 处理同步状态
                        var serverList = JsonConvert.DeserializeObject<List<ServerDto>>(json) ?? new List<ServerDto>();
                        var serverMap = serverList
                            .Where(x =>
                            {
                                var valid = x != null && !string.IsNullOrWhiteSpace(x.uuid);
                                if (!valid)
                                    invalidServerDtoCount++;
                                return valid;
                            })
                            .GroupBy(x => x.uuid)
                            .ToDictionary(g => g.Key, g => g.First());

                        // 2.1 缺本地或需要下载的，先批量下载
                        foreach (var s in validStudents)
                        {
                            if (IsStopped) return;
                            var uuid = s.UUID;
                            if (pendingUuids.Contains(uuid)) continue;
                            var hasPhotoPath = HasUsablePhotoPath(s);

                            bool hasLocal = s.studentState && hasPhotoPath && File.Exists(s.photoPath);
                            if (hasLocal)
                                continue;

                            if (serverMap.TryGetValue(uuid, out var sData))
                            {
                                var serverMd5 = sData.photo_md5 ?? "";
                                if (!string.IsNullOrEmpty(serverMd5))
                                {
                                    if (hasPhotoPath && EnqueueDownloadInternal(s, serverMd5))
                                    {
                                        pendingUuids.Add(uuid);
                                        down++;
                                    }
                                }
                            }
                        }

                        // 2.2 再计算本地文件并补传/二次下载修正
                        foreach (var s in validStudents)
                        {
                            if (IsStopped) return;
                            var uuid = s.UUID;
                            if (pendingUuids.Contains(uuid))
                            {
                                skipped++;
                                continue;
                            }

                            var hasPhotoPath = HasUsablePhotoPath(s);
                            bool hasLocal = s.studentState && hasPhotoPath && File.Exists(s.photoPath);

                            // 🔥 只有真的有本地文件才计算 MD5
                            string localMd5 = hasLocal ? GetLocalMd5Cached(s.photoPath) : "";

                            ServerDto sVal = null;
                            serverMap.TryGetValue(uuid, out sVal);
                            // A server entry with an empty photo_md5 counts as no cloud photo, so
                            // a local file is uploaded again.
                            bool hasServer = sVal != null && !string.IsNullOrEmpty(sVal.photo_md5);
                            string serverMd5 = hasServer ? sVal.photo_md5 : "";

                            if (serverMd5 == localMd5) continue;

                            // 情况 A: 服务器有，但本地没或不一致 -> 下载
                            if (hasServer)
                            {
                                if (!hasLocal || localMd5 != serverMd5)
                                {
                                    // 校验不一致，重新下载
                                    if (hasPhotoPath && EnqueueDownloadInternal(s, serverMd5))
                                    {
                                        down++;
                                    }
                                }
                            }
                            // 情况 B: 服务器没有，本地有 -> 补传
                            else if (hasLocal)
                            {
                                // IsOfflinePriorityJob matches this prefix, which gives these
                                // reuploads priority 0.
                                CreateUploadJobInternal(s, localMd5, "自动补传");
                                up++;
                            }
                        }
                        ReportSyncGuardIfNeeded(
                            "heavy_sync",
                            bgSnapshot.Count,
                            invalidStudentCount,
                            invalidUuidCount,
                            invalidPathCount,
                            invalidServerDtoCount);
                        Log($"=== 同步完成: 下载修正{down}, 补传{up}, 避让积压{skipped} ===");

                    }
                    catch (Exception ex)
                    {
                        Log("同步过程内部异常: " + ex.Message);
                        LogReporter.ReportHandled(
                            "SyncService_Exception",
                            "同步服务执行全量同步时发生未预期异常。",
                            ex,
                            CreateSyncContext(currentPhase, bgSnapshot.Count, new Dictionary<string, object>
                            {
                                ["downloadQueuedCount"] = down,
                                ["uploadQueuedCount"] = up,
                                ["skippedPendingCount"] = skipped,
                                ["invalidStudentCount"] = invalidStudentCount,
                                ["invalidUuidCount"] = invalidUuidCount,
                                ["invalidPathCount"] = invalidPathCount,
                                ["invalidServerDtoCount"] = invalidServerDtoCount
                            }));
                    }

                });
            }
            catch (Exception ex)
            {
                // Catches failures raised outside the background body's own handler, and reports
                // them under the prepare phase.
                Log("启动同步失败: " + ex.Message);
                LogReporter.ReportHandled(
                    "SyncService_Exception",
                    "启动同步流程时发生未预期异常。",
                    ex,
                    CreateSyncContext("prepare", snapshot.Count));
            }
            finally
            {
                _isSyncing = false;
            }
        }

        // 仅负责将文件移入任务队列，不包含业务逻辑判断
        private void CreateUploadJobInternal(Student s, string md5, string prefix = "补传")
        {
            // Copies the current photo into the cache and queues an upload that uses md5 as both
            // the photo hash and the ticket, so the caller must pass the hash of that same file.
            // If the copy fails silently, nothing is queued.
            if (s == null || string.IsNullOrWhiteSpace(s.UUID)) return;
            if (!HasUsablePhotoPath(s) || string.IsNullOrWhiteSpace(md5)) return;
            // 1. 物理移动文件到队列区 (IO 操作)
            string destFileName = Path.Combine(ApiConfig.CacheFolder, $"{Guid.NewGuid()}.jpg");
            CopyFileSafe(s.photoPath, destFileName);

            // This check keeps a job from pointing at a cache copy that does not exist.
            if (File.Exists(destFileName))
            {
                UpdateMd5Cache(s.photoPath, md5);
                // 2. 构造任务并入队
                EnqueueJob(new SyncJob
                {
                    Type = JobType.UploadPhoto,
                    Payload = ServerDto.FromStudent(s, _projectId, md5, md5),
                    LocalTempPath = destFileName,
                    DownloadTargetPath = s.photoPath,
                    LogMessage = $"{prefix}: {s.studentName}"
                });
            }
        }

        /// <summary>
        /// Clears the cached conflict choice on every call, even when the worker is already
        /// running, so the next conflict asks again. A new token source is created only when no
        /// worker is active or the active one was stopped.
        /// </summary>
        public void Start()
        {
            _cachedResolution = null;

            if (_workerTask != null && !_workerTask.IsCompleted && !IsStopped)
            {
                return;
            }

            var previousWorker = _workerTask;
            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            if (_autoSaveTask == null || _autoSaveTask.IsCompleted)
            {
                _autoSaveTask = Task.Run(async () => await AutoSaveLoop());
            }
            _workerTask = Task.Run(async () =>
            {
                try
                {
                    // A worker still finishing its last job after Stop is awaited first.
                    if (previousWorker != null) await Task.WhenAny(previousWorker);
                    await ProcessLoop(token);
                }
                catch (OperationCanceledException)
                {
                    Log("服务已停止");
                }
                catch (Exception ex)
                {
                    Log("! 服务崩溃: " + ex.Message);
                    LogReporter.ReportHandled(
                        "SyncService_Exception",
                        "同步后台服务发生未预期崩溃。",
                        ex);
                }
            }, _cts.Token);

            Log("服务启动");
        }

        /// <summary>
        /// Waits at most two seconds for the worker, then saves the queue whether or not it has
        /// finished. The autosave loop ends at its next tick, and Start runs it again.
        /// </summary>
        public void Stop()
        {
            _cts?.Cancel();
            _workerTask?.Wait(2000);
            SaveQueueToDisk();
        }

        // SyncService.cs -> ProcessLoop
        private async Task ProcessLoop(CancellationToken token)
        {
            // Counts only exceptions thrown while running jobs. A job that returns false does not
            // raise it, and any success resets it.
            int failCount = 0;
            while (!token.IsCancellationRequested)
            {
                SyncJob job;
                // The job is chosen under _queueLock but stays in the list while it runs, so it is
                // still saved and still seen by the dedupe and pending checks.
                lock (_queueLock)
                {
                    job = GetNextJobByPriority();
                }

                // Also reached when every queued job is waiting for its retry time.
                if (job == null)
                {
                    await Task.Delay(500, token); // 减少空闲时的轮询频率
                    continue;
                }

                // After three exceptions in a row, each job waits five seconds first. The counter
                // resets only when the ping succeeds, so while offline every job gets this pause.
                if (failCount >= 3)
                {
                    Log("网络不稳定，暂停 5 秒...");
                    await Task.Delay(5000, token);
                    var isOnline = await NetworkService.IsOnlineAsync();
                    if (!isOnline)
                    {
                        Log("Ping 失败，继续尝试执行任务...");
                    }
                    else
                    {
                        failCount = 0;
                    }
                }

                bool success = false;
                try
                {
                    if (!string.IsNullOrEmpty(job.LogMessage)) Log("> " + job.LogMessage);
                    switch (job.Type)
                    {
                        case JobType.PushInfo:
                            success = (await NetworkService.PostJsonAsync("sync_save_info.php",
                                new System.Collections.Generic.List<ServerDto> { job.Payload })).Success;
                            break;
                        case JobType.BatchPushInfo:
                            success =
                                (await NetworkService.PostJsonAsync("sync_save_info_batch.php", job.BatchPayload))
                                .Success;
                            break;
                        case JobType.UploadPhoto:
                            success = await ProcessUploadWithConflictCheck(job);
                            break;
                        case JobType.ClearPhoto:
                            success =
                                (await NetworkService.PostJsonAsync("sync_clear_photo.php", job.Payload)).Success;
                            break;
                        case JobType.DeleteStudent:
                            success = (await NetworkService.PostJsonAsync("sync_delete_student.php",
                                new System.Collections.Generic.List<ServerDto> { job.Payload })).Success;
                            break;
                        case JobType.Download:
                            success = await ProcessDownload(job);
                            break;
                        case JobType.UpdateConfig:
                            success = (await NetworkService.PostJsonAsync("sync_save_config.php", job.ConfigPayload))
                                .Success;
                            break;
                    }

                    // Success removes the job and its cache copy. Failure leaves it queued with a
                    // later NextAttemptAtUtc.
                    if (success)
                    {
                        RemoveJob(job, deleteFile: true);
                        failCount = 0;
                    }
                    else
                    {
                        await HandleFailureAsync(job);
                    }
                }
                catch (DeferredSyncException ex)
                {
                    // Deferred failures do not raise failCount or RetryCount and are not reported
                    // as crashes; they only wait for their delay.
                    Log(ex.Message);
                    await HandleDeferredFailureAsync(job, ex);
                }
                catch (Exception ex)
                {
                    Log("! 执行异常: " + ex.Message);
                    LogReporter.ReportHandled(
                        "SyncService_Exception",
                        "同步服务执行队列任务时发生未预期异常。",
                        ex);
                    failCount++;
                    await HandleFailureAsync(job);
                }

            }
        }

        /// <summary>
        /// Returns true when the job is finished, whether it was uploaded, handed off to a download
        /// or dropped. It returns false only when the upload request fails. Jobs captured offline,
        /// flagged for a check, or already retried first fetch the cloud status for their project.
        /// </summary>
        private async Task<bool> ProcessUploadWithConflictCheck(SyncJob job)
        {
            bool canUpload = true;
            bool needCheck = job.IsOfflineCreated || job.RequiresConflictCheck || job.RetryCount > 0;

            if (needCheck)
            {
                Log("[恢复] 检查云端: " + job.Payload.student_name);
                // Falls back to this instance's project when the payload has none.
                var jobProjectId = GetJobProjectId(job) ?? _projectId;
                var url = "get_project_status.php?uuid=" + jobProjectId;
                var json = await NetworkService.GetStringAsync(url);
                // Throws instead of returning false, so the job waits 30 seconds without using up
                // its retry count.
                if (string.IsNullOrWhiteSpace(json))
                {
                    var studentName = job.Payload?.student_name ?? "未知学生";
                    var studentUuid = job.Payload?.uuid ?? "";
                    NetworkService.LogSync(
                        "Cloud status unavailable, defer offline upload. project=" + jobProjectId +
                        ", student=" + studentUuid + ", name=" + studentName);
                    throw new DeferredSyncException(
                        DeferredFailureKind.CloudStatusUnavailable,
                        "[恢复] 云端状态暂不可用，延后重试: " + studentName,
                        (int)TimeSpan.FromSeconds(30).TotalMilliseconds);
                }

                var serverList = JsonConvert.DeserializeObject<List<ServerDto>>(json) ?? new List<ServerDto>();
                var cloudS = serverList.FirstOrDefault(x => x.uuid == job.Payload.uuid);

                // 🔥 2. 核心冲突判定逻辑
                string serverMD5 = cloudS?.base_md5 ?? "";
                // The cloud's base_md5 is compared with the job's ticket. Example with ticket T
                // and own photo hash P: a cloud value that is empty, T or P means no conflict and
                // the upload goes ahead; any other value raises a conflict.
                string ticketMD5 = job.Payload.base_md5 ?? "";

                // 只有在：云端有图 AND 云端图片不是我自己 AND 我的票根和云端不一致时，才触发冲突
                // 必须排除 serverMD5 == job.Payload.photo_md5 的情况，因为那是我自己刚才传上去的，并非他人覆盖
                if (!string.IsNullOrEmpty(serverMD5) && serverMD5 != ticketMD5 && serverMD5 != job.Payload.photo_md5)
                {
                    Log($"⚠ 冲突! 远程:{serverMD5}, 票根:{ticketMD5}");

                    ConflictResolution res = null;

                    // A cached choice applies without asking. It is cached only when the user
                    // chose apply-to-all with a definite overwrite answer, and it lasts until the
                    // next Start.
                    if (_cachedResolution != null)
                    {
                        res = _cachedResolution;
                    }
                    else if (OnConflictResolved != null)
                    {
                        res = await OnConflictResolved(job.Payload.student_name, ticketMD5, serverMD5);
                        if (res != null && res.ApplyToAll && res.OverwriteCloud.HasValue)
                        {
                            _cachedResolution = res;
                            Log("策略已缓存");
                        }
                    }

                    // A null result, whether from no handler or from the handler itself, leaves
                    // canUpload true, so the upload goes ahead. OverwriteCloud true uploads. A
                    // null OverwriteCloud returns true, which drops the job with no upload and no
                    // download.
                    if (res != null)
                    {
                        if (res.OverwriteCloud == true) canUpload = true;
                        else if (res.OverwriteCloud == false)
                        {
                            canUpload = false;
                            // The job's own Payload object is reused with photo_md5 changed to the
                            // cloud hash. Returning true removes the upload job and its cache
                            // copy, and EnqueueJob makes this download replace any queued download
                            // for the student.
                            var pullJob = job.Payload;
                            // 确保下载任务使用带有最新 MD5 的 Payload
                            pullJob.photo_md5 = serverMD5;
                            EnqueueJob(new SyncJob
                            {
                                Type = JobType.Download,
                                Payload = pullJob,
                                DownloadTargetPath = job.DownloadTargetPath,
                                LogMessage = "[回滚] 下载云端照片: " + job.Payload.student_name
                            });
                            return true;
                        }
                        else return true;
                    }
                }
            }

            if (canUpload)
            {
                // Sends the cache copy, not the student's current file, together with the payload.
                var res = await NetworkService.UploadFileAsync("sync_upload_student.php", job.LocalTempPath,
                    job.Payload);
                if (!res.Success)
                {
                    Log("[上传失败] " + res.Message);
                }

                return res.Success;
            }

            return true;
        }

        /// <summary>
        /// Returns true to remove the job, either after saving or when retrying cannot help (no
        /// target path, or a 404). It returns false on transient failures so the job is retried.
        /// </summary>
        private async Task<bool> ProcessDownload(SyncJob job)
        {
            // 1. 初始验证
            if (string.IsNullOrWhiteSpace(job.DownloadTargetPath))
            {
                Log($"× 任务已废弃: {job.Payload.student_name} 的下载路径丢失");
                return true;
            }

            var jobProjectId = GetJobProjectId(job) ?? _projectId;
            var url = ApiConfig.GetPhotoUrl(jobProjectId, job.Payload.uuid);
            
            // 2. 执行异步下载
            var downloadResult = await NetworkService.DownloadBytesResultAsync(url);

            // 3. 检查返回结果是否成功（状态码 200）
            if (downloadResult.Success && downloadResult.Data != null && downloadResult.Data.Length > 0)
            {
                try
                {
                    // 先写入临时文件，再安全替换，避免下载中途失败留下空文件
                    if (_fo.saveDownloadedPhoto(job.DownloadTargetPath, downloadResult.Data))
                    {
                        Log($"√ 下载完成: {job.Payload.student_name}");

                        // Records the expected hash against the new file's size and write time, so
                        // the next sync comparison uses it instead of hashing again; the
                        // downloaded bytes are not hashed here.
                        if (!string.IsNullOrEmpty(job.Payload.photo_md5))
                        {
                            UpdateMd5Cache(job.DownloadTargetPath, job.Payload.photo_md5);
                        }

                        // Raised on the worker thread with the student uuid, after the file is
                        // saved.
                        OnDownloadCompleted?.Invoke(job.Payload.uuid);
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    Log($"× 保存异常: {ex.Message}");
                    LogReporter.ReportHandled(
                        "SyncService_Exception",
                        "同步服务保存下载照片时发生未预期异常。",
                        ex);
                    return false;
                }
            }
            else
            {
                // 4. 针对性错误处理
                if (downloadResult.NotFound)
                {
                    Log($"× 云端无文件(404)，跳过: {job.Payload.student_name}");
                    NetworkService.LogSync($"Download empty or blocked: {url}");
                    // 404 说明云端是空的，返回 true 丢弃任务，防止死循环
                    return true;
                }
                else
                {
                    Log($"× 下载失败，等待重试: {job.Payload.student_name} ({downloadResult.Message})");
                    NetworkService.LogSync($"Download transient failure: {url}, message={downloadResult.Message}");
                    return false;
                }
            }
        }

        /// <summary>
        /// Checks the Payload first, then the config, then the first non-blank entry of a batch. It
        /// returns null when none has a project, and such jobs get priority 2.
        /// </summary>
        private string GetJobProjectId(SyncJob job)
        {
            if (job == null) return null;
            if (!string.IsNullOrWhiteSpace(job.Payload?.project_uuid))
                return job.Payload.project_uuid;
            if (!string.IsNullOrWhiteSpace(job.ConfigPayload?.project_uuid))
                return job.ConfigPayload.project_uuid;

            var fromBatch = job.BatchPayload?
                .Select(x => x?.project_uuid)
                .FirstOrDefault(x => !string.IsNullOrWhiteSpace(x));
            if (!string.IsNullOrWhiteSpace(fromBatch))
                return fromBatch;

            return null;
        }

        /// <summary>
        /// Returns an empty string, never null, so jobs without a student, such as config updates,
        /// all compare equal in EnqueueJob. For a batch only the first non-blank uuid counts.
        /// </summary>
        private string GetJobStudentUuid(SyncJob job)
        {
            if (!string.IsNullOrWhiteSpace(job?.Payload?.uuid))
                return job.Payload.uuid;

            var fromBatch = job?.BatchPayload?
                .Select(x => x?.uuid)
                .FirstOrDefault(x => !string.IsNullOrWhiteSpace(x));
            if (!string.IsNullOrWhiteSpace(fromBatch))
                return fromBatch;

            return string.Empty;
        }

        /// <summary>
        /// A job counts as offline-origin if it was flagged at creation, or if its log message
        /// starts with the prefix given to automatic reuploads or to cached offline batches.
        /// </summary>
        private bool IsOfflinePriorityJob(SyncJob job)
        {
            if (job == null) return false;
            if (job.IsOfflineCreated) return true;
            if (job.Type == JobType.UploadPhoto &&
                !string.IsNullOrWhiteSpace(job.LogMessage) &&
                job.LogMessage.StartsWith("自动补传", StringComparison.Ordinal))
                return true;
            if (job.Type == JobType.BatchPushInfo &&
                !string.IsNullOrWhiteSpace(job.LogMessage) &&
                job.LogMessage.StartsWith("[离线]", StringComparison.Ordinal))
                return true;

            return false;
        }

        /// <summary>
        /// Lower runs first: 0 for offline-origin jobs of this project, 1 for other jobs of this
        /// project, and 2 for jobs of another project or of no project. Example: an offline batch
        /// is 0, a normal PushInfo is 1, and a restored job from a different project is 2.
        /// </summary>
        private int GetJobPriority(SyncJob job)
        {
            var jobProjectId = GetJobProjectId(job);
            if (string.IsNullOrWhiteSpace(jobProjectId) ||
                !string.Equals(jobProjectId, _projectId, StringComparison.OrdinalIgnoreCase))
            {
                return 2;
            }

            return IsOfflinePriorityJob(job) ? 0 : 1;
        }

        /// <summary>
        /// A default NextAttemptAtUtc means the job was never scheduled, so new and restored jobs
        /// run at once.
        /// </summary>
        private bool IsJobReadyToRun(SyncJob job)
        {
            if (job == null) return false;
            return job.NextAttemptAtUtc <= DateTime.MinValue ||
                   job.NextAttemptAtUtc <= DateTime.UtcNow;
        }

        /// <summary>
        /// The caller must hold _queueLock. Returns the earliest ready job with the lowest priority
        /// value, and stops scanning at the first 0 since nothing can beat it. Example: from
        /// [priority 1 download, priority 2 config, priority 0 upload] it picks the upload.
        /// </summary>
        private SyncJob GetNextJobByPriority()
        {
            if (_jobQueue.Count == 0) return null;

            SyncJob nextJob = null;
            int nextPriority = int.MaxValue;

            foreach (var job in _jobQueue)
            {
                if (!IsJobReadyToRun(job)) continue;

                var priority = GetJobPriority(job);
                if (nextJob == null || priority < nextPriority)
                {
                    nextJob = job;
                    nextPriority = priority;
                    if (nextPriority == 0) break;
                }
            }

            return nextJob;
        }

        /// <summary>
        /// Replaces at most one earlier job with the same type, project and student and appends the
        /// new one at the end, so the replacement loses the old job's place. The replaced job's
        /// cache copy is not deleted here.
        /// </summary>
        private void EnqueueJob(SyncJob job)
        {
            lock (_queueLock)
            {
                // The new job's keys are computed once outside the predicate, so each comparison
                // only derives the old job's keys.
                string jobProjectId = GetJobProjectId(job);
                string jobStudentUuid = GetJobStudentUuid(job);

                // 使用外部变量进行匹配
                var oldJob = _jobQueue.FirstOrDefault(j =>
                    j.Type == job.Type &&
                    string.Equals(GetJobProjectId(j), jobProjectId, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(GetJobStudentUuid(j), jobStudentUuid, StringComparison.OrdinalIgnoreCase));

                if (oldJob != null)
                {
                    _jobQueue.Remove(oldJob);
                }

                _jobQueue.Add(job);
                MarkQueueDirty();
            }
        }

        /// <summary>
        /// Covers every job type for this project and leaves out jobs with no student uuid.
        /// </summary>
        private HashSet<string> GetPendingStudentUuidsForCurrentProject()
        {
            lock (_queueLock)
            {
                return new HashSet<string>(_jobQueue
                    .Where(j => string.Equals(GetJobProjectId(j), _projectId, StringComparison.OrdinalIgnoreCase))
                    .Select(GetJobStudentUuid)
                    .Where(uuid => !string.IsNullOrWhiteSpace(uuid)));
            }
        }

        /// <summary>
        /// Returns true only when a new download was queued. Unlike EnqueueJob it never replaces,
        /// so an existing download for the student keeps its hash.
        /// </summary>
        private bool EnqueueDownloadInternal(Student s, string serverMD5)
        {
            if (s == null || string.IsNullOrWhiteSpace(s.UUID)) return false;
            if (string.IsNullOrWhiteSpace(serverMD5)) return false; // 🔥 关键：如果没有 MD5，拒绝任务

            // 🔥 安全校验：防止传入空路径
            if (!HasUsablePhotoPath(s))
            {
                Log("! 严重错误: 无法创建下载任务，学生[" + s.studentName + "]的本地路径无效。");
                return false;
            }

            lock (_queueLock)
            {
                // 检查是否已经有针对该UUID的下载任务
                if (!_jobQueue.Any(j =>
                        j.Type == JobType.Download &&
                        string.Equals(GetJobProjectId(j), _projectId, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(GetJobStudentUuid(j), s.UUID, StringComparison.OrdinalIgnoreCase)))
                {
                    // The server hash is stored as both photo and ticket, so ProcessDownload can
                    // record it in the MD5 cache after saving.
                    var dlJob = new SyncJob
                    {
                        Type = JobType.Download,
                        Payload = ServerDto.FromStudent(s, _projectId, serverMD5, serverMD5),
                        DownloadTargetPath = s.photoPath
                    };

                    // 找到第一个非下载任务的位置
                    int insertIndex = _jobQueue.FindIndex(j => j.Type != JobType.Download);
                    if (insertIndex < 0) _jobQueue.Add(dlJob);
                    else _jobQueue.Insert(insertIndex, dlJob);

                    MarkQueueDirty();
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The cache file is deleted even if the job had already left the queue.
        /// </summary>
        private void RemoveJob(SyncJob job, bool deleteFile = false)
        {
            lock (_queueLock)
            {
                _jobQueue.Remove(job);
                MarkQueueDirty();
            }

            if (deleteFile && !string.IsNullOrEmpty(job.LocalTempPath)) DeleteFileSafe(job.LocalTempPath);
        }

        /// <summary>
        /// Example: a RetryCount of 0, 1 or 2 before the failure gives a 2 second wait, and 3 or
        /// more gives 5 seconds. ScheduleRetryAsync does the increment.
        /// </summary>
        private async Task HandleFailureAsync(SyncJob job)
        {
            var nextRetryCount = (job?.RetryCount ?? 0) + 1;
            int delayMs = nextRetryCount <= 3 ? 2000 : 5000;

            await ScheduleRetryAsync(job, delayMs, incrementRetryCount: true);
        }

        /// <summary>
        /// Falls back to 30 seconds when the exception carries no positive delay.
        /// </summary>
        private async Task HandleDeferredFailureAsync(SyncJob job, DeferredSyncException ex)
        {
            var delayMs = ex?.DelayMilliseconds > 0
                ? ex.DelayMilliseconds
                : (int)TimeSpan.FromSeconds(30).TotalMilliseconds;

            await ScheduleRetryAsync(job, delayMs, incrementRetryCount: false);
        }

        /// <summary>
        /// Does nothing for a job that left the queue in the meantime, such as one replaced by
        /// EnqueueJob or removed by DeleteStudent, so it is not brought back. A counted failure
        /// that lifts RetryCount to 11 abandons the job and deletes its cache copy.
        /// </summary>
        private Task ScheduleRetryAsync(SyncJob job, int delayMilliseconds, bool incrementRetryCount)
        {
            if (job == null) return Task.CompletedTask;
            bool abandon = false;
            int retryCountForLog = 0;
            lock (_queueLock)
            {
                if (!_jobQueue.Contains(job)) return Task.CompletedTask;
                if (incrementRetryCount)
                {
                    job.RetryCount++;
                    retryCountForLog = job.RetryCount;
                    if (job.RetryCount > 10) abandon = true;
                }

                if (!abandon)
                {
                // A negative delay becomes zero, so the job is ready on the next poll.
                job.NextAttemptAtUtc = (DateTime.UtcNow).AddMilliseconds(Math.Max(0, delayMilliseconds));
                }
            }

            if (abandon)
            {
                Log("! 超过重试上限，放弃: " + job.LogMessage);
                RemoveJob(job, deleteFile: true);
                return Task.CompletedTask;
            }

            MarkQueueDirty();
            if (incrementRetryCount)
            {
                Log($"等待重试 ({retryCountForLog}/10): {job.LogMessage}");
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Most callers hold _queueLock, so OnQueueCountChanged handlers run under that lock on
        /// whichever thread changed the queue.
        /// </summary>
        private void MarkQueueDirty()
        {
            _isQueueDirty = true;
            OnQueueCountChanged?.Invoke(_jobQueue.Count);
        }

        /// <summary>
        /// Writes the whole list as indented JSON over ApiConfig.QueueFile. The list is copied
        /// under _queueLock so serialising does not hold up the worker. Any error is swallowed.
        /// </summary>
        private void SaveQueueToDisk()
        {
            lock (_fileLock)
            {
                try
                {
                    List<SyncJob> jobsCopy;
                    lock (_queueLock)
                    {
                        jobsCopy = _jobQueue.ToList();
                    }

                    string json = JsonConvert.SerializeObject(jobsCopy, Formatting.Indented);
                    string dir = Path.GetDirectoryName(ApiConfig.QueueFile);
                    if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                    File.WriteAllText(ApiConfig.QueueFile, json);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Appends the saved jobs to the list. A missing, empty or unreadable file leaves the list
        /// unchanged and raises nothing.
        /// </summary>
        private void LoadQueueFromDisk()
        {
            lock (_fileLock)
            {
                if (!File.Exists(ApiConfig.QueueFile)) return;
                try
                {
                    var json = File.ReadAllText(ApiConfig.QueueFile);
                    var jobs = JsonConvert.DeserializeObject<List<SyncJob>>(json);
                    if (jobs != null && jobs.Count > 0)
                    {
                        lock (_queueLock)
                        {
                            _jobQueue.AddRange(jobs);
                        }

                        Log($"恢复 {jobs.Count} 个未完成任务");
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Runs once per instance in the background. Deletes cache files that no queued job
        /// references and that were created over an hour ago, so a copy made just before its job is
        /// queued survives. Paths are matched exactly and case-sensitively.
        /// </summary>
        private void CleanUpOrphanFiles()
        {
            try
            {
                if (!Directory.Exists(ApiConfig.CacheFolder)) return;
                string[] files = Directory.GetFiles(ApiConfig.CacheFolder);
                List<string> inQueueFiles;
                lock (_queueLock)
                {
                    inQueueFiles = _jobQueue.Where(j => !string.IsNullOrEmpty(j.LocalTempPath))
                        .Select(j => j.LocalTempPath).ToList();
                }

                var safeSet = new HashSet<string>(inQueueFiles);
                foreach (var f in files)
                {
                    if (!safeSet.Contains(f))
                    {
                        if ((DateTime.Now - File.GetCreationTime(f)).TotalHours > 1)
                        {
                            DeleteFileSafe(f);
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs until Stop, saving at most once every five seconds and only when
        /// the queue changed.
        /// </summary>
        private async Task AutoSaveLoop()
        {
            while (true)
            {
                await Task.Delay(5000);
                if (IsStopped) break;
                if (_isQueueDirty)
                {
                    _isQueueDirty = false;
                    SaveQueueToDisk();
                }
            }
        }

        /// <summary>
        /// Overwrites dest and swallows every error, so callers check File.Exists afterwards.
        /// </summary>
        private void CopyFileSafe(string src, string dest)
        {
            try
            {
                string dir = Path.GetDirectoryName(dest);
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                File.Copy(src, dest, true);
            }
            catch
            {
            }
        }

        private void DeleteFileSafe(string path)
        {
            try
            {
                if (File.Exists(path)) File.Delete(path);
            }
            catch
            {
            }
        }
        // 🔥 获取带缓存的 MD5 (核心性能优化)
        private string GetLocalMd5Cached(string path)
        {
            // A missing file or any read error gives an empty string. That never equals a real
            // cloud hash, but it does equal an empty one.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return "";

            try
            {
                // FileInfo is read before locking, so the lock covers only the dictionary lookup.
                var fi = new FileInfo(path);

                lock (_md5Lock)
                {
                    // 🔥 内存缓存：如果文件没变，直接返回内存里的Hash
                    if (_md5Cache.TryGetValue(path, out var entry) &&
                        entry.Size == fi.Length &&
                        entry.LastWriteUtc == fi.LastWriteTimeUtc)
                    {
                        return entry.Md5;
                    }
                }

                // 🔥 只有真正需要时才读取磁盘计算
                var md5 = _crypto.getFileMd5Hash(path);
                // UpdateMd5Cache stores the fresh hash with the file's size and time read again at
                // that moment.
                UpdateMd5Cache(path, md5);
                return md5;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Trusts the caller's hash and pairs it with the file's current size and write time. A
        /// blank path, an empty hash or a file error leaves the cache unchanged.
        /// </summary>
        private void UpdateMd5Cache(string path, string md5)
        {
            if (string.IsNullOrWhiteSpace(path) || string.IsNullOrEmpty(md5)) return;

            try
            {
                var fi = new FileInfo(path);
                var entry = new Md5CacheEntry
                {
                    Md5 = md5,
                    Size = fi.Length,
                    LastWriteUtc = fi.LastWriteTimeUtc
                };

                lock (_md5Lock)
                {
                    _md5Cache[path] = entry;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sends the message to UI subscribers first and then to the sync log file, both on the
        /// calling thread.
        /// </summary>
        private void Log(string message)
        {
            OnLog?.Invoke(message); // 推送给 WPF 界面
            NetworkService.LogSync(message); // 顺便记录到本地文件
        }
    }
}
