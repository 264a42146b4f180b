/*
 * Manages the main window's consent gates, auto-sync student snapshots and session recovery
 * snapshots. Network features (mobile collection, AI retouching, paper orders) are switched on by
 * boolean strings in the project config. Mobile and AI only count as granted while the current
 * privacy policy is also accepted, so declining the policy switches them off without rewriting
 * their flags. Data edits go through MarkCurrentDataChanged, which restarts a debounce timer that
 * writes the student list to a snapshot file in the background. The Persist methods instead save
 * at once and record the snapshot path, base project path and project id in config so the session
 * can be found again. The recovery resolver checks candidate snapshot files in order, and
 * ResetToImportHomeState returns the window to an empty import screen with a fresh project id.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Linq;
using Microsoft.Win32;
using FlashCap;
using CSCore.SoundOut;
using CSCore.CoreAudioAPI;
using Ookii.Dialogs.Wpf;
using Newtonsoft.Json;
using System.Windows.Threading;
using Point = System.Windows.Point;
using System.Net.Http;
using System.Speech.Synthesis;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Security.Cryptography;

namespace RALNERA
{
    ///<Summary>
    ///主界面业务逻辑是MainWindow.xaml的交互逻辑
    ///</Summary>  
    public partial class MainWindow : Window
    {
        VideoShow videoShow = null;
        SoundShow soundShow = null;
        Update ud = null;
        FileOperate fo = null;
        //工具包
        Crypto crypto = null;
        //图片输出对象
        ImageOutput imageOutput = null;

        //处理表格文件,异步操作 backgroundWorker
        BackgroundWorker backgroundWorker = null;

        //保存当前正在操作的索引
        int currentIndex = 0;
        //已拍照张数
        int havePhotoedStudentNumbers = 0;

        public Student student = null;
        //保存当前正在拍摄的学生
        public Student currentPhotoedStudent = null;
        //预览图片的显示时间
        double pictrueShowTime = 2;
        bool _isTimedPhotoPreviewLoaded;

        private const string ShortcutGuideVersionKey = "HomeShortcutGuideVersion";
        private const string ShortcutGuideCurrentVersion = "1";
        /// <summary>
        /// The consent keys hold strings written by bool.ToString and are read back with
        /// bool.TryParse, so a missing or unreadable value means the feature is not granted.
        /// </summary>
        private const string MobileNetworkConsentKey = "MobileNetworkConsentAccepted";
        private const string AiNetworkConsentKey = "AiNetworkConsentAccepted";
        private const string PaperOrderUploadConsentKey = "PaperOrderUploadConsentAccepted";
        int _currentShortcutGuideStepIndex = 0;
        private bool _hasAutoShownShortcutGuideThisSession = false;
        private bool _isShortcutGuideMandatory = false;
        /// <summary>
        /// Set to true when the window reaches the empty import home state, just before
        /// TryShowShortcutGuideIfNeeded runs.
        /// </summary>
        private bool _isShortcutGuideAutoReady = false;

        private bool _isShortcutGuideMobilePreviewVisible = false;

        //语音提示
        SpeechSynthesizer speech = null;

        //控制最大上传照片张数
        public bool uploadState = false;
        //是否是从主页最近使用的文件打开还是从导入打开,如果是从最近使用打开文件则是true,反之则是false
        private bool isRecovery = false;
        //是否可以连接服务器
        public bool isAIServerOnline = false;
        //告知照片是否还在存储
        public bool isPhotoCopyCompleted = true;
        //判断外网是否连通
        NetWork netWork = null;
        //用于存储查找到的内容
        public ObservableCollection<Student> studentsSearchResult = null;
        //判断是否是点击菜单栏中的拍摄照片
        public bool isTakePhotoOrder = false;
        //判断是否开启了AI处理，开启了AI处理的时候需要阻塞点击底部的文件图标，当开启AI处理的时候需要阻塞当前查看的图片处理
        public bool isAiPreviewRuning = false;
        //判断是否有预览图片被裁剪，如果是被裁剪则大图预览的时候需要加载裁剪的图片
        public bool isHavePreviewCliped = false;
        //裁剪框在左右上三个位置时，当前照片的固定比例。
        public double _lockedRatio = 9.0 / 16.0;

        //裁剪框操作模式：右键绘制或移动画面
        public bool _isPortraitMode = false;
        public bool _isMoveMode = false;

        //手动裁剪拖拽状态
        private enum CropDragMode { None, Draw, Move, NE, NW, SE, SW, TopLeft, Top, TopRight, Right, BottomRight, Bottom, BottomLeft, Left }
        private const double CropMinLongSide = 100;
        private CropDragMode _cropDragMode = CropDragMode.None;
        private Point _cropDragStartPoint;

        private Student editingStudent = null;//编辑的学生对象
        public System.Threading.Tasks.Task<bool> exportLicenseCheckTask = null;
        //判断404时是否是因为没有list文件导致的，如果是则发生这种情况的时候询问时要单独处理，不处理的话，会弹两次询问框问是否要持续拍照
        private bool ignore404 = false;

        //全局标志位
        private bool _canClose = false;
        /// <summary>
        /// Set by MarkCurrentDataChanged and cleared by ResetToImportHomeState; the one-argument
        /// UpdateSessionRecoveryMetadata stores it as CurrentSessionHasUnsavedChanges.
        /// </summary>
        private bool _isDataChaged = false;
        private const double CaptureBoxEdgeHitSize = 10.0;

        // 全局唯一同步引擎实例
        public SyncManager _syncManager = null;
        private ConflictPromptRequest _activeConflictPrompt = null;
        private bool _isLaunchedFromFile = false; // 记录是否为直接打开保存的图片包

        // 自动同步定时器
        private DispatcherTimer _autoSyncTimer = null;
        private DispatcherTimer _videoUiTimer = null;
        /// <summary>
        /// Stays null until InitializeSessionSnapshotTimer runs, and while it is null
        /// ScheduleCurrentSessionSnapshotSave does nothing.
        /// </summary>
        private DispatcherTimer _sessionSnapshotTimer = null;
        private readonly object _sessionSnapshotWriteLock = new object();
        private int _sessionSnapshotGeneration = 0;
        private bool _autoSyncTickRunning = false;
        /// <summary>
        /// Set to true after the first guard report, so the invalid-data diagnostic is sent at most
        /// once while it stays set.
        /// </summary>
        private bool _autoSyncGuardReported = false;
        private bool _mobileCollectionPausedByUser = false;
        /// <summary>
        /// While true, debounced snapshot scheduling is skipped and PersistCurrentSessionSnapshot
        /// returns false unless forced; ResetToImportHomeState clears it.
        /// </summary>
        private bool _isImportRecoveryBusy = false;
        private bool _isAutoSessionRecovery = false;
        private bool _signalCheckRunning = false;
        /// <summary>
        /// Each change restarts the timer, so edits arriving 300 ms apart produce a single snapshot
        /// write 800 ms after the last edit.
        /// </summary>
        private const int SessionSnapshotDebounceMilliseconds = 800;

        private const double GuideReferenceHeadTopRatio = 0.06762295081967214;
        private const double GuideReferenceEyeLineRatio = 0.3360655737704918;
        private const double GuideEstimatedHairTopFaceHeightRatio = 0.3;
        private const double GuideMinimumHeadroomRatio = 0.055;
        private const double GuideMaximumHeadroomRatio = 0.15;

        private const string BulkDeleteCurrentClassData = "DeleteCurrentClassData";
        private const string BulkDeleteCurrentClassPhotos = "DeleteCurrentClassPhotos";
        private const string BulkDeleteAllData = "DeleteAllData";
        private const string BulkDeleteAllPhotos = "DeleteAllPhotos";

        /// <summary>
        /// Returns a new list that holds the same Student objects, with null entries dropped and an
        /// empty list when students is null; later adds or removes on the collection do not change
        /// it.
        /// </summary>
        private List<Student> CreateStudentSnapshot()
        {
            if (students == null)
            {
                return new List<Student>();
            }

            return students.Where(s => s != null).ToList();
        }

        /// <summary>
        /// Builds the list handed to auto-sync and counts what it dropped. Example: 10 entries with
        /// 1 null, 2 with blank UUID and 3 with blank photoPath give a snapshot of 7 and counts 1,
        /// 2 and 3. The three blank-photo students stay in the snapshot; they are only counted.
        /// </summary>
        private List<Student> CreateAutoSyncSnapshot(out Dictionary<string, object> snapshotStats)
        {
            int nullStudentCount = 0;
            int emptyUuidCount = 0;
            int emptyPhotoPathCount = 0;
            List<Student> snapshot = new List<Student>();

            if (students != null)
            {
                foreach (Student student in students)
                {
                    if (student == null)
                    {
                        nullStudentCount++;
                        continue;
                    }

                    // Students without a UUID are left out of the snapshot entirely, so they are
                    // never passed to sync.
                    if (string.IsNullOrWhiteSpace(student.UUID))
                    {
                        emptyUuidCount++;
                        continue;
                    }

                    if (string.IsNullOrWhiteSpace(student.photoPath))
                    {
                        emptyPhotoPathCount++;
                    }

                    snapshot.Add(student);
                }
            }

            // These keys are read back through GetContextInt by
            // ReportAutoSyncSnapshotGuardIfNeeded and merged into the diagnostic context by
            // BuildAutoSyncContext.
            snapshotStats = new Dictionary<string, object>
            {
                ["nullStudentCount"] = nullStudentCount,
                ["emptyUuidCount"] = emptyUuidCount,
                ["emptyPhotoPathCount"] = emptyPhotoPathCount,
                ["snapshotCount"] = snapshot.Count
            };

            return snapshot;
        }

        /// <summary>
        /// Sends one diagnostic when any of the three invalid counts is positive; a nonzero
        /// snapshotCount alone never triggers it. It reports phase "prepare" with -1 as
        /// pendingJobCount and false as shouldRunHeavySync.
        /// </summary>
        private void ReportAutoSyncSnapshotGuardIfNeeded(string projectId, Dictionary<string, object> snapshotStats)
        {
            if (_autoSyncGuardReported || snapshotStats == null)
            {
                return;
            }

            int nullStudentCount = GetContextInt(snapshotStats, "nullStudentCount");
            int emptyUuidCount = GetContextInt(snapshotStats, "emptyUuidCount");
            int emptyPhotoPathCount = GetContextInt(snapshotStats, "emptyPhotoPathCount");
            if (nullStudentCount <= 0 && emptyUuidCount <= 0 && emptyPhotoPathCount <= 0)
            {
                return;
            }

            // The flag is set before ReportDiagnostic is called, so a throwing report still counts
            // as sent and is not retried.
            _autoSyncGuardReported = true;
            LogReporter.ReportDiagnostic(
                "AutoSyncTimer_Guard",
                "自动同步检测到了无效学生数据，并将跳过不安全项。",
                BuildAutoSyncContext("prepare", projectId, GetContextInt(snapshotStats, "snapshotCount"), -1, false, snapshotStats));
        }

        /// <summary>
        /// Returns 0 for a null dictionary, a blank or missing key or a null value. A boxed int is
        /// returned as is; any other value is parsed from its ToString, so a long 5 gives 5, while
        /// "abc" or a long 3000000000 that does not fit an int give 0.
        /// </summary>
        private int GetContextInt(Dictionary<string, object> context, string key)
        {
            if (context == null || string.IsNullOrWhiteSpace(key))
            {
                return 0;
            }

            if (!context.TryGetValue(key, out object value) || value == null)
            {
                return 0;
            }

            if (value is int intValue)
            {
                return intValue;
            }

            return int.TryParse(value.ToString(), out int parsedValue) ? parsedValue : 0;
        }

        /// <summary>
        /// Fills the base fields first, then copies snapshotStats over them, so a snapshotCount in
        /// the stats replaces the parameter. Only the presence of a project id is recorded, never
        /// the id itself.
        /// </summary>
        private Dictionary<string, object> BuildAutoSyncContext(string phase, string syncProjectId, int snapshotCount, int pendingJobCount, bool shouldRunHeavySync, Dictionary<string, object> snapshotStats)
        {
            Dictionary<string, object> context = new Dictionary<string, object>
            {
                ["phase"] = phase ?? "",
                ["projectIdPresent"] = !string.IsNullOrWhiteSpace(syncProjectId),
                ["snapshotCount"] = snapshotCount,
                ["pendingJobCount"] = pendingJobCount,
                ["shouldRunHeavySync"] = shouldRunHeavySync,
                ["autoSyncTickRunning"] = _autoSyncTickRunning,
                ["importRecoveryBusy"] = _isImportRecoveryBusy
            };

            if (snapshotStats != null)
            {
                foreach (KeyValuePair<string, object> pair in snapshotStats)
                {
                    context[pair.Key] = pair.Value;
                }
            }

            return context;
        }

        private string GetProjectConfigValue(string key)
        {
            return FileOperate.ReadConfigValue(key);
        }

        /// <summary>
        /// True only when the stored string parses as true in any letter case; a missing key, "" or
        /// "yes" all give false.
        /// </summary>
        private bool GetProjectConfigBool(string key)
        {
            bool result;
            return bool.TryParse(GetProjectConfigValue(key), out result) && result;
        }

        /// <summary>
        /// Policy acceptance is checked first, and while the policy is not accepted the stored flag
        /// is ignored.
        /// </summary>
        private bool GetPrivacySensitiveAuthorizationBool(string key)
        {
            return PrivacyConsentManager.HasAcceptedCurrentPolicy() && GetProjectConfigBool(key);
        }

        /// <summary>
        /// Only a dialog result of true counts as acceptance, so closing the dialog without a
        /// choice (null) is treated as declining. Declining records the decline and turns off the
        /// mobile and AI flags. Accepting records acceptance and starts a background flush of
        /// pending log reports.
        /// </summary>
        private bool EnsurePrivacyPolicyAccepted()
        {
            if (PrivacyConsentManager.HasAcceptedCurrentPolicy())
            {
                return true;
            }

            var dialog = new PrivacyPolicyDialog(requireConsent: true)
            {
                Owner = this
            };
            bool accepted = dialog.ShowDialog() == true;
            if (!accepted)
            {
                PrivacyConsentManager.DeclineCurrentPolicy();
                RevokePrivacySensitiveNetworkAuthorizations();
                return false;
            }

            PrivacyConsentManager.AcceptCurrentPolicy();
            LogReporter.FlushPendingInBackground();
            return true;
        }

        /// <summary>
        /// Only the mobile and AI flags are cleared; the paper-order flag is left as stored.
        /// </summary>
        private void RevokePrivacySensitiveNetworkAuthorizations()
        {
            SetMobileNetworkAuthorizationEnabled(false);
            SetAiNetworkAuthorizationEnabled(false);
        }

        private bool EnsureStartupPrivacyConsent()
        {
            return EnsurePrivacyPolicyAccepted();
        }

        /// <summary>
        /// A null value is written as an empty string, which GetProjectConfigBool later reads as
        /// false.
        /// </summary>
        private void SaveProjectConfigValue(string key, string value)
        {
            FileOperate.WriteConfigValue(key, value ?? "");
        }

        private void SaveProjectConfigBool(string key, bool value)
        {
            SaveProjectConfigValue(key, value.ToString());
        }

        /// <summary>
        /// Writes several keys in one WriteConfigValues call; the recovery metadata methods use it
        /// to change their related keys together.
        /// </summary>
        private void SaveProjectConfigValues(IDictionary<string, string> values)
        {
            FileOperate.WriteConfigValues(values);
        }

        /// <summary>
        /// False in guide mode and for a blank project id; otherwise true only when the mobile flag
        /// is set and the policy is accepted.
        /// </summary>
        private bool CanUseMobileCollectionForProject(string currentProjectId)
        {
            if (GuideRuntime.IsGuideMode)
            {
                return false;
            }

            return !string.IsNullOrWhiteSpace(currentProjectId)
                && GetPrivacySensitiveAuthorizationBool(MobileNetworkConsentKey);
        }

        /// <summary>
        /// Adds to the project check that a sync manager exists and that IsCurrentSyncContext
        /// confirms it belongs to the current projectID.
        /// </summary>
        public bool CanUseMobileCollectionSyncNow()
        {
            return CanUseMobileCollectionForProject(projectID)
                && _syncManager != null
                && IsCurrentSyncContext(_syncManager, projectID);
        }

        private bool HasAuthorizedMobileSyncManager()
        {
            return CanUseMobileCollectionSyncNow();
        }

        /// <summary>
        /// Returns null whenever mobile sync is not authorized for the current project, so callers
        /// must handle null.
        /// </summary>
        private SyncManager GetAuthorizedMobileSyncManager()
        {
            return HasAuthorizedMobileSyncManager() ? _syncManager : null;
        }

        /// <summary>
        /// Guide mode always passes without any prompt. Otherwise the privacy policy must be
        /// accepted first, then a stored and policy-backed flag passes at once. If the flag is
        /// missing, the user is offered the authorization dialog, and the flag is read again after
        /// it closes, so the result reflects what the user saved there.
        /// </summary>
        private bool EnsureNetworkFeatureConsent(
            string key,
            string title,
            string message)
        {
            if (GuideRuntime.IsGuideMode)
            {
                return true;
            }

            if (!EnsurePrivacyPolicyAccepted())
            {
                return false;
            }

            if (GetPrivacySensitiveAuthorizationBool(key))
            {
                return true;
            }

            // Any answer other than Yes returns false without opening the authorization dialog.
            if (MsgBox.Show(message + "\n\n是否打开“联网授权管理”进行授权？", "联网授权未开启",
                MessageBoxButton.YesNo, MessageBoxImage.Asterisk) != MessageBoxResult.Yes)
            {
                return false;
            }

            ShowNetworkAuthorizationDialog();
            return GetPrivacySensitiveAuthorizationBool(key);
        }

        private bool EnsureMobileNetworkConsent()
        {
            return EnsureNetworkFeatureConsent(
                MobileNetworkConsentKey,
                "启用手机采集",
                "手机采集需要将当前学生名单同步到服务器，用于手机端选人并回传照片。不同意则不启用手机采集，本地拍照不受影响。");
        }

        /// <summary>
        /// Unlike EnsureAiNetworkConsent, this only reads the stored state and never shows a
        /// dialog; guide mode always reports true.
        /// </summary>
        public bool HasAiNetworkConsent()
        {
            if (GuideRuntime.IsGuideMode)
            {
                return true;
            }

            return GetPrivacySensitiveAuthorizationBool(AiNetworkConsentKey);
        }

        public bool EnsureAiNetworkConsent()
        {
            return EnsureNetworkFeatureConsent(
                AiNetworkConsentKey,
                "启用 AI 修图",
                "AI 修图需要将待处理照片上传到 AI 服务器，用于换背景、智能裁切或照片增强处理。不同意则不使用 AI 修图，仍可正常导出原始照片。");
        }

        public bool EnsurePaperOrderUploadConsent()
        {
            return EnsureNetworkFeatureConsent(
                PaperOrderUploadConsentKey,
                "提交冲印订单",
                "纸质照片冲印需要上传本次订单照片和收件信息，用于制作、发货和售后查询。不同意则不提交冲印订单，基础拍照和本地导出功能不受影响。");
        }

        public bool IsMobileNetworkAuthorizationEnabled()
        {
            return GetPrivacySensitiveAuthorizationBool(MobileNetworkConsentKey);
        }

        public bool IsAiNetworkAuthorizationEnabled()
        {
            return GetPrivacySensitiveAuthorizationBool(AiNetworkConsentKey);
        }

        /// <summary>
        /// Reads the stored flag directly, without the privacy policy condition applied to the
        /// mobile and AI flags.
        /// </summary>
        public bool IsPaperOrderUploadAuthorizationEnabled()
        {
            return GetProjectConfigBool(PaperOrderUploadConsentKey);
        }

        /// <summary>
        /// Enabling either feature requires the policy; if it is declined, both flags are cleared
        /// and false is returned. Example: (true, false) with the policy declined leaves both off
        /// and returns false. Passing (false, false) skips the policy prompt and simply clears
        /// both.
        /// </summary>
        public bool SaveNetworkAuthorizationSettings(bool mobileEnabled, bool aiEnabled)
        {
            if ((mobileEnabled || aiEnabled) && !EnsurePrivacyPolicyAccepted())
            {
                RevokePrivacySensitiveNetworkAuthorizations();
                return false;
            }

            SetMobileNetworkAuthorizationEnabled(mobileEnabled);
            SetAiNetworkAuthorizationEnabled(aiEnabled);
            return true;
        }

        /// <summary>
        /// A request to enable is changed to false while the policy is not accepted.
        /// </summary>
        public void SetMobileNetworkAuthorizationEnabled(bool enabled)
        {
            if (enabled && !PrivacyConsentManager.HasAcceptedCurrentPolicy())
            {
                enabled = false;
            }

            // The previous value is read before saving so that a switch from off to on can be
            // detected below.
            bool wasEnabled = GetProjectConfigBool(MobileNetworkConsentKey);
            SaveProjectConfigBool(MobileNetworkConsentKey, enabled);

            // Turning the feature off also clears the user pause, stops sync, hides the phone
            // camera view and unchecks both mobile toggles.
            if (!enabled)
            {
                _mobileCollectionPausedByUser = false;
                StopMobileCollectionSync();
                CameraPhone.Visibility = Visibility.Hidden;
                Set404MobileCollectionState(false);
                if (BtnMobile != null)
                {
                    BtnMobile.IsChecked = false;
                }
                if (PhoneQrIcon != null)
                {
                    PhoneQrIcon.IsChecked = false;
                }
                return;
            }

            // Sync only starts on a real switch from off to on with students loaded, so enabling
            // it when it is already on changes nothing else. If the 404 view is showing and the
            // project qualifies, the phone QR code is shown for the current projectID.
            if (!wasEnabled && students != null && students.Count > 0)
            {
                _mobileCollectionPausedByUser = false;
                StartMobileCollectionSyncAsync(true);
                if (Error_404 != null
                    && Error_404.Visibility == Visibility.Visible
                    && CanUseMobileCollectionForProject(projectID))
                {
                    ShowPhoneQrCode(projectID);
                }
            }
        }

        /// <summary>
        /// Only stores the flag; no sync or UI state changes here.
        /// </summary>
        public void SetAiNetworkAuthorizationEnabled(bool enabled)
        {
            if (enabled && !PrivacyConsentManager.HasAcceptedCurrentPolicy())
            {
                enabled = false;
            }

            SaveProjectConfigBool(AiNetworkConsentKey, enabled);
        }

        /// <summary>
        /// Saved exactly as given, with no privacy policy check.
        /// </summary>
        public void SetPaperOrderUploadAuthorizationEnabled(bool enabled)
        {
            SaveProjectConfigBool(PaperOrderUploadConsentKey, enabled);
        }

        /// <summary>
        /// Shown modally and returns only after the dialog closes, which lets
        /// EnsureNetworkFeatureConsent read the flag again right after this call.
        /// </summary>
        private void ShowNetworkAuthorizationDialog()
        {
            new AuthorizationDialog(this)
            {
                Owner = this
            }.ShowDialog();
        }

        /// <summary>
        /// Both conditions are required: the pending flag must parse as true and a snapshot path
        /// must be recorded.
        /// </summary>
        private bool HasPendingSessionRecovery()
        {
            return GetProjectConfigBool("PendingSessionRecovery") &&
                   !string.IsNullOrWhiteSpace(GetProjectConfigValue("CurrentSessionSnapshotPath"));
        }

        /// <summary>
        /// Takes the base project path from the excelFileAdress config entry, along with the
        /// current projectID and unsaved-change flag.
        /// </summary>
        private void UpdateSessionRecoveryMetadata(string snapshotPath)
        {
            UpdateSessionRecoveryMetadata(
                snapshotPath,
                GetProjectConfigValue("excelFileAdress"),
                projectID,
                _isDataChaged);
        }

        /// <summary>
        /// Always marks recovery as pending; null strings are stored as empty.
        /// </summary>
        private void UpdateSessionRecoveryMetadata(
            string snapshotPath,
            string baseProjectPath,
            string currentProjectId,
            bool hasUnsavedChanges)
        {
            SaveProjectConfigValues(new Dictionary<string, string>
            {
                ["PendingSessionRecovery"] = true.ToString(),
                ["CurrentSessionSnapshotPath"] = snapshotPath ?? "",
                ["CurrentSessionBaseProjectPath"] = baseProjectPath ?? "",
                ["CurrentSessionProjectId"] = currentProjectId ?? "",
                ["CurrentSessionHasUnsavedChanges"] = hasUnsavedChanges.ToString()
            });
        }

        /// <summary>
        /// The snapshot path is read before the config entry is blanked, since it is needed for
        /// deletion afterwards. The file is deleted only when asked and the path is not blank, and
        /// deletion errors are swallowed; the metadata is cleared either way. A debounced write
        /// that has not started yet is dropped, so it cannot bring the deleted file back.
        /// </summary>
        private void ClearSessionRecoveryMetadata(bool deleteSnapshotFile)
        {
            string snapshotPath = GetProjectConfigValue("CurrentSessionSnapshotPath");
            SaveProjectConfigValues(new Dictionary<string, string>
            {
                ["PendingSessionRecovery"] = false.ToString(),
                ["CurrentSessionSnapshotPath"] = "",
                ["CurrentSessionBaseProjectPath"] = "",
                ["CurrentSessionProjectId"] = "",
                ["CurrentSessionHasUnsavedChanges"] = false.ToString()
            });

            if (!deleteSnapshotFile || string.IsNullOrWhiteSpace(snapshotPath))
            {
                return;
            }

            try
            {
                lock (_sessionSnapshotWriteLock)
                {
                    System.Threading.Interlocked.Increment(ref _sessionSnapshotGeneration);
                    if (File.Exists(snapshotPath))
                    {
                        File.Delete(snapshotPath);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Stop then Start restarts the interval, so the save waits for a quiet period rather than
        /// running once per change.
        /// </summary>
        private void ScheduleCurrentSessionSnapshotSave()
        {
            if (_sessionSnapshotTimer == null || _isImportRecoveryBusy)
            {
                return;
            }

            _sessionSnapshotTimer.Stop();
            _sessionSnapshotTimer.Start();
        }

        private void MarkCurrentDataChanged()
        {
            _isDataChaged = true;
            ScheduleCurrentSessionSnapshotSave();
        }

        /// <summary>
        /// Stops any pending debounced save first, so that save cannot run after this one. While
        /// import recovery is busy it returns false unless forced. An empty list counts as success:
        /// the metadata is cleared and the old snapshot deleted. A blank projectID is created and
        /// stored in the field so later snapshots share it. If the save fails, false is returned
        /// and the earlier metadata stays as it was.
        /// </summary>
        private bool PersistCurrentSessionSnapshot(bool forceDuringImportRecovery = false)
        {
            _sessionSnapshotTimer?.Stop();
            System.Threading.Interlocked.Increment(ref _sessionSnapshotGeneration);
            if (_isImportRecoveryBusy && !forceDuringImportRecovery)
            {
                return false;
            }

            if (students == null || students.Count == 0)
            {
                ClearSessionRecoveryMetadata(true);
                return true;
            }

            if (string.IsNullOrWhiteSpace(projectID))
            {
                projectID = crypto.createProjectID();
            }

            DoExcel snapshotDoExcel = new DoExcel();
            bool success;
            lock (_sessionSnapshotWriteLock)
            {
                success = snapshotDoExcel.SaveCurrentSessionSnapshot(students, projectID);
            }
            if (!success)
            {
                return false;
            }

            UpdateSessionRecoveryMetadata(DoExcel.GetCurrentSessionSnapshotPath());
            return true;
        }

        /// <summary>
        /// Differs from PersistCurrentSessionSnapshot: it ignores the busy flag, leaves the timer
        /// and metadata alone for an empty list, and records the caller's unsaved-changes value
        /// instead of _isDataChaged.
        /// </summary>
        private void PersistCurrentSessionSnapshotAfterImportSave(bool hasUnsavedChanges)
        {
            if (students == null || students.Count == 0)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(projectID))
            {
                projectID = crypto.createProjectID();
            }

            DoExcel snapshotDoExcel = new DoExcel();
            System.Threading.Interlocked.Increment(ref _sessionSnapshotGeneration);
            bool success;
            lock (_sessionSnapshotWriteLock)
            {
                success = snapshotDoExcel.SaveCurrentSessionSnapshot(students, projectID);
            }
            if (!success)
            {
                return;
            }

            UpdateSessionRecoveryMetadata(
                DoExcel.GetCurrentSessionSnapshotPath(),
                FileOperate.ReadConfigValue("excelFileAdress"),
                projectID,
                hasUnsavedChanges);
        }

        /// <summary>
        /// The tick stops the timer, so each restart results in at most one write. The list and
        /// projectID are copied on the UI thread before Task.Run, so the background write never
        /// walks the collection while the UI changes it. This path writes only the snapshot file,
        /// does not update the recovery metadata, and swallows any exception.
        /// </summary>
        private void InitializeSessionSnapshotTimer()
        {
            _sessionSnapshotTimer = new DispatcherTimer();
            _sessionSnapshotTimer.Interval = TimeSpan.FromMilliseconds(SessionSnapshotDebounceMilliseconds);
            _sessionSnapshotTimer.Tick += (sender, e) =>
            {
                _sessionSnapshotTimer?.Stop();
                if (students == null || students.Count == 0) return;
                var snapshot = students.ToList();
                var pid = projectID;
                int generation = System.Threading.Interlocked.Increment(ref _sessionSnapshotGeneration);
                Task.Run(() =>
                {
                    try
                    {
                        lock (_sessionSnapshotWriteLock)
                        {
                            if (generation != System.Threading.Volatile.Read(ref _sessionSnapshotGeneration)) return;
                            var d = new DoExcel();
                            d.SaveCurrentSessionSnapshot(new System.Collections.ObjectModel.ObservableCollection<Student>(snapshot), pid);
                        }
                    }
                    catch { }
                });
            };
        }

        /// <summary>
        /// Checks the configured snapshot path and then the default snapshot path, removing
        /// duplicates without regard to case, and returns the first one that validates. If none is
        /// valid, a failure message is set only when recovery was pending or a candidate was found.
        /// A false result with a null message means there was nothing to recover.
        /// </summary>
        private bool TryResolveSessionRecoveryFile(out string recoveryFilePath, out string failureMessage)
        {
            recoveryFilePath = null;
            failureMessage = null;

            List<string> recoveryCandidates = new List<string>();
            HashSet<string> candidateSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            AddRecoveryCandidate(recoveryCandidates, candidateSet, GetProjectConfigValue("CurrentSessionSnapshotPath"));
            AddRecoveryCandidate(recoveryCandidates, candidateSet, DoExcel.GetCurrentSessionSnapshotPath());

            foreach (string candidate in recoveryCandidates)
            {
                if (TryValidateRecoveryCandidate(candidate, out string validationError))
                {
                    recoveryFilePath = candidate;
                    return true;
                }
            }

            if (HasPendingSessionRecovery() || recoveryCandidates.Count > 0)
            {
                failureMessage = "上次当前项目数据恢复失败，已返回空白首页。本次未自动加载任何项目。";
            }

            return false;
        }

        /// <summary>
        /// Uses the excelFileAdress config entry as the candidate; a blank or invalid path gives
        /// false with a null output.
        /// </summary>
        private bool TryResolveConfiguredExcelRecoveryFile(out string recoveryFilePath)
        {
            recoveryFilePath = null;
            string configuredPath = FileOperate.ReadConfigValue("excelFileAdress");
            if (string.IsNullOrWhiteSpace(configuredPath))
            {
                return false;
            }

            if (!TryValidateRecoveryCandidate(configuredPath, out _))
            {
                return false;
            }

            recoveryFilePath = configuredPath;
            return true;
        }

        /// <summary>
        /// The excel path is cleared only when asked; the four last-save batch keys are always
        /// blanked.
        /// </summary>
        private void ClearRecoveryBatchMetadata(bool clearExcelFileAddress)
        {
            if (clearExcelFileAddress)
            {
                SaveProjectConfigValue("excelFileAdress", "");
            }

            SaveProjectConfigValues(new Dictionary<string, string>
            {
                ["LastProjectSaveBatchId"] = "",
                ["LastProjectPrimaryPath"] = "",
                ["LastProjectAppDataBackupPath"] = "",
                ["LastProjectRootBackupPath"] = ""
            });
        }

        /// <summary>
        /// Brings back the empty import screen. The snapshot timer is stopped before the student
        /// collection is replaced, so a pending save does not run against the reset state. With
        /// clearSavedProjectPath set, the batch metadata and recovery metadata are both cleared and
        /// the snapshot file is deleted.
        /// </summary>
        private void ResetToImportHomeState(bool clearSavedProjectPath)
        {
            Loading.Visibility = Visibility.Hidden;
            AboutImportExcel.Visibility = Visibility.Visible;
            AdQrcode.Visibility = Visibility.Visible;
            studentListView.Visibility = Visibility.Hidden;
            _sessionSnapshotTimer?.Stop();
            System.Threading.Interlocked.Increment(ref _sessionSnapshotGeneration);

            // A new empty collection is created and bound to the list view, so the view no longer
            // shows the old students.
            students = new ObservableCollection<Student>();
            studentListView.ItemsSource = students;

            havePhotoedStudentNumbers = 0;

            if (clearSavedProjectPath)
            {
                ClearRecoveryBatchMetadata(true);
                ClearSessionRecoveryMetadata(true);
            }

            isRecovery = false;
            _isAutoSessionRecovery = false;
            _currentRecoverySourcePath = "";
            ButtonImportData.IsEnabled = true;
            _isImportRecoveryBusy = false;
            _isDataChaged = false;
            // A fresh project id is created on every reset, and the phone QR code is regenerated
            // for it, so a new project never reuses the previous project's id.
            projectID = crypto.createProjectID();
            ShowPhoneQrCode(projectID);
            PopulateClassComboBox(null);
            ResetListFilters();
            RefreshListView();
            _isShortcutGuideAutoReady = true;
            TryShowShortcutGuideIfNeeded();
        }
    }
}
