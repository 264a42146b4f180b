/*
 * Drives the electronic-photo export screen as a series of panels: Step1 preview with Step1A scope
 * and naming settings, Step1B background colour and AI crop choices, Step2 quota details with
 * purchase or trial options, and Step3 the export result. On load it keeps or rebuilds a preview
 * cache keyed on the first photographed student's file, fills the class drop-down and sample size
 * figures on the thread pool, then refreshes the AI options. The shared fields selectIndex, color,
 * isCuttingPhoto, isClearPhoto, isTryUser and the class selection index feed both the preview
 * composition and the quota checks in showDetailsInfo and onPhotoOutport. Export opens a CopyFile
 * dialog that receives this control, and the outcome is read back from isPass360 and the dialog's
 * completed count. Guide mode replaces folders, dialogs and AI calls with demo files and reports
 * progress through window.SetGuideAutomationState.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Drawing.Drawing2D;
using System.Collections.Generic;
using System.Collections;
using System.Text.RegularExpressions;
using System.Windows.Threading;
using System.Linq;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Image = System.Windows.Controls.Image;

namespace RALNERA
{
    /// <summary>
    /// 图像输出控件，负责照片预览、换底、导出及额度检查等核心业务逻辑
    /// </summary>
    public partial class ImageOutput : UserControl
    {
        // 私有成员变量
        private FileOperate fo;                    // 文件操作工具
        private Qrcode qrcode = new Qrcode();       // 二维码工具
        private MainWindow window = null;          // 主窗口引用
        private Crypto crypto = null;              // 加解密工具
        private CopyFile copyFile = null;           // 文件复制工具
        private VideoShow videoShow = null;        // 视频显示控制器
        private List<ComboBoxItems> comboboxClassItems = null; // ComboBox班级数据源列表
        /// <summary>
        /// 0 means every student; any other value selects the class whose Name is compared in
        /// isStudentInOutputScope and getAllStudentsCount, so it must stay within the range of
        /// comboboxClassItems.
        /// </summary>
        private int comboboxClassItemsSelectIndex = 0;        // 班级选择的索引
        public int selectIndex = 0;                // 当前选中的照片底色索引
        public bool isCuttingPhoto = false;        // 是否开启AI抠图裁剪
        
        /// <summary>
        /// Number of photos counted for the current export, clamped to zero or more by
        /// PrepareExportQuotaContext and set back to zero by ResetTrialExportContext.
        /// </summary>
        public int TrialExportCountSnapshot { get; private set; } = 0;
        /// <summary>
        /// Part of the snapshot covered by the basic quota: in trial mode the smaller of the
        /// remaining quota and the snapshot, otherwise the whole snapshot.
        /// </summary>
        public int TrialNormalQuotaCount { get; private set; } = 0;
        public bool isClearPhoto = false;          // 是否开启去杂色
        private bool isSkipStep1B = false;         // 是否跳过AI步骤
        /// <summary>
        /// Written by getCurrentBackgourndColor, updateImageBackColor and the custom hex box, and
        /// read when guide demo photos are composed; its starting value equals the one
        /// getCurrentBackgourndColor assigns for the custom option, index 5.
        /// </summary>
        public System.Drawing.Color color = System.Drawing.Color.FromArgb(168, 168, 168); // 背景颜色
        private string currentPreviewPhotoAddress = ""; // 当前预览的原图地址
        /// <summary>
        /// Passed into savePresetCompressImage and replaced by its return value, so each sample
        /// computation starts from the grade the previous one ended with.
        /// </summary>
        private long presetCompressGrade = 100;    // 计算压缩比
        private Ai ai = null;
        protected List<string> allPayNo = null;
        /// <summary>
        /// Only changed while userType is 1; UpdateDayPassCardsUI treats any value other than 0 or
        /// 2 as the professional tier.
        /// </summary>
        private int dayPassSubTier = 1;            // 1=日卡专业版 0=基础版 2=高级版
        /// <summary>
        /// The free tab sets 0; the value is handed to the Active dialog in onActivePro.
        /// </summary>
        private int userType = 1; //1为日卡、2为永久卡，3为公务版
        /// <summary>
        /// Position in window.students of the sampled or previewed student; rewritten as a side
        /// effect by getRandomStudentPhotoAdress and GetFirstPhotoedStudentAddress, and read by
        /// updateDetailsInfo and the guide cache helpers.
        /// </summary>
        private int index = 0; //当前显示学生照片索引
        /// <summary>
        /// Cleared before the CopyFile dialog runs in onPhotoOutport and checked after it closes;
        /// only a true value leads to the Step3 result panel and the quota deduction.
        /// </summary>
        public bool isPass360 = false;
        /// <summary>
        /// Chooses between the day-pass view (false) and the permanent view (true) in
        /// UpdatePersonalText, which also sets userType to 1 or 2 to match.
        /// </summary>
        private bool isPersonalLife = false;
        /// <summary>
        /// Set by onTryOutput and cleared by onStep1A; while true every exported photo is
        /// watermarked, no quota is deducted, and the basic-quota block in onPhotoOutport and
        /// showDetailsInfo is skipped.
        /// </summary>
        public bool isTryUser = false;             //是否试用模式
        /// <summary>
        /// Builds the helpers, constructing ai with this control, the main window and a NetWork
        /// that shares the same Crypto instance; all heavier setup waits for the Loaded event.
        /// </summary>
        public ImageOutput(MainWindow window, VideoShow videoShow)
        {
            this.InitializeComponent();
            this.window = window;
            this.videoShow = videoShow;
            fo = new FileOperate();
            crypto = new Crypto();
            copyFile = new CopyFile();
            ai = new Ai(this, window, new NetWork(window, crypto));
            ImageOutputTitle.Text = "导出电子照片";
            // The handler detaches itself after its first run, so the cache check and list
            // building happen once per control instance.
            this.Loaded += ImageOutput_Loaded;
        }

        /// <summary>
        /// 控件加载完成后，初始化照片预览、数据下拉框及网络状态检查
        /// </summary>
        private async void ImageOutput_Loaded(object sender, RoutedEventArgs e)
        {
            // 后台并行检查AI服务器状态
            Task<bool> aiStateTask = window.RefreshAiServerStateAsync();

            // 在 UI 线程上提前捕获单例数据的副本
            List<Student> studentsCopy = window.students?.ToList();

            // 1. 同步预检预览缓存
            string cachedAddress = GetFirstPhotoedStudentAddress(studentsCopy);
            // The signature file sits under the current year's photos/cach folder and records
            // which source file and write time the two preview cache files were produced from.
            string verifyPath = Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "photos", crypto.getCurrentYear(), "cach", "preview.hash");
            string currentSignature = "";
            
            if (!string.IsNullOrEmpty(cachedAddress) && File.Exists(cachedAddress))
            {
                // The signature joins the path and its last write ticks, so any edit to the first
                // photographed student's file changes it and invalidates the cached AI preview on
                // the next load.
                currentSignature = cachedAddress + "_" + File.GetLastWriteTime(cachedAddress).Ticks.ToString();
            }

            // The cache counts as valid only when a signature exists, the stored text matches it
            // exactly, and both files from getClipCachAdress and getClipCachCropAdress exist; with
            // no photographed student the signature is empty and a rebuild always follows.
            bool isFastCached = false;
            if (!string.IsNullOrEmpty(currentSignature) && File.Exists(verifyPath))
            {
                string lastSignature = File.ReadAllText(verifyPath);
                if (lastSignature == currentSignature && File.Exists(fo.getClipCachAdress()) && File.Exists(fo.getClipCachCropAdress()))
                {
                    isFastCached = true;
                }
            }

            if (isFastCached)
            {
                // Marking the preview as clipped lets updateImageBackColor compose colours
                // straight from the cache files without a new AI request.
                window.isHavePreviewCliped = true;
                LoadingClip.Visibility = Visibility.Hidden; // 缓存命中，隐藏加载圆圈
            }
            else
            {
                // 缓存失效，清除旧缓存并记录新签名
                fo.clearPreviewCache();
                // With the flag false, StartAiPreviewIfNeeded submits a fresh AI preview once a
                // colour is chosen.
                window.isHavePreviewCliped = false;

                // The new signature is written even when it is empty; a write failure is ignored,
                // so the next load simply rebuilds again.
                try
                {
                    string dir = Path.GetDirectoryName(verifyPath);
                    if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                    File.WriteAllText(verifyPath, currentSignature);
                }
                catch { }
            }

            this.Loaded -= ImageOutput_Loaded;
            // With no students the method returns before the try block, so on this path the AI
            // state task is not awaited and updateAIOptions is not called.
            if (window.students == null || window.students.Count == 0) return;

            try
            {
                // 2. 初始化界面显示的照片名称、规格文本
                if (string.IsNullOrEmpty(currentPreviewPhotoAddress))
                {
                    // This call also moves index to that student, which the guide cache and the
                    // details panel read later.
                    currentPreviewPhotoAddress = GetFirstPhotoedStudentAddress(window.students.ToList());

                }
                
                if (GuideRuntime.IsGuideMode)
                {
                    PrepareGuidePreviewCache();
                }
                // window.imageMaxSize is refreshed from config before any size text or sample
                // compression reads it.
                window.imageMaxSize = window.getPhotoMaxCompressSize(window.getPhotoMaxCompressSizeIndexFromConfig());
                // getPhotoSettingSize throws on a non-numeric width or height; the catch below
                // logs it and the remaining steps are skipped.
                PhotoSizeOptionInfo.Text = getPhotoSettingSize();
                PhotoNameOptionInfo.Text = getPhotoSettingName();

                // 需要后台处理的学生列表
                var studentList = window.students;

                // 3. 依次初始化班级下拉框与照片预览信息
                await LoadClassComboBoxAsync(studentList);      // 线程池建班级列表
                
                if (!GuideRuntime.IsGuideMode)
                {
                    // Runs after the class list is bound and before the sample size computation;
                    // skipped in guide mode.
                    window.UpdateUserIdentity();
                }
                // The wait cursor covers the sample compression; the finally block always restores
                // it.
                Mouse.OverrideCursor = Cursors.Wait;
                // LoadPhotoPreviewInfoAsync ends with updateImageBackColor, which paints the first
                // preview.
                await LoadPhotoPreviewInfoAsync(studentList);           // 线程池跑PhotoSize
            }
            catch (Exception ex)
            {
                Console.WriteLine("初始化异常: " + ex.Message);
                LogReporter.ReportHandled("ImageOutput_Exception", "初始化电子照片预览页时发生未预期异常。", ex);
            }
            finally
            {
                Mouse.OverrideCursor = null;
                // The AI server check started at the top has run alongside everything above;
                // awaiting it here, with any exception swallowed, means updateAIOptions reads the
                // refreshed online state.
                try { await aiStateTask; } catch { }
                updateAIOptions();
            }
        }

        /// <summary>
        /// Builds the class list on the thread pool and binds it on the UI thread after the await
        /// returns.
        /// </summary>
        private async Task LoadClassComboBoxAsync(IEnumerable<Student> students)
        {
            var dataList = await Task.Run(() =>
            {
                HashSet<string> classNameHash = new HashSet<string>();
                List<ComboBoxItems> list = new List<ComboBoxItems>();
                // Entry 0 is the all-photos item, which is why a selection index of 0 means no
                // class filter everywhere else.
                list.Add(new ComboBoxItems { Name = "所有照片", ID = 0 }); // 第一项固定为“所有照片”
                int tmpI = 1;
                foreach (var student in students)
                {
                    // Only students with studentState true add a class, each name once in
                    // first-seen order; e.g. photographed students in classes A, B, A give 0 all,
                    // 1 A, 2 B. A class with no photographed student is never offered.
                    if (student.studentState && !classNameHash.Contains(student.className))
                    {
                        classNameHash.Add(student.className);
                        list.Add(new ComboBoxItems { Name = student.className, ID = tmpI++ }); // 添加班级选项
                    }
                }
                return list;
            });

            // The field is set before SelectedIndex so that onScopSelectChanged and the scope
            // helpers already see the new list when selection fires.
            comboboxClassItems = dataList;
            ClassScop.ItemsSource = dataList;
            ClassScop.DisplayMemberPath = "Name";
            ClassScop.SelectedValuePath = "ID";
            ClassScop.SelectedIndex = 0; // 默认选中第一项（所有照片）（系统会自动触发 SelectionChanged）
        }

        private async Task LoadPhotoPreviewInfoAsync(IEnumerable<Student> students)
        {
            // Runs the sample compression off the UI thread; the size labels are filled through
            // the dispatcher from inside it, after which updateImageBackColor repaints the
            // preview.
            await Task.Run(() => GeneratePhotoSizeInfoString(students.ToList()));
            updateImageBackColor();
        }

        /// <summary>
        /// 跑 PhotoSize ：后台执行，只挑一个示例图计算压缩和尺寸
        /// </summary>
        private string GeneratePhotoSizeInfoString(IList<Student> students)
        {
            // Guide mode derives the figures from config instead of compressing a real photo.
            if (GuideRuntime.IsGuideMode)
            {
                return GenerateGuidePhotoSizeInfoString();
            }
            // 轻量级：只调用了 getRandomStudentPhotoAdress 和图片压缩分析
            if (!window.isAIServerOnline || !window.isAiPreviewRuning)
            {
                // A sample is computed only while the AI server is offline or no AI preview is
                // running, and only once a preview photo address is known; otherwise "" is
                // returned and the labels keep their previous text.
                if (!string.IsNullOrEmpty(currentPreviewPhotoAddress))
                {
                    // Picks a new random student on every call, which also moves index.
                    string tmpPhotoAdress = getRandomStudentPhotoAdress(students);
                    if (!string.IsNullOrEmpty(tmpPhotoAdress))
                    {
                        return ProcessPhotoAndGetSizeStr(tmpPhotoAdress);
                    }
                }
            }
            return "";
        }

        private string GenerateGuidePhotoSizeInfoString()
        {
            // SizeUnit "1" means the stored width and height are millimetres; any other value is
            // handled as pixels.
            string sizeUnit = fo.getDataFromConfig("SizeUnit");
            double widthMm = ReadConfigDouble("photoWidth", 307);
            double heightMm = ReadConfigDouble("photoHeight", 378);
            int resolution = fo.getImageResolutionSetFromConfigfile();

            int widthPx;
            int heightPx;
            if (sizeUnit == "1")
            {
                // Millimetres to pixels via 25.4 mm per inch, truncated: 25.4 mm at 300 dpi gives
                // 300 px, and 30 mm gives 354 px from 354.33.
                widthPx = (int)(widthMm / 25.4 * resolution);
                heightPx = (int)(heightMm / 25.4 * resolution);
            }
            else
            {
                // Pixel values are rounded and converted back to millimetres for display, e.g. 300
                // px at 300 dpi gives 25.4 mm.
                widthPx = (int)Math.Round(widthMm);
                heightPx = (int)Math.Round(heightMm);
                widthMm = widthPx * 25.4 / resolution;
                heightMm = heightPx * 25.4 / resolution;
            }

            string widthMmText = FormatGuideMillimeter(widthMm);
            string heightMmText = FormatGuideMillimeter(heightMm);
            string maxSizeText = window.getPhotoMaxCompressSizeTextInfo();

            // Called from the thread pool through GeneratePhotoSizeInfoString, so label updates
            // are queued on the application dispatcher.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                // The labels and return text test SizeUnit "0" while the conversion above tests
                // "1", so a value that is neither is converted as pixels but shown with
                // millimetres first.
                if (sizeUnit == "0")
                {
                    if (LabelWidthPx != null) LabelWidthPx.Text = $"{widthPx} px";
                    if (LabelHeightPx != null) LabelHeightPx.Text = $"{heightPx} px";
                    if (LabelWidthMm != null) LabelWidthMm.Text = $"{widthMmText} mm";
                    if (LabelHeightMm != null) LabelHeightMm.Text = $"{heightMmText} mm";
                }
                else
                {
                    if (LabelWidthPx != null) LabelWidthPx.Text = $"{widthMmText} mm";
                    if (LabelHeightPx != null) LabelHeightPx.Text = $"{heightMmText} mm";
                    if (LabelWidthMm != null) LabelWidthMm.Text = $"{widthPx} px";
                    if (LabelHeightMm != null) LabelHeightMm.Text = $"{heightPx} px";
                }
            }));

            return sizeUnit == "0"
                ? $"尺寸: {widthPx} * {heightPx} 像素    大小: {maxSizeText}"
                : $"尺寸: {widthMmText} * {heightMmText} 毫米    大小: {maxSizeText}";
        }

        private double ReadConfigDouble(string key, double fallback)
        {
            double value;
            // Tries the invariant culture first so "25.5" parses on any machine, then the current
            // culture, and returns the fallback when the key is missing or unparsable.
            if (double.TryParse(fo.getDataFromConfig(key), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out value))
            {
                return value;
            }
            if (double.TryParse(fo.getDataFromConfig(key), out value))
            {
                return value;
            }
            return fallback;
        }

        private string FormatGuideMillimeter(double value)
        {
            // Values within 0.01 of a whole number print without decimals, e.g. 25.996 gives "26",
            // while 25.94 keeps up to two decimals as "25.94".
            return Math.Abs(value - Math.Round(value)) < 0.01 ? Math.Round(value).ToString("0", System.Globalization.CultureInfo.InvariantCulture) : value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// 处理抽出来的单张图片得到具体参数串
        /// </summary>
        private string ProcessPhotoAndGetSizeStr(string photoAdress)
        {
            // A missing source file yields an empty string and leaves the labels untouched.
            if (!File.Exists(photoAdress)) return "";

            // 计算压缩比会导致图片复制和计算磁盘大小
            string previewTempPath = AppDomain.CurrentDomain.BaseDirectory + "Custom\\preview.jpg";
            // The sample is written to Custom\preview.jpg under the application folder; the grade
            // returned is kept for the next sample.
            presetCompressGrade = copyFile.savePresetCompressImage(photoAdress, previewTempPath, presetCompressGrade, window.imageMaxSize);

            // Resolution and file size are read from the compressed copy, so the figures describe
            // that copy rather than the source photo.
            if (File.Exists(previewTempPath))
            {
                double[] tmp = fo.getImageResolution(previewTempPath);
                string sizeStr = fo.getFileSizeString(previewTempPath);
                
                string sizeUnit = fo.getDataFromConfig("SizeUnit");
                int widthPx = (int)tmp[0];
                int heightPx = (int)tmp[1];

                // Millimetre strings are computed before the dispatcher call so the queued lambda
                // only captures finished values.
                string widthMm = convertImageSizePixeltoMM(widthPx);
                string heightMm = convertImageSizePixeltoMM(heightPx);

                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (sizeUnit == "0")
                    {
                        if (LabelWidthPx != null) LabelWidthPx.Text = $"{widthPx} px";
                        if (LabelHeightPx != null) LabelHeightPx.Text = $"{heightPx} px";
                        if (LabelWidthMm != null) LabelWidthMm.Text = $"{widthMm} mm";
                        if (LabelHeightMm != null) LabelHeightMm.Text = $"{heightMm} mm";
                    }
                    else
                    {
                        if (LabelWidthPx != null) LabelWidthPx.Text = $"{widthMm} mm";
                        if (LabelHeightPx != null) LabelHeightPx.Text = $"{heightMm} mm";
                        if (LabelWidthMm != null) LabelWidthMm.Text = $"{widthPx} px";
                        if (LabelHeightMm != null) LabelHeightMm.Text = $"{heightPx} px";
                    }
                }));

                // Pixel mode prints the raw doubles; the other mode recomputes millimetres,
                // matching the label order set above.
                if (sizeUnit == "0")
                {
                    return "尺寸: " + tmp[0] + " * " + tmp[1] + " 像素    大小: " + sizeStr;
                }
                else
                {
                    return "尺寸: " + convertImageSizePixeltoMM(tmp[0]) + " * " + convertImageSizePixeltoMM(tmp[1]) + " 毫米    大小: " + sizeStr;
                }
            }
            return "";
        }

        /// <summary>
        /// async void, so callers such as showDetailsInfo carry on while this method awaits the
        /// sample and the license check.
        /// </summary>
        private async void updateDetailsInfo()
        {
            // Returns early when the named details elements are not available yet.
            if (DetailsPhotoSize == null) return;

            try
            {
                // A snapshot list is taken on the UI thread so the background sample never
                // enumerates window.students directly.
                var studentList = window.students.ToList();
                
                // 1. 跑 PhotoSize （使用线程池，耗时程序避开 UI 线程）
                DetailsPhotoSize.Text = await Task.Run(() => GeneratePhotoSizeInfoString(studentList));

                // 2. 执行其他轻量的 UI 读取
                DetailsScope.Text = getStudentsScope();
                // The photographed count respects class scope and studentState, while the total
                // counts every student in scope; e.g. a class of 40 with 35 photographed shows 35,
                // 5 and 40.
                int havePhotoedStudentsNumber = getHavePhotoedStudentsNumber(studentList);
                int totalStudents = getAllStudentsCount(studentList);
                DetailsPhotoed.Text = havePhotoedStudentsNumber.ToString() + "人";
                DetailsNoPhotoed.Text = (totalStudents - havePhotoedStudentsNumber).ToString() + "人";
                DetailsTotal.Text = totalStudents.ToString() + "人";
                
                Student tmpStudent = null;
                // index was last set by the random sampling above; the bounds check covers an
                // empty list or an unset index.
                if (index >= 0 && index < studentList.Count)
                {
                    tmpStudent = studentList[index];
                    // A zero-width space between every character gives the wrapping TextBlock a
                    // break opportunity anywhere inside a long name.
                    DetailsPhotoName.Text = string.Join("\u200B", (tmpStudent.DisplayNameMain ?? "").ToCharArray());
                }

                DetailsPhotoDpi.Text = fo.getImageResolutionSetFromConfigfile().ToString();

                // selectIndex 0 and the custom index 5 both keep the default text.
                String color = "原 色";
                switch (selectIndex)
                {
                    case 1: color = "红 色"; break;
                    case 2: color = "蓝 色"; break;
                    case 3: color = "淡 蓝"; break;
                    case 4: color = "白 色"; break;
                }
                DetailsPhotoBgColor.Text = color;

                // IdentityType 2 and above count as unlimited for basic export and show the AI
                // point balance instead of a daily figure.
                int id = window.licenseManager._currentProfile.IdentityType;
                int aiQuota = window.licenseManager._currentProfile.AiQuota;

                // 3. 身份/账户信息更新策略
                if (id >= 2)
                {
                    FreeLimitText.Text = "基础额度:";
                    DetailsPhotoLimit.Text = "无限制 ✨ 不限量导出";
                    DetailsPhotoLimit.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#059669"));

                    // 显示 AI 处理点数
                    AiQuotaLabelInfo.Visibility = Visibility.Visible;
                    AiQuotaValueInfo.Visibility = Visibility.Visible;
                    if (aiQuota > 0)
                    {
                        AiQuotaValueInfo.Text = $"{aiQuota} 点";
                        AiQuotaValueInfo.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#111827"));
                    }
                    else
                    {
                        AiQuotaValueInfo.Text = $"0 点（用于抠图/换背景）";
                        AiQuotaValueInfo.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#111827"));
                    }
                }
                else
                {
                    // For lower identities the pending export license check is awaited first, so
                    // the remaining quota shown reflects its result; any failure in it is ignored.
                    if (window.exportLicenseCheckTask != null)
                    {
                        try { await window.exportLicenseCheckTask; } catch { }
                    }
                    int remainingQuota = window.licenseManager._currentProfile.RemainingQuota;
                    FreeLimitText.Text = "基础额度:";
                    DetailsPhotoLimit.Text = $"{window.licenseManager.GetDisplayInfo(ProfileInfoType.IdentityName)} - 今日剩余: {remainingQuota}";
                    DetailsPhotoLimit.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#111827"));

                    AiQuotaLabelInfo.Visibility = Visibility.Collapsed;
                    AiQuotaValueInfo.Visibility = Visibility.Collapsed;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Update details error: " + ex.Message);
                LogReporter.ReportHandled("ImageOutput_Exception", "刷新电子照片详情信息时发生未预期异常。", ex);
            }
        }

        /// <summary>
        /// 获取并组装图像的详细信息描述文本
        /// </summary>
        public string showImageSize(IList<Student> students)
        {
            // Public wrapper that runs synchronously on the calling thread, sample compression
            // included.
            return GeneratePhotoSizeInfoString(students);
        }

        /// <summary>
        /// 获取照片输出尺寸设定
        /// </summary>
        private string getPhotoSettingSize()
        {
            // SizeUnit "0" labels the values as pixels, anything else as millimetres.
            String pixel = fo.getDataFromConfig("SizeUnit") == "0" ? "像素" : "毫米";
            // Convert.ToInt32 on a double rounds halves to even, e.g. "358.5" becomes 358 and
            // "359.5" becomes 360; a non-numeric value throws.
            string width = Convert.ToInt32(Convert.ToDouble(fo.getDataFromConfig("currentWidth"))).ToString();
            string height = Convert.ToInt32(Convert.ToDouble(fo.getDataFromConfig("currentHeight"))).ToString();
            PhotoSizeTitle.Text = "照片规格";
            string maxSize = window.getPhotoMaxCompressSizeTextInfo();
            // Combines size, the window's maximum file size text and the configured resolution
            // into one line.
            return "尺寸: " + width + " * " + height + pixel + "  大小: " + maxSize + "  分辨率：" + fo.getImageResolutionSetFromConfigfile().ToString();
        }

        /// <summary>
        /// 获取照片命名规则设定
        /// </summary>
        private string getPhotoSettingName()
        {
            try
            {
                // The naming template takes precedence: known templates map to fixed descriptions,
                // any other non-blank template is shown verbatim after a prefix, and an error
                // reading it falls through to the older format key.
                string template = RALNERA.ConfigManager.Settings.CustomNamingTemplate1;
                if (!string.IsNullOrWhiteSpace(template))
                {
                    if (template == "[照片名1/学籍号]" || template == "[自定义照片名1/学籍号]") return "按【自定义照片名1(或学籍号)】列命名";
                    if (template == "[照片名2/身份证号]" || template == "[自定义照片名2/身份证号]") return "按【自定义照片名2(或身份证号)】列命名";
                    if (template == "[姓名]+[照片名1/学籍号]") return "姓名+自定义照片名1(或学籍号)";
                    if (template == "[姓名]+[照片名2/身份证号]") return "姓名+自定义照片名2(或身份证号)";
                    if (template == "[学校标识码]_[班号]_[姓名]") return "学校标识码_班号_姓名";
                    return "高级自定义：" + template;
                }
            }
            catch { }

            // Refreshing appSettings makes the next read come from the config file on disk, so a
            // format saved elsewhere at run time is picked up.
            System.Configuration.ConfigurationManager.RefreshSection("appSettings");
            String temp = fo.getDataFromConfig("D_ImageNameFormat");
            // Only "0", "1" and "3" are recognised; any other value shows the same text as "0".
            switch (temp)
            {
                case "0": return "按【自定义照片名1(或学籍号)】列命名";
                case "1": return "按【自定义照片名2(或身份证号)】列命名";
                case "3": return "学校标识码_班号_姓名";
                default: return "按【自定义照片名1(或学籍号)】列命名";
            }
        }

        private void updatePrevieImage(string randomPhotoAdress)
        {
            try
            {
                // Both bitmaps are disposed once the image source is built; any load or conversion
                // failure is swallowed and the previous preview stays.
                using (var originalBitmap = LoadBitmapWithoutLocking(randomPhotoAdress))
                using (var compressedBitmap = fo.compressImage(originalBitmap, 1600, 1600))
                {
                    ImagePreview.Source = videoShow.BitmapToImageSource(compressedBitmap);
                    setPrevieImageToRightLocation(compressedBitmap);
                }
            }
            catch { }
        }

        /// <summary>
        /// Same flow for an in-memory bitmap, which stays owned by the caller and is not disposed
        /// here.
        /// </summary>
        private void updatePrevieImage(Bitmap prieveClipBitmap)
        {
            try
            {
                using (var compressedBitmap = fo.compressImage(prieveClipBitmap, 1600, 1600))
                {
                    ImagePreview.Source = videoShow.BitmapToImageSource(compressedBitmap);
                    setPrevieImageToRightLocation(prieveClipBitmap);
                }
            }
            catch { }
        }

        /// <summary>
        /// Fits the preview inside the container after reserving 100 px horizontally and 120 px
        /// vertically, keeping the configured photoWidth to photoHeight ratio rather than the
        /// bitmap's own.
        /// </summary>
        private void setPrevieImageToRightLocation(Bitmap bitmap)
        {
            double marginLeft = 60;
            double marginTop = 60;
            double width = ImagePreviewContainer.Width;
            double height = ImagePreviewContainer.Height;
            double widthTmp = width - marginLeft - 40;
            double heightTmp = height - marginTop - 60;

            double whRropo = 1;
            try
            {
                // A missing or non-numeric setting falls back to a square ratio.
                whRropo = double.Parse(fo.getDataFromConfig("photoWidth")) / double.Parse(fo.getDataFromConfig("photoHeight"));
            }
            catch { whRropo = 1; }
            
            // Example: a 520 by 600 container leaves 420 by 480, ratio 0.875; a 307 by 378
            // setting, ratio about 0.812, fixes height at 480 and width about 390, while a square
            // setting fixes width at 420 and height 420.
            if (whRropo > (widthTmp / heightTmp))
            {
                ImagePreview.Width = widthTmp;
                ImagePreview.Height = ImagePreview.Width / whRropo;
            }
            else
            {
                ImagePreview.Height = heightTmp;
                ImagePreview.Width = ImagePreview.Height * whRropo;
            }
            ImagePreview.Margin = new Thickness(0);
        }

        private string convertImageSizePixeltoMM(double pixelValue)
        {
            // Pixels to millimetres through the configured dpi: 600 px at 300 dpi gives 6,000,000
            // / 300 = 20000, then 25.4 × 20000 / 10000 = 50.8, printed rounded as "51".
            double mmValue = pixelValue * 10000 / fo.getImageResolutionSetFromConfigfile();
            mmValue = 25.4 * mmValue / 10000;
            return mmValue.ToString("0");
        }

        /// <summary>
        /// 随机获取一个有照片学生的照片地址
        /// </summary>
        private string getRandomStudentPhotoAdress(IList<Student> students)
        {
            // A null or empty list gives "" and leaves index unchanged.
            if (students == null || students.Count == 0) return "";
            string tmpPhotoAdress = "";
            Random ro = new Random();

            // Up to 50 random probes look for a photographed student whose file exists; each probe
            // overwrites index, so after a miss index rests on the last probed position.
            for (int i = 0; i < 50; i++)
            {
                index = ro.Next(0, students.Count);
                if (students[index].studentState)
                {
                    tmpPhotoAdress = GetStudentPhotoAddress(students[index]);
                    if (File.Exists(tmpPhotoAdress))
                    {
                        return tmpPhotoAdress;
                    }
                }
            }

            // If every probe misses, a linear scan returns the first photographed student with a
            // file and sets index to it; with none at all the result is "".
            foreach (var student in students)
            {
                if (student.studentState)
                {
                    tmpPhotoAdress = GetStudentPhotoAddress(student);
                    if (File.Exists(tmpPhotoAdress))
                    {
                        index = students.IndexOf(student);
                        return tmpPhotoAdress;
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Deterministic counterpart: the first non-null student in list order with studentState
        /// and an existing file, with index set to that position.
        /// </summary>
        private string GetFirstPhotoedStudentAddress(IList<Student> students)
        {
            if (students == null || students.Count == 0) return "";

            for (int i = 0; i < students.Count; i++)
            {
                Student student = students[i];
                if (student == null || !student.studentState) continue;

                string photoAddress = GetStudentPhotoAddress(student);
                if (File.Exists(photoAddress))
                {
                    index = i;
                    return photoAddress;
                }
            }

            return "";
        }

        /// <summary>
        /// Guide mode prefers the student's own photoPath when that file exists; otherwise the path
        /// comes from getPictureAdress with the shared crypto instance, and a non-existent path
        /// becomes "".
        /// </summary>
        private string GetStudentPhotoAddress(Student student)
        {
            if (student == null) return "";

            if (GuideRuntime.IsGuideMode && !string.IsNullOrWhiteSpace(student.photoPath) && File.Exists(student.photoPath))
            {
                return student.photoPath;
            }

            string photoAddress = fo.getPictureAdress(student, crypto);
            if (!File.Exists(photoAddress)) return "";

            return photoAddress;
        }

        /// <summary>
        /// Name of the selected scope entry, or "" before the class list exists.
        /// </summary>
        private string getStudentsScope()
        {
            if (comboboxClassItems == null || comboboxClassItems.Count == 0)
            {
                return "";
            }
            return comboboxClassItems[comboboxClassItemsSelectIndex].Name;
        }

        /// <summary>
        /// 获取有照片的学生数量
        /// </summary>
        public int getHavePhotoedStudentsNumber(List<Student> students)
        {
            int havePhotoedStudentsNumber = 0;
            // A null list counts as zero.
            for (int i = 0; students != null && i < students.Count; i++)
            {
                if (students[i].studentState && isStudentInOutputScope(students[i])) havePhotoedStudentsNumber++;
            }
            return havePhotoedStudentsNumber;
        }

        /// <summary>
        /// 根据基础额度状态记录本次导出的试用快照
        /// </summary>
        public void PrepareExportQuotaContext(int exportCount, int remainingQuota)
        {
            // Negative counts are clamped to zero before the snapshot is stored.
            TrialExportCountSnapshot = Math.Max(0, exportCount);
            if (isTryUser)
            {
                // Trial example: exporting 40 with 25 remaining stores 25, and a negative
                // remaining quota stores 0; onPhotoOutport passes int.MaxValue when no quota check
                // applies, which keeps the full count.
                int normalQuota = Math.Max(0, remainingQuota);
                TrialNormalQuotaCount = Math.Min(normalQuota, TrialExportCountSnapshot);
            }
            else
            {
                TrialNormalQuotaCount = TrialExportCountSnapshot;
            }
        }

        /// <summary>
        /// 清空本次试用快照
        /// </summary>
        public void ResetTrialExportContext()
        {
            TrialExportCountSnapshot = 0;
            TrialNormalQuotaCount = 0;
        }

        /// <summary>
        /// 根据导出序号判断本张是否需要试用水印
        /// </summary>
        public bool ShouldApplyTrialWatermark(int exportPhotoOrdinal)
        {
            // 试用模式下所有照片均需添加试用水印
            return isTryUser;
        }

        /// <summary>
        /// 计算已完成导出需扣除的额度：试用不扣，否则导出几张扣几点。
        /// </summary>
        public int GetQuotaUsageForCompletedExport(int completedExportCount)
        {
            // Zero or negative counts and trial exports deduct nothing; otherwise one point per
            // completed photo, e.g. 35 exported deducts 35.
            if (completedExportCount <= 0) return 0;
            if (isTryUser) return 0;

            return completedExportCount;
        }

        private void showPhotoSizeSetting(object sender, MouseButtonEventArgs e)
        {
            // Creates a VideoShow on demand when none was passed in, then opens the size dialog
            // modally over the main window.
            if (videoShow == null) videoShow = new VideoShow(window);
            new ImageSizeSet(videoShow, window, videoShow.displayLayerRadio)
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = window
            }.ShowDialog();
        }

        private void cuttingPhoto_Checked(object sender, RoutedEventArgs e)
        {
            // Crop decides which cache file updateImageBackColor reads, so the preview is
            // recomposed straight away.
            isCuttingPhoto = true;
            refreshAiPreview();
        }

        private void cuttingPhoto_Unchecked(object sender, RoutedEventArgs e)
        {
            isCuttingPhoto = false;
            refreshAiPreview();
        }

        private void refreshAiPreview()
        {
            updateImageBackColor();
        }

        private void clearPhoto_Checked(object sender, RoutedEventArgs e)
        {
            // Only stored; it counts as AI treatment in showDetailsInfo and onStep1B but does not
            // change the preview.
            isClearPhoto = true;
        }

        private void clearPhoto_Unchecked(object sender, RoutedEventArgs e)
        {
            isClearPhoto = false;
        }

        private void showPhotoNameSetting(object sender, MouseButtonEventArgs e)
        {
            new ImageNameSet(window)
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = window
            }.ShowDialog();
        }

        /// <summary>
        /// 统计本次需要处理的总数
        /// </summary>
        private int getAllStudentsCount(List<Student> students)
        {
            int count = 0;
            if (students != null)
            {
                // Scope 0 counts every student, photographed or not; otherwise students whose
                // className equals the selected entry's Name.
                if (comboboxClassItemsSelectIndex == 0)
                {
                    count = students.Count;
                }
                else
                {
                    string targetClass = comboboxClassItems[comboboxClassItemsSelectIndex].Name;
                    count = students.Count(s => s.className == targetClass);
                }
            }
            return count;
        }

        private async void onPhotoOutport(object sender, RoutedEventArgs e)
        {
            String savePhotosFolder;
            if (GuideRuntime.IsGuideMode)
            {
                // Guide mode resolves a fixed folder instead of prompting.
                savePhotosFolder = GuideRuntime.ResolveGuideSaveDirectory("photos");
            }
            else
            {
                Ookii.Dialogs.Wpf.VistaFolderBrowserDialog folderBrowserDialog = new Ookii.Dialogs.Wpf.VistaFolderBrowserDialog();
                // Cancelling the folder dialog ends the export before any state changes.
                if (folderBrowserDialog.ShowDialog() != true) return;

                savePhotosFolder = folderBrowserDialog.SelectedPath;
            }

            window.savePhotosFolder = savePhotosFolder;
            isPass360 = false;
            bool zipFlag = true;
            List<Student> students = window.students.ToList();

            // The needed count is the photographed students in the current class scope.
            int needProcessed = getHavePhotoedStudentsNumber(students);

            // 核心校验：如果基础额度是今日导出/日卡专业版(IdentityType <= 1)，且额度不足，阻止导出
            int idType = GuideRuntime.IsGuideMode ? 99 : window.licenseManager._currentProfile.IdentityType;
            int remainingQuotaCheck = int.MaxValue;
            if (!GuideRuntime.IsGuideMode && idType <= 1)
            {
                remainingQuotaCheck = window.licenseManager._currentProfile.RemainingQuota;
                // Only non-trial users with IdentityType 0 or 1 are blocked; e.g. 30 remaining and
                // 35 needed opens the details and purchase panel instead of exporting.
                if (!isTryUser && remainingQuotaCheck < needProcessed)
                {
                    showDetailsInfo(); // 显示详情与购买界面
                    return;
                }
            }
            // The snapshot is stored before CopyFile is created, since the dialog receives this
            // control.
            PrepareExportQuotaContext(needProcessed, remainingQuotaCheck);

            // A new local CopyFile window, separate from the copyFile field used for preview
            // compression.
            CopyFile copyFile = new CopyFile(this, window, fo, crypto, savePhotosFolder, zipFlag);
            copyFile.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            copyFile.Owner = window;
            copyFile.doCopyFile();
            copyFile.ShowDialog();

            // After the dialog closes, isPass360 decides the outcome: true shows Step3, false with
            // isPhotoCopyCompleted unset hides the result and print views, and otherwise the title
            // and warning ask the user to retry.
            if (isPass360)
            {
                TextPhotoPath.Text = savePhotosFolder;
                Step1.Visibility = Visibility.Hidden;
                Step2.Visibility = Visibility.Hidden;
                SKipPayButton.Visibility = Visibility.Hidden;
                Step3.Visibility = Visibility.Visible;
                // The displayed count and the deduction use the dialog's
                // CompletedExportPhotoCount, not the count computed before the export.
                int exportedCount = copyFile.CompletedExportPhotoCount;
                TextExportCount.Text = exportedCount + " 张照片已打包处理完毕。";

                int usageCount = GetQuotaUsageForCompletedExport(exportedCount);
                if (!GuideRuntime.IsGuideMode && usageCount > 0)
                {
                    // Quota is reduced only after the export has finished, and never in guide or
                    // trial mode.
                    await window.licenseManager.DecreaseQuotaAsync(usageCount);
                }

                if (GuideRuntime.IsGuideMode)
                {
                    window.SetGuideAutomationState("Ready:ExportPhoto;Folder=" + savePhotosFolder);
                }
            }
            else if (!window.isPhotoCopyCompleted)
            {
                window.ImageOutputResult.Visibility = Visibility.Hidden;
                window.PrintPhotoView.Visibility = Visibility.Hidden;
            }
            else
            {
                ImageOutputTitle.Text = "照片导出失败，请退出360后重试！";
                Warnning360.Visibility = Visibility.Visible;
            }
        }

        private void CompleteGuideExportDemo(string savePhotosFolder)
        {
            // Guide completion without the copy dialog: writes demo photos, then shows Step3 and
            // reports the folder through the automation state.
            Directory.CreateDirectory(savePhotosFolder);
            int exportedCount = CreateGuideDemoExportPhotos(savePhotosFolder);

            window.savePhotosFolder = savePhotosFolder;
            TextPhotoPath.Text = savePhotosFolder;
            ImageOutputTitle.Text = "导出成功";
            Step1.Visibility = Visibility.Hidden;
            Step1A.Visibility = Visibility.Hidden;
            Step2.Visibility = Visibility.Hidden;
            SKipPayButton.Visibility = Visibility.Hidden;
            PayResult.Visibility = Visibility.Hidden;
            Step3.Visibility = Visibility.Visible;
            TextExportCount.Text = exportedCount + " 张照片已打包处理完毕。";
            window.SetGuideAutomationState("Ready:ExportPhoto;Folder=" + savePhotosFolder);
        }

        public void ShowGuideTrialExportPaywall()
        {
            // No effect outside guide mode; otherwise shows Step2 with the purchase view and trial
            // button whatever the real quota is.
            if (!GuideRuntime.IsGuideMode) return;

            Step1.Visibility = Visibility.Hidden;
            Step1A.Visibility = Visibility.Hidden;
            Step1B.Visibility = Visibility.Hidden;
            Step2.Visibility = Visibility.Visible;
            Step3.Visibility = Visibility.Hidden;
            BtnBackHome.Visibility = Visibility.Visible;
            BuyPro.Visibility = Visibility.Visible;
            PayResult.Visibility = Visibility.Hidden;
            AiQuotaPanel.Visibility = Visibility.Collapsed;
            SKipPayButton.Visibility = Visibility.Visible;
            updateDetailsInfo();
            window.SetGuideAutomationState("Ready:ExportTrialPaywallDemo");
        }

        private int CreateGuideDemoExportPhotos(string savePhotosFolder)
        {
            if (window?.students == null) return 0;

            int exportedCount = 0;
            string photoRoot = Path.Combine(savePhotosFolder, "1. 照片");
            // The photo root is deleted first, so repeated demo exports replace earlier output
            // instead of adding to it.
            if (Directory.Exists(photoRoot))
            {
                Directory.Delete(photoRoot, true);
            }

            // Null entries and students without studentState are skipped; the counter numbers
            // photos across all classes, not per class.
            foreach (Student student in window.students.Where(s => s != null && s.studentState))
            {
                string className = SanitizeGuideExportName(string.IsNullOrWhiteSpace(student.className) ? "Guide Demo Class" : student.className);
                string classDir = Path.Combine(photoRoot, className);
                Directory.CreateDirectory(classDir);

                // e.g. the third exported student with no name or photo name becomes "Demo Student
                // 003+DEMO003.jpg" inside its class folder.
                string fileName = BuildGuideDemoPhotoName(student, exportedCount + 1);
                string destinationPath = Path.Combine(classDir, fileName + ".jpg");
                SaveGuideProcessedExportPhoto(student, destinationPath, exportedCount);
                exportedCount++;
            }

            return exportedCount;
        }

        private void SaveGuideProcessedExportPhoto(Student student, string targetPath, int studentIndex)
        {
            // The source falls back in order: the student's own photo, the demo photo for this
            // index (transparent variant when a colour is chosen), then the shared demo photo.
            string sourcePhotoPath = student != null && !string.IsNullOrWhiteSpace(student.photoPath) && File.Exists(student.photoPath)
                ? student.photoPath
                : "";

            if (string.IsNullOrWhiteSpace(sourcePhotoPath) || !File.Exists(sourcePhotoPath))
            {
                sourcePhotoPath = selectIndex > 0
                    ? GuideRuntime.GetDemoPhotoPathForStudentIndex(studentIndex, true)
                    : GuideRuntime.GetDemoPhotoPathForStudentIndex(studentIndex, false);
            }

            if (string.IsNullOrWhiteSpace(sourcePhotoPath) || !File.Exists(sourcePhotoPath))
            {
                sourcePhotoPath = selectIndex > 0 && File.Exists(GuideRuntime.DemoTransparentPhotoPath)
                    ? GuideRuntime.DemoTransparentPhotoPath
                    : GuideRuntime.DemoPhotoPath;
            }

            // 选择了换底色时，使用透明照片进行背景替换
            if (selectIndex > 0)
            {
                // With a colour chosen, a cached or newly created transparent foreground replaces
                // the source so the colour shows through; failing that, the shared transparent
                // demo photo is used.
                string transparentSourcePath = GetGuideTransparentPhotoForSource(sourcePhotoPath, studentIndex);
                if (!string.IsNullOrWhiteSpace(transparentSourcePath) && File.Exists(transparentSourcePath))
                {
                    sourcePhotoPath = transparentSourcePath;
                }
                else if (File.Exists(GuideRuntime.DemoTransparentPhotoPath))
                {
                    sourcePhotoPath = GuideRuntime.DemoTransparentPhotoPath;
                }
            }

            string tempDir = GuideRuntime.GetRuntimePath("temp");
            Directory.CreateDirectory(tempDir);
            // A unique temp name keeps repeated runs from colliding; the finally block deletes the
            // file.
            string colorPhotoPath = Path.Combine(tempDir, "guide-export-" + Guid.NewGuid().ToString("N") + ".jpg");
            using (var bitmap = LoadBitmapWithoutLocking(sourcePhotoPath))
            {
                // Composition uses the color field, i.e. whatever the preview last selected.
                if (selectIndex > 0)
                {
                    using (var processedBitmap = getPhotoWithBackGround(bitmap, color))
                    {
                        fo.savePicture(colorPhotoPath, processedBitmap);
                    }
                }
                else
                {
                    fo.savePicture(colorPhotoPath, bitmap);
                }
            }

            try
            {
                // The target size comes from window.imageMaxSize, or 50 when that is unset or not
                // positive.
                int targetKb = window != null && window.imageMaxSize > 0 ? window.imageMaxSize : 50;
                var copyFileProcessor = new RALNERA.CopyFile();
                copyFileProcessor.savePresetCompressImage(colorPhotoPath, targetPath, 100, targetKb);
                // If compression left no file, the uncompressed composite is copied instead so
                // every student still gets an output.
                if (!File.Exists(targetPath))
                {
                    File.Copy(colorPhotoPath, targetPath, true);
                }
            }
            finally
            {
                try
                {
                    if (File.Exists(colorPhotoPath)) File.Delete(colorPhotoPath);
                }
                catch { }
            }
        }

        private static string BuildGuideDemoPhotoName(Student student, int index)
        {
            // Blank names get a three-digit numbered placeholder taken from the export counter.
            string studentName = string.IsNullOrWhiteSpace(student.studentName) ? "Demo Student " + index.ToString("D3") : student.studentName;
            string photoName = string.IsNullOrWhiteSpace(student.photoName) ? "DEMO" + index.ToString("D3") : student.photoName;
            return SanitizeGuideExportName(studentName + "+" + photoName);
        }

        private static string SanitizeGuideExportName(string value)
        {
            // Whitespace-only input becomes "GuideDemo"; every invalid file-name character becomes
            // '_', e.g. "3/1" gives "3_1".
            string result = string.IsNullOrWhiteSpace(value) ? "GuideDemo" : value.Trim();
            foreach (char invalidChar in Path.GetInvalidFileNameChars())
            {
                result = result.Replace(invalidChar, '_');
            }
            return result;
        }

        private void OpenFolder_Click(object sender, RoutedEventArgs e)
        {
            // Guide mode only reports the action and never opens Explorer.
            if (GuideRuntime.IsGuideMode)
            {
                window.SetGuideAutomationState("Ready:OpenExportFolderDemo;NoExplorer=true");
                return;
            }
            window.menuOutputPhotoFolder(sender, e);
        }

        private void onBackHome(object sender, RoutedEventArgs e)
        {
            // Returns to the main view and resets the panels to the Step1 and Step1A starting
            // state.
            Step1.Visibility = Visibility.Visible;
            Step1A.Visibility = Visibility.Visible;
            Step1B.Visibility = Visibility.Hidden;
            Step2.Visibility = Visibility.Hidden;
            Step3.Visibility = Visibility.Hidden;
            window.OutputPhotoView.Visibility = Visibility.Hidden;
            window.MainView.Visibility = Visibility.Visible;
            window.PrintPhotoView.Visibility = Visibility.Hidden;
            window.OrdersView.Visibility = Visibility.Hidden;
            PayResult.Visibility = Visibility.Hidden;
        }

        private void onBackStep1A(object sender, RoutedEventArgs e)
        {
            // Back from the colour options to the scope and naming settings.
            Step1A.Visibility = Visibility.Visible;
            Step1B.Visibility = Visibility.Hidden;
        }

        private void onBackImageOutput(object sender, RoutedEventArgs e)
        {
            // Closes Step2 and Step3 and shows the preview again without leaving the export view.
            Step1.Visibility = Visibility.Visible;
            Step2.Visibility = Visibility.Hidden;
            Step3.Visibility = Visibility.Hidden;
            window.OutputPhotoView.Visibility = Visibility.Visible;
            window.MainView.Visibility = Visibility.Visible;
            window.PrintPhotoView.Visibility = Visibility.Hidden;
            window.OrdersView.Visibility = Visibility.Hidden;
            PayResult.Visibility = Visibility.Hidden;
        }

        private void onActivePro(object sender, RoutedEventArgs e)
        {
            // Passes the plan chosen in the purchase tabs, userType and day-pass tier, to the
            // Active dialog; after it closes, showDetailsInfo re-reads the profile so the panels
            // reflect any change.
            Active activeWindow = new Active(window) { userType = this.userType };
            activeWindow.dayPassSubTier = this.dayPassSubTier;
            activeWindow.updatePayInfo();
            activeWindow.PaySNTips.Visibility = Visibility.Hidden;
            activeWindow.PaySNInfo.Visibility = Visibility.Visible;
            activeWindow.PayResultInfo.Visibility = Visibility.Hidden;
            activeWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            activeWindow.Owner = window;
            activeWindow.ShowDialog();
            showDetailsInfo();
        }

        private void showSelectSize(int selectIndex)
        {
            // Positions 0 to 5 must match the grid order in onPhotoBackgroundSelect and the colour
            // indices in getCurrentBackgourndColor; an index outside 0 to 5 throws.
            List<Border> borders = new List<Border> { OriginalBorder1, RedColorBorder1, BlueColorBorder1, LightBlueColorBorder1, WhiteColorBorder1, OtherColorBorder1 };
            List<Image> images = new List<Image> { OriginalState, RedColorState, BlueColorState, LightBlueColorState, WhiteColorState, OtherColorState };
            for (int i = 0; i < borders.Count; i++)
            {
                // All six tiles are reset before the chosen one gets the highlight border and its
                // tick.
                borders[i].Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFECECEC"));
                borders[i].BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFECECEC"));
                images[i].Visibility = Visibility.Hidden;
            }
            borders[selectIndex].Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFFFFFFF"));
            borders[selectIndex].BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF269FAD"));
            images[selectIndex].Visibility = Visibility.Visible;
        }

        private void onPhotoBackgroundSelect(object sender, MouseButtonEventArgs e)
        {
            List<Grid> grids = new List<Grid> { OriginalColor, RedColor, BlueColor, LightBlueColor, WhiteColor, OhterColor };
            // The clicked Grid's position in the list is the colour index; a sender not in the
            // list is ignored.
            int tempSelectIndex = grids.IndexOf(sender as Grid);

            if (tempSelectIndex < 0) return;

            // Any colour other than the original needs AI: if consent is refused or the server is
            // offline, the selection falls back to the original colour and its preview.
            if (tempSelectIndex > 0 && !EnsureAiPreviewAllowed())
            {
                selectIndex = 0;
                showSelectSize(selectIndex);
                HideAiCropOptions();
                updateImageBackColor();
                return;
            }

            selectIndex = tempSelectIndex;
            showSelectSize(selectIndex);
            // Unchecking the crop toggle raises its Unchecked handler, which clears isCuttingPhoto
            // and refreshes the preview.
            if (selectIndex == 0)
            {
                HideAiCropOptions();
                if (isCuttingPhoto)
                {
                    CropToggleButton.IsChecked = false;
                }
            }
            else
            {
                ShowAiCropOptions();
                // Guide mode turns crop on automatically, which also fires its Checked handler.
                if (GuideRuntime.IsGuideMode && CropToggleButton != null && !CropToggleButton.IsChecked.GetValueOrDefault())
                {
                    CropToggleButton.IsChecked = true;
                }
                // May submit an AI preview request before the preview is repainted below.
                StartAiPreviewIfNeeded();
            }
            updateImageBackColor();
        }

        private void HideAiCropOptions()
        {
            CropSection.Visibility = Visibility.Hidden;
            CropSectionBorder.Visibility = Visibility.Hidden;
            CropTipsText.Visibility = Visibility.Hidden;
        }

        private void ShowAiCropOptions()
        {
            CropSection.Visibility = Visibility.Visible;
            CropSectionBorder.Visibility = Visibility.Visible;
            CropTipsText.Visibility = Visibility.Visible;
        }

        private bool EnsureAiPreviewAllowed()
        {
            // Order matters: network consent is asked before the online state is checked, and an
            // offline server also hides the AI options through updateAIOptions before the message
            // appears.
            if (GuideRuntime.IsGuideMode)
            {
                return true;
            }

            if (!window.EnsureAiNetworkConsent())
            {
                return false;
            }

            if (!window.isAIServerOnline)
            {
                updateAIOptions();
                MsgBox.Show("AI 服务器暂时不可用，请检查网络后稍后再试。当前仍可选择原色照片导出。", "AI 服务器不可用", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return false;
            }

            return true;
        }

        private void StartAiPreviewIfNeeded()
        {
            // Nothing is submitted for the original colour, while offline, while a preview job is
            // already running, or when ai is null.
            if (selectIndex <= 0 || !window.isAIServerOnline || window.isAiPreviewRuning || ai == null) return;

            // 客户端已有有效缓存时不重复提交
            bool hasCorrectlyCachedAi = File.Exists(fo.getClipCachAdress()) && File.Exists(fo.getClipCachCropAdress());
            // A preview already marked clipped with both cache files present is reused.
            if (window.isHavePreviewCliped && hasCorrectlyCachedAi) return;

            if (window.students == null || window.students.Count == 0) return;

            // The loading overlay is shown before the request; updateImageBackColor hides it once
            // a clipped preview exists.
            LoadingClip.Visibility = Visibility.Visible;
            ai.doAiPrivewWork();
        }

        /// <summary>
        /// async void; a custom colour overrides the indexed one, which is how the hex box keeps
        /// its value instead of having getCurrentBackgourndColor reset it.
        /// </summary>
        public async void updateImageBackColor(System.Drawing.Color? customColor = null)
        {
            if (selectIndex > 0)
            {
                // With crop on, the crop cache path is used; an empty crop path falls back to the
                // full cache path.
                string processedPath = isCuttingPhoto ? fo.getClipCachCropAdress() : fo.getClipCachAdress();
                if (string.IsNullOrEmpty(processedPath)) processedPath = fo.getClipCachAdress();
                // An existing cache file is enough to mark the preview as clipped, so a file
                // written elsewhere is picked up here.
                if (!window.isHavePreviewCliped && !string.IsNullOrEmpty(processedPath) && File.Exists(processedPath))
                {
                    window.isHavePreviewCliped = true;
                }

                // Without a clipped image the original photo is shown, and the overlay follows
                // whether an AI preview is still running.
                if (!window.isHavePreviewCliped)
                {
                    LoadingClip.Visibility = window.isAiPreviewRuning ? Visibility.Visible : Visibility.Hidden;
                    if (!string.IsNullOrEmpty(currentPreviewPhotoAddress)) updatePrevieImage(currentPreviewPhotoAddress);
                    return;
                }

                LoadingClip.Visibility = Visibility.Hidden;

                // Index 5 without a custom colour resets to its starting colour and shows the hex
                // editor.
                if (customColor.HasValue) color = customColor.Value;
                else color = getCurrentBackgourndColor(selectIndex);

                if (!string.IsNullOrEmpty(processedPath) && File.Exists(processedPath))
                {
                    // Copies to locals so the background task is unaffected if the fields change
                    // while it runs.
                    string localPath = processedPath;
                    System.Drawing.Color bgColor = color;
                    try
                    {
                        // 使用线程池做后台合成和压缩，并使用无锁图片加载方法
                        BitmapImage finalImage = await Task.Run(() =>
                        {
                            using (var originalBitmap = LoadBitmapWithoutLocking(localPath))
                            using (var compressedOriginalBitmap = fo.compressImage(originalBitmap, 1600, 1600))
                            {
                                // 执行背景颜色图片合成
                                using (Bitmap processedBitmap = getPhotoWithBackGround(compressedOriginalBitmap, bgColor))
                                {
                                    var source = videoShow.BitmapToImageSource(processedBitmap);
                                    // A frozen BitmapImage can be used on the UI thread even though it
                                    // was created on the thread pool.
                                    if (source.CanFreeze) source.Freeze();
                                    return source;
                                }
                            }
                        });

                        // Failures while loading or composing leave the previous preview in place.
                        ImagePreview.Source = finalImage;
                    }
                    catch { }
                }
            }
            else
            {
                // Original colour: the stored preview photo is shown, or a random photographed
                // student is picked first when none is stored.
                LoadingClip.Visibility = Visibility.Hidden;
                if (!string.IsNullOrEmpty(currentPreviewPhotoAddress))
                {
                    updatePrevieImage(currentPreviewPhotoAddress);
                }
                else if (window.students != null && window.students.Count > 0)
                {
                    currentPreviewPhotoAddress = getRandomStudentPhotoAdress(window.students.ToList());
                    updatePrevieImage(currentPreviewPhotoAddress);
                }
            }
        }

        private void PrepareGuidePreviewCache()
        {
            // Does nothing outside guide mode.
            if (!GuideRuntime.IsGuideMode)
            {
                return;
            }

            string sourcePath = "";
            if (string.IsNullOrWhiteSpace(currentPreviewPhotoAddress) && window?.students != null)
            {
                currentPreviewPhotoAddress = GetFirstPhotoedStudentAddress(window.students.ToList());
            }

            // The source falls back from a transparent version of the current preview photo, to
            // the demo transparent photo for index, to the shared one; if none exists the cache is
            // left untouched.
            if (!string.IsNullOrWhiteSpace(currentPreviewPhotoAddress) && File.Exists(currentPreviewPhotoAddress))
            {
                sourcePath = GetGuideTransparentPhotoForSource(currentPreviewPhotoAddress, index);
            }

            if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
            {
                // 尝试寻找对应当前预览学生的透明图
                sourcePath = GuideRuntime.GetDemoPhotoPathForStudentIndex(index, true);
            }

            if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
            {
                sourcePath = GuideRuntime.DemoTransparentPhotoPath;
            }

            if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
            {
                return;
            }

            try
            {
                using (var bitmap = LoadBitmapWithoutLocking(sourcePath))
                {
                    // The same bitmap goes to both cache files, so the preview works whether crop
                    // is on or off.
                    fo.saveClipCash(bitmap);
                    fo.saveClipCashCrop(bitmap);
                }
                window.isHavePreviewCliped = true;

                LoadingClip.Visibility = Visibility.Hidden;
            }
            catch
            {
                // Any failure leaves the preview marked as not clipped, so the normal AI path
                // applies.
                window.isHavePreviewCliped = false;
            }
        }

        private string GetGuideTransparentPhotoForSource(string sourcePhotoPath, int studentIndex)
        {
            // Returns "" unless in guide mode with an existing source file.
            if (!GuideRuntime.IsGuideMode || string.IsNullOrWhiteSpace(sourcePhotoPath) || !File.Exists(sourcePhotoPath))
            {
                return "";
            }

            try
            {
                // The cache name mixes the file name with its UTC last write ticks, so an edited
                // source gets a new PNG; the student part is the absolute index plus one in two
                // digits, e.g. 0 gives "student-01" and -1 gives "student-02".
                string safeFileName = SanitizeGuideExportName(Path.GetFileNameWithoutExtension(sourcePhotoPath) + "-" + File.GetLastWriteTimeUtc(sourcePhotoPath).Ticks.ToString()) + ".png";
                string cachePath = GuideRuntime.GetRuntimePath("ai-cache", "student-" + (Math.Abs(studentIndex) + 1).ToString("D2") + "-" + safeFileName);
                // An existing cache file is returned without regenerating; a failed creation or
                // any exception returns "".
                if (File.Exists(cachePath))
                {
                    return cachePath;
                }
                return GuideRuntime.TryCreateTransparentForegroundFromPhoto(sourcePhotoPath, cachePath) ? cachePath : "";
            }
            catch
            {
                return "";
            }
        }

        // 不锁定文件的图片加载器
        private Bitmap LoadBitmapWithoutLocking(string path)
        {
            // FileShare.ReadWrite lets other writers keep the file open, and the bytes are copied
            // into memory so the file is released on return.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // The MemoryStream is left open because a GDI+ Bitmap needs its source stream for
                // as long as the bitmap is used.
                MemoryStream ms = new MemoryStream();
                fs.CopyTo(ms);
                ms.Position = 0;
                return new Bitmap(ms);
            }
        }

        /// <summary>
        /// Sets and returns the color field for indices 1 to 5; 0 or any other value returns the
        /// field unchanged.
        /// </summary>
        public System.Drawing.Color getCurrentBackgourndColor(int selectIndex)
        {
            // Both visibility changes are queued on the editor's dispatcher, so the hide runs
            // before the show for index 5.
            ColorEditForOther.Dispatcher.BeginInvoke(new Action(() =>
            {
                ColorEditForOther.Visibility = Visibility.Hidden;
            }));
            if (selectIndex == 1) color = System.Drawing.Color.FromArgb(210, 30, 30);
            else if (selectIndex == 2) color = System.Drawing.Color.FromArgb(67, 142, 219);
            else if (selectIndex == 3) color = System.Drawing.Color.FromArgb(180, 220, 240);
            else if (selectIndex == 4) color = System.Drawing.Color.FromArgb(255, 255, 255);
            else if (selectIndex == 5)
            {
                color = System.Drawing.Color.FromArgb(168, 168, 168);
                ColorEditForOther.Dispatcher.BeginInvoke(new Action(() =>
                {
                    ColorEditForOther.Visibility = Visibility.Visible;
                    ColorEditForOther.IsEnabled = true;
                    ColorEditForOther.Focus();
                }));
            }
            return color;
        }

        public System.Drawing.Bitmap getPhotoWithBackGround(System.Drawing.Bitmap bitmap, System.Drawing.Color color)
        {
            // New bitmap of the same size and DPI, owned by the caller.
            Bitmap normalBitmap = new Bitmap(bitmap.Width, bitmap.Height);
            normalBitmap.SetResolution(bitmap.HorizontalResolution, bitmap.VerticalResolution);
            using (Graphics graphics = Graphics.FromImage(normalBitmap))
            {
                graphics.CompositingQuality = CompositingQuality.HighQuality;
                graphics.SmoothingMode = SmoothingMode.HighQuality;
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                // Filling with the colour first and drawing the photo on top means only
                // transparent or partly transparent pixels show it; a transparent corner on a blue
                // choice ends up blue while opaque pixels stay as they are.
                graphics.Clear(color);
                // DrawImageUnscaled draws at the source's physical size; since the DPI was copied,
                // that lines up pixel for pixel.
                graphics.DrawImageUnscaled(bitmap, 0, 0);
            }
            return normalBitmap;
        }

        private void ColorValueTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Accepts one hexadecimal character per input and stops typing once six characters are
            // present.
            Regex regex = new Regex("^[a-fA-F0-9]$");
            if (sender is TextBox textBox)
            {
                if (textBox.Text.Length >= 6 || !regex.IsMatch(e.Text)) e.Handled = true;
            }
        }

        private void ColorValueTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Only the custom option, index 5, reacts to the box.
            if (selectIndex == 5)
            {
                if (!(sender is TextBox textBox)) return;
                string text = textBox.Text;
                // Acts only on a complete six-digit hex value, which becomes the colour, is passed
                // on as customColor so it is not reset, and tints the '#' swatch.
                if (text.Length == 6 && Regex.IsMatch(text, "^[0-9a-fA-F]{6}$"))
                {
                    try {
                        color = ColorTranslator.FromHtml("#" + text);
                        updateImageBackColor(color);
                        System.Windows.Media.Color winColor = System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B);
                        ColorPrefixSymbol.Background = new System.Windows.Media.SolidColorBrush(winColor);
                    }
                    catch { }
                }
            }
        }

        private void onStep1A(object sender, RoutedEventArgs e)
        {
            // Moving on from here always leaves trial mode and clears the trial snapshot.
            isTryUser = false;
            ResetTrialExportContext();
            if (!isSkipStep1B)
            {
                Step1A.Visibility = Visibility.Hidden;
                Step1B.Visibility = Visibility.Visible;
            }
            else
            {
                showDetailsInfo();
            }
        }

        public async void showDetailsInfo()
        {
            // Read before Step2 is shown, so warning popups appear only when arriving from another
            // panel, not on refreshes after purchase dialogs or the skip-AI button.
            bool fromStep2Back = (this.Step2.Visibility == Visibility.Visible);

            Step1.Visibility = Visibility.Hidden;
            Step2.Visibility = Visibility.Visible;
            Step3.Visibility = Visibility.Hidden;
            BtnBackHome.Visibility = Visibility.Visible;

            BuyPro.Visibility = Visibility.Hidden;
            PayResult.Visibility = Visibility.Hidden;
            SKipPayButton.Visibility = Visibility.Hidden;
            // Started without awaiting; the details text fills in while the checks below run.
            updateDetailsInfo();

            bool isQuotaInsufficient = false;
            int needProcessed = 0;
            int remainingQuota = int.MaxValue;
            // Basic-quota shortage applies only to non-trial IdentityType 0 or 1; e.g. 20
            // remaining and 26 photographed in scope is a shortage of 6.
            if (!isTryUser && window.licenseManager._currentProfile.IdentityType <= 1)
            {
                needProcessed = getHavePhotoedStudentsNumber(window.students.ToList());
                remainingQuota = window.licenseManager._currentProfile.RemainingQuota;
                isQuotaInsufficient = remainingQuota < needProcessed;
            }

            bool isAiQuotaInsufficient = false;
            // Any colour, clear or crop option counts as AI treatment, needing one point per
            // photographed student in scope.
            bool usesAiTreatment = selectIndex > 0 || isClearPhoto || isCuttingPhoto;
            int aiNeeded = 0;
            int aiRemaining = 0;
            if (usesAiTreatment)
            {
                aiNeeded = getHavePhotoedStudentsNumber(window.students.ToList());
                aiRemaining = window.licenseManager.CheckAiQuota();
                // Identities above 0 see their AI balance, coloured by whether it covers the need.
                if (window.licenseManager._currentProfile.IdentityType > 0)
                {
                    AiQuotaLabelInfo.Visibility = Visibility.Visible;
                    AiQuotaValueInfo.Visibility = Visibility.Visible;
                    if (aiRemaining >= aiNeeded)
                    {
                        AiQuotaValueInfo.Text = $"充足 (剩余 {aiRemaining} 点，本次需 {aiNeeded} 点)";
                        AiQuotaValueInfo.Foreground = new SolidColorBrush(Color.FromRgb(5, 150, 105));
                    }
                    else
                    {
                        AiQuotaValueInfo.Text = $"不足 (剩余 {aiRemaining}，本次需 {aiNeeded} 点)";
                        AiQuotaValueInfo.Foreground = new SolidColorBrush(Color.FromRgb(220, 38, 38));
                    }
                }
                else
                {
                    AiQuotaLabelInfo.Visibility = Visibility.Collapsed;
                    AiQuotaValueInfo.Visibility = Visibility.Collapsed;
                }
                // On an AI shortage identity 0 is routed to the purchase view as a basic shortage,
                // while other identities get the AI panel and any basic shortage is dropped; e.g.
                // identity 1 short on both sees only the AI panel.
                if (aiRemaining < aiNeeded)
                {
                    if (window.licenseManager._currentProfile.IdentityType == 0)
                    {
                        isQuotaInsufficient = true;
                    }
                    else
                    {
                        isAiQuotaInsufficient = true;
                        isQuotaInsufficient = false;
                    }
                }
            }
            else
            {
                AiQuotaLabelInfo.Visibility = Visibility.Collapsed;
                AiQuotaValueInfo.Visibility = Visibility.Collapsed;
            }
            // Panels are chosen by priority: AI panel first, then purchase view with trial button,
            // then the ready-to-export panel.
            AiQuotaPanel.Visibility = Visibility.Collapsed;
            if (isAiQuotaInsufficient)
            {
                BuyPro.Visibility = Visibility.Hidden;
                PayResult.Visibility = Visibility.Hidden;
                AiQuotaPanel.Visibility = Visibility.Visible;
                SKipPayButton.Visibility = Visibility.Hidden;
                BuildAiQuotaPanelContent(aiNeeded, aiRemaining);
                if (!fromStep2Back)
                {
                    // e.g. 26 needed and 20 remaining reports a difference of 6.
                    int diff = aiNeeded - aiRemaining;
                    string msg = $"本次需要处理：{aiNeeded} 名学生\n" +
                                 $"需消耗 AI 额度：{aiNeeded} 点\n" +
                                 $"当前剩余额度：{aiRemaining} 点\n" +
                                 $"差额：{diff} 点";
                    List<MsgButton> btns = new List<MsgButton> { new MsgButton("知道了", System.Windows.MessageBoxResult.OK, BtnStyle.Primary) };
                    MsgBox.ShowCustom(msg, "AI 算力不足", MsgIcon.Warning, btns);
                }
            }
            else if (isQuotaInsufficient)
            {
                BuyPro.Visibility = Visibility.Visible;
                PayResult.Visibility = Visibility.Hidden;
                SKipPayButton.Visibility = Visibility.Visible;

                if (!fromStep2Back)
                {
                    int diff = needProcessed - remainingQuota;
                    string msg = $"本次需要处理：{needProcessed} 名学生\n" +
                                 $"需消耗额度：{needProcessed} 点\n" +
                                 $"当前剩余额度：{remainingQuota} 点\n" +
                                 $"差额：{diff} 点";
                    List<MsgButton> btns = new List<MsgButton> { new MsgButton("知道了", System.Windows.MessageBoxResult.OK, BtnStyle.Primary) };
                    MsgBox.ShowCustom(msg, "额度不足", MsgIcon.Warning, btns);
                }
            }
            else
            {
                BuyPro.Visibility = Visibility.Hidden;
                PayResult.Visibility = Visibility.Visible;
                SKipPayButton.Visibility = Visibility.Hidden;
            }
        }

        private void BuildAiQuotaPanelContent(int aiNeeded, int aiRemaining)
        {
            // Rebuilt on every call; clearing the children also drops hover handlers attached to
            // earlier buttons.
            int identity = window.licenseManager._currentProfile.IdentityType;
            AiQuotaButtons.Children.Clear();
            AiHighlightCard.Visibility = Visibility.Collapsed;

            switch (identity)
            {
                // Identity 1 offers upgrading (type 2) or another day pass (type 1); hovering the
                // second button swaps the highlight text and leaving restores it.
                case 1:
                    AiQuotaTitle.Text = "处理额度已达上限";
                    AiQuotaSubtitle.Text = "您的处理点数已耗尽，请选择补充方案以继续";
                    AiHighlightCard.Visibility = Visibility.Visible;
                    AiHighlightNumber.Text = "+5,000 点";
                    AiHighlightLine1.Text = "升级永久专业版，包含基础不限量导出";
                    AiHighlightLine2.Text = "彻底告别点数焦虑";
                    AddAiActionButton("升级永久专业版", 2, true);
                    AddAiActionButton("或仅补充 300 点（日卡）", 1, false);
                    if (AiQuotaButtons.Children.Count >= 2 && AiQuotaButtons.Children[1] is Button tmpBtnDay)
                    {
                        tmpBtnDay.MouseEnter += (s, ev) =>
                        {
                            AiHighlightNumber.Text = "+300 点";
                            AiHighlightLine1.Text = "续费 1 天专业版，立即恢复处理";
                            AiHighlightLine2.Text = "按需购买，灵活不浪费";
                        };
                        tmpBtnDay.MouseLeave += (s, ev) =>
                        {
                            AiHighlightNumber.Text = "+5,000 点";
                            AiHighlightLine1.Text = "升级永久专业版，包含基础不限量导出";
                            AiHighlightLine2.Text = "彻底告别点数焦虑";
                        };
                    }
                    AiFooterPanel.Visibility = Visibility.Visible;
                    AiQuotaTip.Text = "日卡可叠加购买：额度和时间均累加，不浪费";
                    break;
                // Identities 2 and 3 offer an AI pack (-2) or skipping AI (-1), with the same
                // hover swap on the second button.
                case 2:
                    AiQuotaTitle.Text = "AI 算力不足";
                    AiQuotaSubtitle.Text = "专业版专属的 AI 智能处理功能，需要补充云端算力";
                    AiHighlightCard.Visibility = Visibility.Visible;
                    AiHighlightNumber.Text = "+1,500 点";
                    AiHighlightLine1.Text = "¥99 即可补充，即买即用";
                    AiHighlightLine2.Text = "点数永久有效，用完再买不浪费";
                    AddAiActionButton("购买 AI 算力包", -2, true);
                    AddAiActionButton("跳过 AI 效果，仅基础导出", -1, false);
                    if (AiQuotaButtons.Children.Count >= 2 && AiQuotaButtons.Children[1] is Button tmpBtnPro)
                    {
                        tmpBtnPro.MouseEnter += (s, ev) =>
                        {
                            AiHighlightNumber.Text = "基础处理模式";
                            AiHighlightLine1.Text = "仅跳过 AI 抠图换底环节";
                            AiHighlightLine2.Text = "照片尺寸、分辨率、命名等基础处理照常执行";
                        };
                        tmpBtnPro.MouseLeave += (s, ev) =>
                        {
                            AiHighlightNumber.Text = "+1,500 点";
                            AiHighlightLine1.Text = "¥99 即可补充，即买即用";
                            AiHighlightLine2.Text = "点数永久有效，用完再买不浪费";
                        };
                    }
                    AiFooterPanel.Visibility = Visibility.Visible;
                    AiQuotaTip.Text = "每处理 1 张照片消耗 1 个 AI 点数";
                    break;
                case 3:
                    AiQuotaTitle.Text = "AI 算力不足";
                    AiQuotaSubtitle.Text = "公务版专属的高级 AI 渲染功能，需要补充云端算力";
                    AiHighlightCard.Visibility = Visibility.Visible;
                    AiHighlightNumber.Text = "+1,500 点";
                    AiHighlightLine1.Text = "¥99 即可补充，即买即用";
                    AiHighlightLine2.Text = "点数永久有效，用完再买不浪费";
                    AddAiActionButton("购买 AI 算力包", -2, true);
                    AddAiActionButton("跳过 AI 效果，仅基础导出", -1, false);
                    if (AiQuotaButtons.Children.Count >= 2 && AiQuotaButtons.Children[1] is Button tmpBtnGov)
                    {
                        tmpBtnGov.MouseEnter += (s, ev) =>
                        {
                            AiHighlightNumber.Text = "基础处理模式";
                            AiHighlightLine1.Text = "仅跳过 AI 抠图换底环节";
                            AiHighlightLine2.Text = "照片尺寸、分辨率、命名等基础处理照常执行";
                        };
                        tmpBtnGov.MouseLeave += (s, ev) =>
                        {
                            AiHighlightNumber.Text = "+1,500 点";
                            AiHighlightLine1.Text = "¥99 即可补充，即买即用";
                            AiHighlightLine2.Text = "点数永久有效，用完再买不浪费";
                        };
                    }
                    AiFooterPanel.Visibility = Visibility.Visible;
                    AiQuotaTip.Text = "每处理 1 张照片消耗 1 个 AI 点数";
                    break;
                // Identity 0 and any other value only offer skipping AI.
                default:
                    AiQuotaTitle.Text = "处理额度不足";
                    AiQuotaSubtitle.Text = "您的处理点数已耗尽，请选择补充方案以继续";
                    AiFooterPanel.Visibility = Visibility.Collapsed;
                    AddAiActionButton("跳过 AI 效果，仅基础导出", -1, true);
                    break;
            }
        }

        private void AddAiActionButton(string text, int actionType, bool isPrimary)
        {
            Button btn = new Button
            {
                Content = text,
                Height = isPrimary ? 48 : 40,
                FontSize = isPrimary ? 15 : 14,
                FontWeight = isPrimary ? FontWeights.SemiBold : FontWeights.Normal,
                Cursor = Cursors.Hand,
                Margin = new Thickness(0, isPrimary ? 0 : 8, 0, 0),
                BorderThickness = new Thickness(0),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Background = isPrimary
                    ? new SolidColorBrush(Color.FromRgb(69, 146, 134))
                    : new SolidColorBrush(Color.FromRgb(241, 245, 249)),
                Foreground = isPrimary
                    ? Brushes.White
                    : new SolidColorBrush(Color.FromRgb(100, 116, 139))
            };
            // An implicit Border style in the button's own resources rounds the Border drawn by
            // its default template.
            btn.Resources.Add(typeof(Border), new Style(typeof(Border))
            {
                Setters = { new Setter(Border.CornerRadiusProperty, new CornerRadius(12)) }
            });
            btn.Click += (s, e) =>
            {
                // -1 clears every AI option, unchecks crop (whose handler refreshes the preview),
                // highlights the original tile and rebuilds the details, which then find no AI
                // need.
                if (actionType == -1)
                {
                    selectIndex = 0;
                    isCuttingPhoto = false;
                    isClearPhoto = false;
                    CropToggleButton.IsChecked = false;
                    showSelectSize(0);
                    showDetailsInfo();
                }
                else if (actionType == -2)
                {
                    // -2 opens the Active dialog with userType 5; positive values pass themselves
                    // as userType; both re-run showDetailsInfo after the dialog closes.
                    Active activeWindow = new Active(window) { userType = 5 };
                    activeWindow.Owner = window;
                    activeWindow.ShowDialog();
                    showDetailsInfo();
                }
                else
                {
                    Active activeWindow = new Active(window) { userType = actionType };
                    activeWindow.Owner = window;
                    activeWindow.ShowDialog();
                    showDetailsInfo();
                }
            };
            AiQuotaButtons.Children.Add(btn);
        }

        private async void onStep1B(object sender, RoutedEventArgs e)
        {
            // Any AI option needs consent and a fresh server check before the AiProcess dialog
            // opens; without AI options the details panel opens directly.
            if (selectIndex > 0 || isClearPhoto || isCuttingPhoto)
            {
                if (!window.EnsureAiNetworkConsent()) return;

                // A failed check refreshes the options, hiding the colour tiles, and stays on this
                // panel.
                if (!await window.RefreshAiServerStateAsync())
                {
                    updateAIOptions();
                    MsgBox.Show("AI 服务器暂时不可用，请检查网络后稍后再试。当前仍可选择原色照片导出。", "AI 服务器不可用", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }
                updateAIOptions();
                AiProcess aiProcess = new AiProcess(this, window, fo, crypto)
                {
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Owner = window
                };
                aiProcess.ShowDialog();
            }
            else
            {
                showDetailsInfo();
            }
        }

        public void updateAIOptions()
        {
            // Both branches clear isSkipStep1B; offline hides the colour tiles and crop controls
            // and shows the notice, but leaves selectIndex as it was.
            if (window.isAIServerOnline)
            {
                isSkipStep1B = false;
                AiColorOptions.Visibility = Visibility.Visible;
                OfflineNotice.Visibility = Visibility.Hidden;
            }
            else
            {
                isSkipStep1B = false;
                AiColorOptions.Visibility = Visibility.Hidden;
                OfflineNotice.Visibility = Visibility.Visible;
                CropSection.Visibility = Visibility.Hidden;
                CropSectionBorder.Visibility = Visibility.Hidden;
                CropTipsText.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// volatile so a change made on one thread is seen by calls on another.
        /// </summary>
        private volatile bool _isUpdatingClipCache = false;

        public void updateClipCash()
        {
            // A call made while another is running returns at once; the finally block always
            // releases the flag.
            if (_isUpdatingClipCache) return;
            _isUpdatingClipCache = true;
            NetWork network = new NetWork(window, crypto);
            try
            {
                byte[] imgBytes = network.getPreviewClipedImg("preview");
                // A null response or one of at most one byte is ignored; only the
                // getClipCachAdress cache is written, not the crop one.
                if (imgBytes != null && imgBytes.Length > 1)
                {
                    using (MemoryStream ms = new MemoryStream(imgBytes))
                    {
                        using (Bitmap bitmap = new Bitmap(ms))
                        {
                            fo.saveClipCash(bitmap);
                        }
                    }
                }
            }
            catch { }
            finally { _isUpdatingClipCache = false; }
        }

        private void onScopSelectChanged(object sender, SelectionChangedEventArgs e)
        {
            // This stored index drives every scope-dependent count and name on the screen.
            comboboxClassItemsSelectIndex = ClassScop.SelectedIndex;
        }

        private void onSetImageSize(object sender, MouseButtonEventArgs e)
        {
            if (videoShow == null) videoShow = new VideoShow(window);
            new ImageSizeSet(videoShow, window, videoShow.displayLayerRadio)
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = window
            }.ShowDialog();
        }

        private void onTryOutput(object sender, RoutedEventArgs e)
        {
            // Trial mode accepts a watermarked export: the purchase view closes and the ready
            // panel appears.
            this.isTryUser = true;
            BuyPro.Visibility = Visibility.Hidden;
            PayResult.Visibility = Visibility.Visible;
            SKipPayButton.Visibility = Visibility.Hidden;
            if (GuideRuntime.IsGuideMode)
            {
                window.SetGuideAutomationState("Ready:ExportTrialPaywallAccepted");
            }
        }

        private void onOutputPaperImage(object sender, RoutedEventArgs e)
        {
            window.onMenuOutputPaperImage(sender, e);
        }

        public bool isStudentInOutputScope(Student student)
        {
            // Index 0 includes everyone; otherwise an exact class name match against the selected
            // entry.
            if (comboboxClassItemsSelectIndex == 0)
            {
                return true;
            }
            return student.className == comboboxClassItems[comboboxClassItemsSelectIndex].Name;
        }

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            try
            {
                // Opens the link through the shell; errors are swallowed.
                System.Diagnostics.Process.Start(e.Uri.AbsoluteUri);
                e.Handled = true;
            }
            catch { }
        }

        private void CopyWebUrl_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Copies the web address and confirms; clipboard errors are swallowed.
                Clipboard.SetText("https://photo-helper.example/mp");
                MsgBox.Show("网址已成功复制到剪贴板！", "复制成功", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
            catch { }
        }

        private void OnTabClick(object sender, MouseButtonEventArgs e)
        {
            // The clicked Border's Tag picks the tab; all tabs and views are reset first. Free
            // sets userType 0, Gov sets 3, and Personal lets UpdatePersonalText choose 1 or 2.
            string tag = (sender as Border).Tag.ToString();
            ResetTab(TabFree, TxtFree);
            ResetTab(TabPersonal, TxtPersonal);
            ResetTab(TabGov, TxtGov);
            ViewFree.Visibility = Visibility.Collapsed;
            ViewPersonal.Visibility = Visibility.Collapsed;
            ViewGov.Visibility = Visibility.Collapsed;
            if (tag == "Free") { HighlightTab(TabFree, TxtFree); ViewFree.Visibility = Visibility.Visible; userType = 0; }
            else if (tag == "Personal") { HighlightTab(TabPersonal, TxtPersonal); ViewPersonal.Visibility = Visibility.Visible; UpdatePersonalText(); }
            else if (tag == "Gov") { HighlightTab(TabGov, TxtGov); ViewGov.Visibility = Visibility.Visible; userType = 3; }
        }

        private void OnSelectDayPass(object sender, MouseButtonEventArgs e)
        {
            // Updates only when the state actually changes, avoiding redundant repaints.
            if (isPersonalLife) { isPersonalLife = false; UpdatePersonalText(); }
        }
        private void OnSelectPermPass(object sender, MouseButtonEventArgs e)
        {
            if (!isPersonalLife) { isPersonalLife = true; UpdatePersonalText(); }
        }

        private void OnSelectDayBasic(object sender, MouseButtonEventArgs e)
        {
            // Day-pass tiers change only while userType is 1, i.e. while the day view is active.
            if (userType == 1 && dayPassSubTier != 0) { dayPassSubTier = 0; UpdatePersonalText(); }
        }

        private void OnSelectDayPro(object sender, MouseButtonEventArgs e)
        {
            if (userType == 1 && dayPassSubTier != 1) { dayPassSubTier = 1; UpdatePersonalText(); }
        }

        private void OnSelectDayMax(object sender, MouseButtonEventArgs e)
        {
            if (userType == 1 && dayPassSubTier != 2) { dayPassSubTier = 2; UpdatePersonalText(); }
        }

        private void UpdateDayPassCardsUI()
        {
            // Skipped until the cards exist.
            if (CardDayBasic == null || CardDayPro == null || CardDayMax == null) return;

            SolidColorBrush ub = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString("#D1D5DB"));
            SolidColorBrush tw = new SolidColorBrush(Colors.White);
            Brush textMain = (Brush)this.FindResource("ColorTextMain");
            Brush textSub = (Brush)this.FindResource("ColorTextSub");
            Brush selectedBorder = (Brush)this.FindResource("BrandColor");
            Brush selectedBg = (Brush)this.FindResource("BrandLightColor");
            Brush selectedText = (Brush)this.FindResource("BrandColor");

            // Each card's StackPanel is expected to hold at least three TextBlocks; the thicker
            // border marks the card painted with the brand brush.
            Action<Border, Brush, Brush, Brush, Brush> updateCard = (border, borderBrush, bgBrush, textBrush, subTextBrush) =>
            {
                border.BorderBrush = borderBrush;
                border.BorderThickness = new Thickness(borderBrush == selectedBorder ? 2 : 1);
                border.Background = bgBrush;

                if (border.Child is StackPanel panel && panel.Children.Count >= 3)
                {
                    (panel.Children[0] as TextBlock).Foreground = textBrush;     // for 基础
                    (panel.Children[1] as TextBlock).Foreground = subTextBrush;  // for 价格
                    (panel.Children[2] as TextBlock).Foreground = textBrush;    // for 额度文本
                }
            };

            // All cards are painted unselected first, then the chosen tier is highlighted and the
            // action button and quota text follow it.
            updateCard(CardDayBasic, ub, tw, textMain, textSub);
            updateCard(CardDayPro, ub, tw, textMain, textSub);
            updateCard(CardDayMax, ub, tw, textMain, textSub);

            if (dayPassSubTier == 0)
            {
                updateCard(CardDayBasic, selectedBorder, selectedBg, selectedText, selectedText);
                BtnPersonalAction.Content = "￥9.9 立即升级";
                if (TxtDayPassQuota != null) TxtDayPassQuota.Text = "120 张额度（导出 / 换背景 / AI裁切）";
            }
            else if (dayPassSubTier == 2)
            {
                updateCard(CardDayMax, selectedBorder, selectedBg, selectedText, selectedText);
                BtnPersonalAction.Content = "￥29.9 立即升级";
                if (TxtDayPassQuota != null) TxtDayPassQuota.Text = "500 张额度（导出 / 换背景 / AI裁切）";
            }
            else
            {
                updateCard(CardDayPro, selectedBorder, selectedBg, selectedText, selectedText);
                BtnPersonalAction.Content = "￥19.9 立即开通专业版";
                if (TxtDayPassQuota != null) TxtDayPassQuota.Text = "300 张额度（导出 / 换背景 / AI裁切）";
            }
        }

        private void UpdatePersonalText()
        {
            // The day view sets userType 1, shows the tier cards and repaints them; the permanent
            // view sets userType 2 and shows its fixed price instead.
            if (!isPersonalLife)
            {
                userType = 1;
                ProFeaturesPerm.Visibility = Visibility.Collapsed;
                ProFeaturesDay.Visibility = Visibility.Visible;
                DayPassOptions.Visibility = Visibility.Visible;
                PermPassPrice.Visibility = Visibility.Collapsed;

                if (CardDay != null && CardPerm != null)
                {
                    CardDay.Background = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#E5E7EB"));
                    TextCardDay.Foreground = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#111827"));

                    CardPerm.Background = new SolidColorBrush(System.Windows.Media.Colors.Transparent);
                    TextCardPerm.Foreground = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#6B7280"));
                }
                
                UpdateDayPassCardsUI();
            }
            else
            {
                userType = 2;
                ProFeaturesPerm.Visibility = Visibility.Visible;
                DayPassOptions.Visibility = Visibility.Collapsed;
                ProFeaturesDay.Visibility = Visibility.Collapsed;
                PermPassPrice.Visibility = Visibility.Visible;
                BtnPersonalAction.Content = "￥265 开通永久专业版";

                if (CardDay != null && CardPerm != null)
                {
                    CardPerm.Background = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#E5E7EB"));
                    TextCardPerm.Foreground = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#111827"));

                    CardDay.Background = new SolidColorBrush(System.Windows.Media.Colors.Transparent);
                    TextCardDay.Foreground = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#6B7280"));
                }
            }
        }

        private void ResetTab(Border tab, TextBlock txt)
        {
            // Plain look for an unselected tab; HighlightTab applies the white background, shadow
            // and bold main text.
            tab.Background = Brushes.Transparent;
            tab.Effect = null;
            txt.Foreground = (Brush)this.FindResource("ColorTextSub");
            txt.FontWeight = FontWeights.Normal;
        }

        private void HighlightTab(Border tab, TextBlock txt)
        {
            tab.Background = Brushes.White;
            tab.Effect = new DropShadowEffect() { BlurRadius = 4, Opacity = 0.08, ShadowDepth = 1 };
            txt.Foreground = (Brush)this.FindResource("ColorTextMain");
            txt.FontWeight = FontWeights.Bold;
        }
    }
}
