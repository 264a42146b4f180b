/*
 * Imports a class roster from an Excel workbook, or from the tutorial's demo workbook, on a
 * BackgroundWorker and hands the result to the WPF student list. ExcelDataImport starts the
 * worker. excelProcess picks the recovery, guide or file-dialog path, and importExcelData backs up
 * and parses the sheet, rejects incomplete or duplicate rows, saves the project and reports
 * progress codes. WBProgressChanged turns those codes (-10, 0, 1, 2, 3, 60, 100) into UI changes,
 * and updateExcelUI runs last when the worker completes. The recovery helpers gather candidate
 * files from saved config keys and keep the first one that validates. The roster is always swapped
 * on the UI thread, and the flags isRecovery, _isAutoSessionRecovery and _isImportRecoveryBusy
 * carry state between these steps.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Ookii.Dialogs.Wpf;
using PdfSharp.Pdf;
using QRCoder;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Configuration;
using System.Data;
using System.Diagnostics;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using RALNERA;
using Window = System.Windows.Window;

namespace RALNERA
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Roster bound to studentListView. Imports replace this collection as a whole instead of
        /// adding to it, so every import path re-points ItemsSource after the swap.
        /// </summary>
        public ObservableCollection<Student> students = new ObservableCollection<Student>();

        /// <summary>
        /// Text shown by WBProgressChanged for progress code -10. importExcelData writes it before
        /// reporting -10, so it must be set before that report.
        /// </summary>
        string erroWaringInfo = "";

        /// <summary>
        /// Wired to showImage at a 100 ms interval by the constructor, which does not start it.
        /// </summary>
        DispatcherTimer timer = new DispatcherTimer();

        private string _lastGuideCaptureVisualAudit = "NotRun";
        // 已拍照学生的集合，该集合用于压缩文件名生成。
        public string machineCodeHavePhotoedStudents = "";



        // 是否开启实时朗读
        bool isSpeakVoice = true;


        // 操作系统版本
        string os = "";


        // 学生数据缓存集合，该集合用于 搜索 拍照后 再回退 切换照片列表 等功能
        public ObservableCollection<Student> studentsCache = new ObservableCollection<Student>();








        #region 照片预览部分
        int previewPhotoIndex = 1; // 当前的照片索引
        public int imageMaxSize = 30;
        public string firstPhotoAdress = "";



        #endregion


        // 照片保存的文件夹
        public string savePhotosFolder = "";

        // 从本地添加照片 默认打开的文件夹路径，初始为系统桌面
        private string defaultAddedPhotoFordlerPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

        // 裁剪相关
        private Rect _cropRect = Rect.Empty;
        private Rect _cropDragStartRect = Rect.Empty;
        private double _sourceImageAspectRatio = 1.0;
        private double _targetCropAspectRatio = 1.0;
        private string cropPhotoPath = "";





        private DateTime lastCheckTime = DateTime.MinValue;


        string currentClassFilter = "全部班级"; // 记录当前选中的班级
        string currentStatusFilter = "全部学生"; // 记录当前选中的状态
        string currentSearchText = "";






        bool isVoiceON = true;
        /// <summary>
        /// Filled by the constructor from crypto.createProjectID. A recovery import replaces it
        /// with the backup workbook's first sheet name when that name is exactly 16 characters
        /// long.
        /// </summary>
        public string projectID = "";
        private readonly Queue<ConflictPromptRequest> _conflictPromptQueue = new Queue<ConflictPromptRequest>();
        private DateTime _lastHeavySyncAt = DateTime.MinValue;
        private DateTime _lastDownloadOnlySyncAt = DateTime.MinValue;
        private DateTime _lastMobileSyncOnlineProbeAt = DateTime.MinValue;
        private bool _lastMobileSyncOnlineState = true;
        /// <summary>
        /// When non-blank, recovery reads this file instead of the configured excelFileAdress. A
        /// manual import clears it, and so does the end of an automatic recovery.
        /// </summary>
        private string _currentRecoverySourcePath = "";
        public LicenseManager licenseManager = new LicenseManager();

        /// <summary>
        /// Each step places its highlight box and card with fixed pixel margins, so moving a
        /// control in the layout means updating its numbers here. The last two steps name
        /// ExportPhotoToolButton through nameof, so renaming that button breaks compilation instead
        /// of failing silently.
        /// </summary>
        private readonly List<ShortcutGuideStep> _shortcutGuideSteps = new List<ShortcutGuideStep>
        {
            new ShortcutGuideStep
            {
                Lead = "第一次使用时，先把学生名单导入进来",
                Title = "导入数据",
                ActionLabel = "先点击：",
                Description = "点击导入数据后，右侧学生列表才会出现学生信息",
                Benefit = "先导入名单，再开始拍照，后面的快捷键才会更顺手",
                KeyCap1 = "导入数据",
                HighlightMargin = new Thickness(765, 345, 0, 0),
                HighlightWidth = 150,
                HighlightHeight = 60,
                CardMargin = new Thickness(34, 116, 0, 0)
            },
            new ShortcutGuideStep
            {
                Lead = "名单导入后，先学会不点鼠标切换学生",
                Title = "切换学生",
                ActionLabel = "可直接按：",
                Description = "↑ / ↓ 方向键可快速切换上一个、下一个学生",
                Benefit = "不点鼠标也能连续点名拍照，现场节奏会快很多",
                KeyCap1 = "↑",
                KeyCap2 = "↓",
                HighlightMargin = new Thickness(492, 98, 0, 0),
                HighlightWidth = 666,
                HighlightHeight = 532,
                CardMargin = new Thickness(42, 96, 0, 0)
            },
            new ShortcutGuideStep
            {
                Lead = "手机采集，效率高、像素好、照片更清晰",
                Title = "手机扫码采集",
                ActionLabel = "您可以点击左侧小手机图标：",
                Description = "支持多名老师同时采集，不限距离和位置，无需背景布。照片实时回传电脑，由电脑统一处理",
                Benefit = "一台电脑即可管理多部手机同时拍摄，将排队时间压缩到极致",
                KeyCap1 = "手机采集",
                HighlightMargin = new Thickness(50, 80, 0, 0),
                HighlightWidth = 450,
                HighlightHeight = 310,
                CardMargin = new Thickness(530, 145, 0, 0)
            },
            new ShortcutGuideStep
            {
                Lead = "拍照前，先在学生列表选择要拍照的学生",
                Title = "拍照与预览",
                ActionLabel = "选择学生后可按：",
                Description = "按 Enter 立即拍照；按住 Space 不放，预览已拍照片。松开后马上返回采集器",
                Benefit = "选中学生后抬手就拍，核对时也不用离开当前页面",
                KeyCap1 = "Enter",
                KeyCap2 = "Space",
                HighlightMargin = new Thickness(8, 570, 0, 0),
                HighlightWidth = 480,
                HighlightHeight = 96,
                CardMargin = new Thickness(632, 220, 0, 0)
            },
            new ShortcutGuideStep
            {
                Lead = "拍完后，从右侧工具区快速进入电子照片导出",
                Title = "照片输出",
                ActionLabel = "最后点击：",
                Description = "点击右侧工具区里的导出照片图标，进入电子照片导出流程",
                Benefit = "拍完后直接导出，不容易漏掉任何学生照片",
                KeyCap1 = "导出照片",
                TargetElementName = nameof(ExportPhotoToolButton),
                HighlightMargin = new Thickness(1027, 10, 0, 0),
                HighlightWidth = 70,
                HighlightHeight = 42,
                CardMargin = new Thickness(536, 120, 0, 0)
            },
            new ShortcutGuideStep
            {
                Lead = "找抠图换背和裁切功能？全在导出流程里！",
                Title = "AI 智能修图",
                ActionLabel = "请进入：",
                Description = "批量换背景、照片裁切。只需点击进入【导出照片】功能，选择需要的换背景色和智能裁切选项即可",
                Benefit = "系统会在您批量导出时，调用云端服务器进行全自换背景与智能裁切处理，极大地减轻您的工作量",
                KeyCap1 = "导出照片",
                TargetElementName = nameof(ExportPhotoToolButton),
                HighlightMargin = new Thickness(1027, 10, 0, 0),
                HighlightWidth = 70,
                HighlightHeight = 42,
                CardMargin = new Thickness(536, 120, 0, 0)
            }
        };
        /// <summary>
        /// Starts empty and is readonly, so it can only be cleared and refilled, never reassigned.
        /// </summary>
        private readonly List<ShortcutGuideStep> _activeShortcutGuideSteps = new List<ShortcutGuideStep>();

        public MainWindow()
        {
            // Must run first, because the named controls used by later code are created here.
            InitializeComponent();
            // fo and crypto must exist before createProjectID and before any import, which uses
            // both for photo paths and states.
            fo = new FileOperate();
            crypto = new Crypto();
            projectID = crypto.createProjectID();
            InitializeSessionSnapshotTimer();
            timer.Tick += showImage;
            // TimeSpan(days, hours, minutes, seconds, milliseconds): the interval is 100 ms.
            timer.Interval = new TimeSpan(0, 0, 0, 0, 100);
            // Guide mode uses a fixed 1180×750 window that can only be minimized. It returns
            // before the firewall registration and the auto-sync timer, so this constructor leaves
            // _autoSyncTimer unassigned in that mode.
            if (GuideRuntime.IsGuideMode)
            {
                Width = 1180;
                Height = 750;
                ResizeMode = ResizeMode.CanMinimize;
                return;
            }
            // Registers the running executable's path with the firewall. Any failure is swallowed
            // so that missing rights do not stop startup.
            try { FireWallManage.NetFwAddApps("学籍拍照助手", Process.GetCurrentProcess().MainModule.FileName); } catch { }

            StartLicenseCheck();

            new Crypto();

            videoShow = new VideoShow(this);
            videoShow.InitUsbCameraAsync();
            updateUIProcess();
            soundShow = new SoundShow();
            ud = new Update(this, true);

            // Auto-sync fires every 5 seconds from construction on, independent of whether a
            // roster is loaded.
            _autoSyncTimer = new DispatcherTimer();
            _autoSyncTimer.Interval = TimeSpan.FromSeconds(5);
            _autoSyncTimer.Tick += AutoSyncTimer_Tick;
            _autoSyncTimer.Start();

        }

        /// <summary>
        /// 导入学生数据
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ExcelDataImport(object sender, RoutedEventArgs e)
        {
            // Clearing the recovery flags makes the DoWork wrapper take the normal import path and
            // makes failure messages visible.
            isRecovery = false;
            // Stays true for the whole worker run. It is cleared in updateExcelUI or in
            // RestoreUiAfterImportFailure.
            _isImportRecoveryBusy = true;
            _isAutoSessionRecovery = false;
            _currentRecoverySourcePath = "";
            // A fresh worker per click, so the handlers below are attached once to a new instance
            // instead of piling up on an old one.
            backgroundWorker = new BackgroundWorker();
            backgroundWorker.WorkerReportsProgress = true;
            backgroundWorker.WorkerSupportsCancellation = true;
            backgroundWorker.DoWork += new DoWorkEventHandler(ExcelProcessForDoWork);
            // Completion runs after DoWork returns even when a failure code has already restored
            // the UI. It re-enables the import button in every case.
            backgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(updateExcelUI);
            backgroundWorker.ProgressChanged += new ProgressChangedEventHandler(WBProgressChanged);

            // 异步运行 Excel 方法
            backgroundWorker.RunWorkerAsync();
        }

        /// <summary>
        /// excel 处理方法
        /// </summary>
        /// <param name="isRecovery"></param>
        /// <param name="e"></param>
        private void excelProcess(bool isRecovery, DoWorkEventArgs e)
        {
            // Recovery path: reopens the last project without a dialog. On failure,
            // importExcelData has already reported code 0 or -10, so nothing more is reported
            // here.
            if (isRecovery)
            {
                backgroundWorker.ReportProgress(1);
                // An explicit recovery source wins. Otherwise the configured excelFileAdress is
                // used, and a blank path simply fails File.Exists.
                string excelFileAdress = !string.IsNullOrWhiteSpace(_currentRecoverySourcePath)
                    ? _currentRecoverySourcePath
                    : GetProjectConfigValue("excelFileAdress");
                if (File.Exists(excelFileAdress))
                {
                    // On success importExcelData has already reported 100 with its result, and
                    // code 2 follows to finish the list view and save a snapshot.
                    ImportResult result = importExcelData(excelFileAdress, isRecovery);
                    if (result != null && result.IsSuccess && students != null)
                    {
                        backgroundWorker.ReportProgress(2);
                        return;
                    }
                }
                else
                {
                    // A missing file empties the roster and reports code 0. WBProgressChanged
                    // hides the message during automatic recovery.
                    students = new ObservableCollection<Student>();
                    backgroundWorker.ReportProgress(0, "上次项目文件不存在，已返回导入首页。");
                    return;
                }
                return;
            }

            // Tutorial path: reads the demo workbook and does not save the project or update
            // machineCode.
            if (GuideRuntime.IsGuideMode)
            {
                string guideWorkbookPath = GuideRuntime.ResolveGuideOpenFile("excel");
                if (string.IsNullOrWhiteSpace(guideWorkbookPath) || !File.Exists(guideWorkbookPath))
                {
                    backgroundWorker.ReportProgress(0, "演示 Excel 数据模板未准备好。");
                    return;
                }

                backgroundWorker.ReportProgress(1);
                ImportResult guideResult = importGuideExcelData(guideWorkbookPath);
                if (guideResult != null && guideResult.IsSuccess && guideResult.Students != null)
                {
                    // Invoke blocks the worker until students and the current student are set on
                    // the UI thread, so code 2 sees the new roster. student becomes null for an
                    // empty list.
                    Dispatcher.Invoke(() =>
                    {
                        students = guideResult.Students;
                        student = students.Count > 0 ? students[0] : null;
                    });
                    backgroundWorker.ReportProgress(2);
                    // Queued without waiting. With 12 accepted rows the state reads
                    // "Ready:ExcelImportDemo;Count=12".
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        SetGuideAutomationState("Ready:ExcelImportDemo;Count=" + guideResult.SuccessCount);
                    }));
                    return;
                }

                backgroundWorker.ReportProgress(0, "演示 Excel 数据导入失败。");
                return;
            }

            OpenFileDialog dialog = new OpenFileDialog();
            // InitialDirectory is only set when DataTemple already exists. On the run that creates
            // it, the dialog opens at its default location.
            string path = AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "DataTemple\\";
            if (Directory.Exists(path))
            {
                dialog.InitialDirectory = path;
            }
            else
            {
                Directory.CreateDirectory(path);
                new DoExcel().exportStudentImportTemplate(null, path + "数据模板.xlsx", null);
            }

            dialog.Filter = "Excel文件(*.xls;*.xlsx)|*.xls;*.xlsx|所有文件|*.*";
            // ShowDialog returns bool?, so comparing with true treats both cancel and null as no
            // file chosen.
            if (dialog.ShowDialog() == true)
            {
                backgroundWorker.ReportProgress(1);
                string strFileName = dialog.FileName;
                ImportResult result = importExcelData(strFileName, isRecovery);

                if (result != null && result.IsSuccess && students != null)
                {
                    backgroundWorker.ReportProgress(2);
                    // Derives a machine code from the roster and writes it into the exe's
                    // appSettings. The machineCode key must already exist there, because the
                    // indexer returns null for a missing key.
                    string machineCode = crypto.getMachineCode(students.ToList(), false);
                    Configuration cfg = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                    cfg.AppSettings.Settings["machineCode"].Value = machineCode;
                    cfg.Save();
                }

                // Marks the data changed only when the import succeeded, even if no machine code
                // was written.
                if (result != null && result.IsSuccess)
                {
                    MarkCurrentDataChanged();
                }
            }
            else
            {
                // A dismissed dialog reports no progress code, so the screen stays as it was and
                // only completion runs.
                backgroundWorker.CancelAsync();
            }
        }

        /// <summary>
        /// Reads the isRecovery field when the worker starts, so callers must set the flag before
        /// RunWorkerAsync.
        /// </summary>
        private void ExcelProcessForDoWork(object sender, DoWorkEventArgs e) => excelProcess(isRecovery, e);

        /// <summary>
        /// Raised on the thread that created the worker. Codes: -10 warning, 0 failure with an
        /// optional message, 1 loading, 3 slow save, 2 finish after recovery or guide import, 100
        /// finish with an ImportResult, 60 mobile sync.
        /// </summary>
        private void WBProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (e.ProgressPercentage == -10)
            {
                MsgBox.Show(erroWaringInfo, "警告", MessageBoxButton.OK, MessageBoxImage.Warning);
                RestoreUiAfterImportFailure(isRecovery);
                return;
            }

            if (e.ProgressPercentage == 0)
            {
                string progressMessage = e.UserState as string;
                // The message is hidden only for automatic recovery. For example, isRecovery true
                // with _isAutoSessionRecovery true shows nothing, while a manual import
                // (isRecovery false) always shows it.
                bool shouldShowFailureMessage = !isRecovery || !_isAutoSessionRecovery;
                RestoreUiAfterImportFailure(isRecovery);
                if (shouldShowFailureMessage && !string.IsNullOrWhiteSpace(progressMessage))
                {
                    MsgBox.Show(progressMessage, "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                return;
            }

            // 开始加载
            if (e.ProgressPercentage == 1)
            {
                Loading.Visibility = Visibility.Visible;
                AboutImportExcel.Visibility = Visibility.Collapsed;
                if (LoadingText != null)
                {
                    LoadingText.Text = "数据导入中...";
                }
            }

            // Sent by importExcelData when more than 300 rows were accepted, for example 301, just
            // before the project is saved.
            if (e.ProgressPercentage == 3 && LoadingText != null)
            {
                LoadingText.Text = "正在写入项目文件，请稍候...";
            }

            if (e.ProgressPercentage == 2)
            {
                if (students != null && students.Count >= 0)
                {
                    studentListView.ItemsSource = students;
                }
                // The source list is refreshed and a snapshot is saved only when at least one
                // student exists.
                if (students != null && students.Count > 0)
                {
                    updateSourceList();
                    PersistCurrentSessionSnapshot(true);
                }

                Loading.Visibility = Visibility.Collapsed;
                AboutImportExcel.Visibility = Visibility.Collapsed;
                AdQrcode.Visibility = Visibility.Collapsed;
                studentListView.Visibility = Visibility.Visible;
                // Marks the list ready for the shortcut guide before trying to open it.
                _isShortcutGuideAutoReady = true;
                TryShowShortcutGuideIfNeeded();
            }

            // 加载完成
            if (e.ProgressPercentage == 100)
            {
                Loading.Visibility = Visibility.Collapsed;
                AboutImportExcel.Visibility = Visibility.Collapsed;
                AdQrcode.Visibility = Visibility.Collapsed;
                studentListView.Visibility = Visibility.Visible;

                // importExcelData has already assigned students on the UI thread before sending
                // 100, so students and result.Students are the same collection. ItemsSource is
                // reset only if it points elsewhere.
                var result = e.UserState as ImportResult;
                if (result != null)
                {
                    if (!ReferenceEquals(studentListView.ItemsSource, result.Students))
                    {
                        studentListView.ItemsSource = result.Students;
                    }
                    if (students != null && students.Count > 0)
                    {
                        _isShortcutGuideAutoReady = true;
                        updateSourceList();
                    }
                    else
                    {
                        _isShortcutGuideAutoReady = true;
                        TryShowShortcutGuideIfNeeded();
                    }

                    // FailCount and ErrorFilePath are set together whenever any row was rejected.
                    // Choosing Yes opens the desktop error sheet with its associated program, and
                    // errors doing so are ignored.
                    if (result.FailCount > 0)
                    {
                        string msg = $"已完成数据添加\n\n" +
                                     $"✅ 成功导入：{result.SuccessCount} 条\n" +
                                     $"⚠️ 暂未导入：{result.FailCount} 条\n\n" +
                                     $"失败详情已生成表格保存至桌面：\n{Path.GetFileName(result.ErrorFilePath)}\n\n" +
                                     $"是否立即打开该文件？";

                        if (MsgBox.Show(msg, "导入结果反馈", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                        {
                            try { Process.Start(result.ErrorFilePath); } catch { }
                        }
                    }
                }
                ScheduleCurrentSessionSnapshotSave();
                // Clears the automatic-recovery state once it has finished, so later failures show
                // their messages again.
                if (_isAutoSessionRecovery)
                {
                    _isAutoSessionRecovery = false;
                    _currentRecoverySourcePath = "";
                }
            }

            // Starts mobile sync when a sync manager already exists or when the project may use
            // mobile collection.
            if (e.ProgressPercentage == 60)
            {
                if (_syncManager != null || CanUseMobileCollectionForProject(projectID))
                {
                    StartMobileCollectionSyncAsync(true);
                }
            }
        }

        /// <summary>
        /// 异步任务完成的时候更新 UI 层的数据
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void updateExcelUI(object sender, RunWorkerCompletedEventArgs e)
        {
            // Re-enables importing on every completion.
            _isImportRecoveryBusy = false;
            ButtonImportData.IsEnabled = true;
            // e.Error holds any exception that escaped DoWork, such as one thrown by
            // ExcelToDataTable. The screen returns to the import page.
            if (e.Error != null)
            {
                Loading.Visibility = Visibility.Collapsed;
                AboutImportExcel.Visibility = Visibility.Visible;
                AdQrcode.Visibility = Visibility.Visible;
                studentListView.Visibility = Visibility.Collapsed;
                MsgBox.Show("数据导入时发生未预期错误，请重新导入。\n\n错误信息：" + e.Error.Message, "导入失败", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Guarantees a non-null roster before binding. A snapshot is saved only when the
            // roster has entries.
            if (students == null)
            {
                students = new ObservableCollection<Student>();
            }
            studentListView.ItemsSource = students;
            if (students.Count > 0)
            {
                PersistCurrentSessionSnapshot(true);
            }
        }

        /// <summary>
        /// A failed recovery resets to the import home page. A failed manual import keeps any
        /// earlier roster on screen and falls back to the home page and guide only when the roster
        /// is empty.
        /// </summary>
        private void RestoreUiAfterImportFailure(bool fromRecovery)
        {
            if (fromRecovery)
            {
                ResetToImportHomeState(false);
                return;
            }

            Loading.Visibility = Visibility.Collapsed;
            ButtonImportData.IsEnabled = true;
            _isImportRecoveryBusy = false;

            if (students == null)
            {
                students = new ObservableCollection<Student>();
            }

            studentListView.ItemsSource = students;
            if (students.Count > 0)
            {
                studentListView.Visibility = Visibility.Visible;
                AboutImportExcel.Visibility = Visibility.Collapsed;
                AdQrcode.Visibility = Visibility.Collapsed;
                updateSourceList();
            }
            else
            {
                studentListView.Visibility = Visibility.Collapsed;
                AboutImportExcel.Visibility = Visibility.Visible;
                AdQrcode.Visibility = Visibility.Visible;
                _isShortcutGuideAutoReady = true;
                TryShowShortcutGuideIfNeeded();
            }
        }

        /// <summary>
        /// Normalizes with GetFullPath and removes duplicates without regard to case. For example,
        /// "C:\a\..\x.xlsx" and "c:\X.xlsx" give one entry. A path string that GetFullPath rejects
        /// is dropped silently.
        /// </summary>
        private void AddRecoveryCandidate(List<string> candidates, HashSet<string> seenPaths, string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return;
            }

            try
            {
                string normalizedPath = Path.GetFullPath(filePath);
                if (seenPaths.Add(normalizedPath))
                {
                    candidates.Add(normalizedPath);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// True when any of the four saved project keys holds a non-blank value.
        /// </summary>
        private bool HasSavedRecoveryBatch()
        {
            return !string.IsNullOrWhiteSpace(GetProjectConfigValue("LastProjectSaveBatchId"))
                || !string.IsNullOrWhiteSpace(GetProjectConfigValue("LastProjectPrimaryPath"))
                || !string.IsNullOrWhiteSpace(GetProjectConfigValue("LastProjectAppDataBackupPath"))
                || !string.IsNullOrWhiteSpace(GetProjectConfigValue("LastProjectRootBackupPath"));
        }

        /// <summary>
        /// Order is priority: the configured workbook first, then the primary save path, the
        /// AppData backup and the root backup. Without a saved batch only the workbook is tried.
        /// </summary>
        private List<string> GetRecoveryCandidateFiles()
        {
            List<string> candidates = new List<string>();
            HashSet<string> seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (HasSavedRecoveryBatch())
            {
                AddRecoveryCandidate(candidates, seenPaths, GetProjectConfigValue("excelFileAdress"));
                AddRecoveryCandidate(candidates, seenPaths, GetProjectConfigValue("LastProjectPrimaryPath"));
                AddRecoveryCandidate(candidates, seenPaths, GetProjectConfigValue("LastProjectAppDataBackupPath"));
                AddRecoveryCandidate(candidates, seenPaths, GetProjectConfigValue("LastProjectRootBackupPath"));
            }
            else
            {
                AddRecoveryCandidate(candidates, seenPaths, GetProjectConfigValue("excelFileAdress"));
            }

            return candidates;
        }

        /// <summary>
        /// Path.GetExtension includes the dot, such as ".xlsx", and that form is checked against
        /// RecoveryFileExtensions before the workbook is opened for validation.
        /// </summary>
        private bool TryValidateRecoveryCandidate(string filePath, out string errorMessage)
        {
            errorMessage = null;

            if (string.IsNullOrWhiteSpace(filePath))
            {
                errorMessage = "文件路径为空。";
                return false;
            }

            string extension = Path.GetExtension(filePath);
            if (!RecoveryFileExtensions.Contains(extension))
            {
                errorMessage = "文件类型不支持。";
                return false;
            }

            return new ExcelData().TryValidateWorkbook(filePath, out errorMessage);
        }

        /// <summary>
        /// The first candidate that validates wins. No candidates gives false with a null message,
        /// and all candidates failing gives false with a message, so callers can tell nothing to
        /// recover from recovery failed.
        /// </summary>
        private bool TryResolveRecoveryFile(out string recoveryFilePath, out string failureMessage)
        {
            recoveryFilePath = null;
            failureMessage = null;

            List<string> candidates = GetRecoveryCandidateFiles();
            if (candidates.Count == 0)
            {
                return false;
            }

            foreach (string candidate in candidates)
            {
                string validationError;
                if (TryValidateRecoveryCandidate(candidate, out validationError))
                {
                    recoveryFilePath = candidate;
                    return true;
                }
            }

            failureMessage = "上次项目自动恢复失败，已返回空白首页。请手动打开备份项目或重新导入名单。";
            return false;
        }

        /// <summary>
        /// Reads the demo workbook in place, with no backup copy and no project save. Columns 0 to
        /// 6 are class, name, photo name, second photo name, school id, optional id and GUID.
        /// </summary>
        private ImportResult importGuideExcelData(string strFileName)
        {
            ImportResult result = new ImportResult();
            result.IsSuccess = false;

            try
            {
                ExcelData importExcel = new ExcelData();
                DataTable dt = importExcel.ExcelToDataTable(strFileName, true);
                // Blank rows are filtered out first. If nothing remains, IsSuccess stays false.
                dt = filerBlanklines(dt);
                if (dt == null || dt.Rows.Count < 1)
                {
                    return result;
                }

                ObservableCollection<Student> importedStudents = new ObservableCollection<Student>();
                HashSet<string> nameSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    DataRow row = dt.Rows[i];
                    // id is the 0-based row index as text.
                    string id = fo.stringFilter(i.ToString());
                    string className = fo.stringFilter(GetGuideDataRowValue(row, 0));
                    string studentName = fo.stringFilter(GetGuideDataRowValue(row, 1));
                    string photoName = fo.stringFilter(GetGuideDataRowValue(row, 2));
                    string photoName2 = fo.stringFilter(GetGuideDataRowValue(row, 3));
                    string schoolId = fo.stringFilter(GetGuideDataRowValue(row, 4));
                    string optionalId = fo.stringFilter(GetGuideDataRowValue(row, 5));
                    string guid = GetGuideDataRowValue(row, 6);

                    // Short-circuiting means a photo name is reserved only when class, name and
                    // photo name are all present. The set ignores case, so "A01" after "a01"
                    // counts as a failure.
                    if (string.IsNullOrWhiteSpace(className)
                        || string.IsNullOrWhiteSpace(studentName)
                        || string.IsNullOrWhiteSpace(photoName)
                        || !nameSet.Add(photoName))
                    {
                        result.FailCount++;
                        continue;
                    }

                    Guid guidValue;
                    // A blank or malformed GUID cell gets a new random GUID.
                    if (!Guid.TryParse(guid, out guidValue))
                    {
                        guidValue = Guid.NewGuid();
                    }

                    Student student = new Student(
                        guidValue.ToString(),
                        id,
                        className,
                        studentName,
                        photoName,
                        photoName2,
                        schoolId,
                        optionalId,
                        false);
                    student.photoPath = fo.getPictureAdress(student, crypto);
                    // Demo students always start unphotographed, whatever photo files exist.
                    student.studentState = false;
                    importedStudents.Add(student);
                    result.SuccessCount++;
                }

                result.Students = importedStudents;
                // Succeeds only when at least one row was accepted.
                result.IsSuccess = importedStudents.Count > 0;
                return result;
            }
            catch (Exception ex)
            {
                // Exceptions are logged and return the result as it stands, with IsSuccess false.
                LogReporter.ReportHandled("GuideExcelImport_Exception", "教程模式导入演示 Excel 时发生异常。", ex);
                return result;
            }
        }

        private static string GetGuideDataRowValue(DataRow row, int index)
        {
            // A null row or an out-of-range column gives "" instead of throwing, so narrow demo
            // sheets still import.
            if (row == null || index < 0 || index >= row.Table.Columns.Count)
            {
                return "";
            }

            return row[index]?.ToString() ?? "";
        }

        /// <summary>
        /// Copies the workbook to a timestamped file under "excels" in the process's working
        /// directory, parses the copy, merges accepted rows into the current roster, saves the
        /// project and reports 100 with the result. Failures report 0 or -10 and leave the roster
        /// unchanged.
        /// </summary>
        private ImportResult importExcelData(string strFileName, bool isRecovery)
        {
            ImportResult result = new ImportResult();
            result.IsSuccess = false;

            // 1. 备份路径
            string backupDir = Path.Combine(Directory.GetCurrentDirectory(), "excels");
            if (!Directory.Exists(backupDir)) Directory.CreateDirectory(backupDir);
            string extension = Path.GetExtension(Path.GetFileName(strFileName));
            // The name uses yyyy-MM-dd_HHmmss plus the source extension. Two imports in the same
            // second share a name, and the copy overwrites.
            string backupName = System.DateTime.Now.ToString("yyyy-MM-dd_HHmmss") + extension;
            string backupPath = Path.Combine(backupDir, backupName);

            try
            {
                // A failed copy is logged, and reading still goes to backupPath.
                File.Copy(strFileName, backupPath, true);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"备份Excel失败: {ex.Message}");
                LogReporter.ReportHandled("Import_Exception", "导入数据时备份源 Excel 发生未预期异常。", ex);
            }

            ExcelData importExcel = new ExcelData();
            DataTable dt = importExcel.ExcelToDataTable(backupPath, true);
            dt = filerBlanklines(dt);

            // A null table reports code 0. Recovery gets a message and an emptied roster. A manual
            // import passes a null message, so the UI is restored without a popup.
            if (dt == null)
            {
                if (isRecovery)
                {
                    students = new ObservableCollection<Student>();
                }
                backgroundWorker.ReportProgress(0, isRecovery ? "上次项目恢复失败，已返回导入首页。请手动打开备份项目或重新导入名单。" : null);
                try { File.Delete(backupPath); } catch { }
                return result;
            }
            else if (dt != null && dt.Rows.Count < 1)
            {
                erroWaringInfo = "警告，当前文件未添加任何数据，请编辑模板文件后再导入！";
                backgroundWorker.ReportProgress(-10);
                return result;
            }
            else if (dt != null)
            {
                havePhotoedStudentNumbers = 0;

                List<ImportErrorItem> errorList = new List<ImportErrorItem>();

                // ============================================================
                //  去重逻辑：按照片名称过滤重复
                // ============================================================
                List<Student> currentSnapshot = null;
                // Snapshots the live roster on the UI thread. New rows are appended to it, so a
                // second import merges with the first instead of replacing it. The photographed
                // count also restarts from the existing students.
                Dispatcher.Invoke(() =>
                {
                    currentSnapshot = students != null ? students.ToList() : new List<Student>();
                    havePhotoedStudentNumbers = currentSnapshot.Count(s => s.studentState);
                });

                // Seeded with the photo names already on the roster, so a name repeated across two
                // imports is rejected as a duplicate.
                NPOI.Util.Collections.HashSet<string> nameSet = new NPOI.Util.Collections.HashSet<string>();
                foreach (Student item in currentSnapshot)
                {
                    if (!string.IsNullOrWhiteSpace(item.photoName))
                    {
                        nameSet.Add(item.photoName);
                    }
                }

                List<Student> newStudentsToAdd = new List<Student>();

                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    try
                    {
                        // id is the row's 0-based index within this sheet, so it restarts at 0 for
                        // each import.
                        string id = fo.stringFilter(i.ToString());
                        string className = fo.stringFilter(dt.Rows[i][0].ToString());
                        string studentName = fo.stringFilter(dt.Rows[i][1].ToString());
                        string photoName = fo.stringFilter(dt.Rows[i][2].ToString());

                        string photoName2 = "";
                        string schoolId = "";
                        string optionalId = "";

                        string guid = null;

                        // Optional columns sit in their own try. A sheet with only three columns
                        // still imports, and a failure at column 3 leaves columns 4 and 5 blank
                        // too. The GUID is kept only if column 6 exists and parses; otherwise
                        // Student receives null.
                        try
                        {
                            photoName2 = fo.stringFilter(dt.Rows[i][3].ToString());
                            schoolId = fo.stringFilter(dt.Rows[i][4].ToString());
                            optionalId = fo.stringFilter(dt.Rows[i][5].ToString());
                            System.Guid parsedGuid;
                            if (dt.Columns.Count > 6 && System.Guid.TryParse(dt.Rows[i][6].ToString().Trim(), out parsedGuid))
                            {
                                guid = parsedGuid.ToString();
                            }
                        }
                        catch { }

                        // The error reason lists every missing required field joined by commas. A
                        // row missing both class and name gets both labels.
                        List<string> missing = new List<string>();
                        if (string.IsNullOrWhiteSpace(className)) missing.Add("班级");
                        if (string.IsNullOrWhiteSpace(studentName)) missing.Add("姓名");
                        if (string.IsNullOrWhiteSpace(photoName)) missing.Add("自定义照片名1(学籍号)");

                        if (missing.Count > 0)
                        {
                            errorList.Add(new ImportErrorItem { ClassName = className, StudentName = studentName, PhotoName = photoName, PhotoName2 = photoName2, SchoolID = schoolId, ClassID = optionalId, ErrorReason = "缺少必填项: " + string.Join(",", missing) });
                        }
                        else if (nameSet.Contains(photoName))
                        {
                            errorList.Add(new ImportErrorItem { ClassName = className, StudentName = studentName, PhotoName = photoName, PhotoName2 = photoName2, SchoolID = schoolId, ClassID = optionalId, ErrorReason = "照片名称重复" });
                        }
                        else
                        {
                            nameSet.Add(photoName);
                            Student student = new Student(guid, id, className, studentName, photoName, photoName2, schoolId, optionalId, false);
                            // Photo path and taken state come from fo with crypto, and every row
                            // already photographed raises the count.
                            student.photoPath = fo.getPictureAdress(student, crypto);
                            student.studentState = fo.getPictureState(student, crypto);
                            if (student.studentState) havePhotoedStudentNumbers++;

                            newStudentsToAdd.Add(student);
                            result.SuccessCount++;
                        }
                    }
                    catch
                    {
                        // Catches rows whose required cells cannot be read and reports a 1-based
                        // row number: index 4 is reported as row 5.
                        errorList.Add(new ImportErrorItem { ErrorReason = $"第 {i + 1} 行格式严重错误" });
                    }
                }

                //  确保只将“新增的”数据添加到集合
                currentSnapshot.AddRange(newStudentsToAdd);

                // 将最终的完整集合赋值回去
                var importedStudents = new ObservableCollection<Student>(currentSnapshot);

                // The error sheet goes to the desktop with an MMdd_HHmm name. Its path is kept for
                // the prompt shown on code 100.
                if (errorList.Count > 0)
                {
                    string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                    string errorFileName = $"导入失败名单_{DateTime.Now:MMdd_HHmm}.xls";
                    string fullPath = Path.Combine(desktop, errorFileName);
                    new DoExcel().exportErrorData(errorList, fullPath);
                    result.ErrorFilePath = fullPath;
                }

                result.Students = importedStudents;
                result.FailCount = errorList.Count;

                // Code 3 changes the loading text before the save, which can take a while for
                // large rosters.
                if (result.SuccessCount > 300)
                {
                    backgroundWorker.ReportProgress(3);
                }

                DoExcel doExcel = new DoExcel();
                bool persisted = true;
                // Recovery reads the backup's first sheet name. A 16-character name is adopted as
                // projectID, the phone QR code is shown, and no save happens. Any other name leads
                // to a save with the existing projectID.
                if (isRecovery)
                {
                    string projID = doExcel.GetFirstSheetName(backupPath);
                    if (projID != "" && projID.Length == 16)
                    {
                        projectID = projID;
                        ShowPhoneQrCode(projID);
                    }
                    else
                    {
                        // ⭐ 恢复场景：不再生成新 projectID！
                        persisted = doExcel.saveAllStudentData(importedStudents, this);
                    }
                }
                else
                {
                    persisted = doExcel.saveAllStudentData(importedStudents, this);
                }

                // A failed save reports code 0 and returns before the swap below, so the previous
                // roster stays in place.
                if (!persisted)
                {
                    backgroundWorker.ReportProgress(0, isRecovery
                        ? "上次项目文件已解析，但内部项目保存失败，已返回导入首页。请检查磁盘或权限后重试。"
                        : "名单已解析，但内部项目保存失败，请检查磁盘或权限后重试。");
                    try { File.Delete(backupPath); } catch { }
                    return result;
                }

                // Swaps the roster on the UI thread and waits, so students is current when code
                // 100 arrives.
                Dispatcher.Invoke(() =>
                {
                    students = importedStudents;
                });

                // Recovery keeps the stored unsaved-changes flag. A fresh import always marks the
                // session as changed.
                if (isRecovery)
                {
                    PersistCurrentSessionSnapshotAfterImportSave(GetProjectConfigBool("CurrentSessionHasUnsavedChanges"));
                }
                else
                {
                    PersistCurrentSessionSnapshotAfterImportSave(true);
                }

                // Success is reported with the ImportResult as UserState, which WBProgressChanged
                // reads for counts and the error file.
                result.IsSuccess = true;
                backgroundWorker.ReportProgress(100, result);
            }

            // The timestamped copy is removed after a successful parse, and deletion errors are
            // ignored.
            try { File.Delete(backupPath); } catch { }
            return result;
        }
    }
}
