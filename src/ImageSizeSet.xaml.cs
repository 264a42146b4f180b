/*
 * Backs the photo spec window: it loads a settings model into the size controls and the watermark
 * layer list, converts between pixels and millimetres at the chosen DPI, and on save validates,
 * asks the user to confirm, writes the model, then pushes the new size to the main window, the
 * video preview and the export view. Width and height live in currentWidth and currentHeight in
 * whichever unit currentUnitIndex names, and handlers reread them from the text boxes through
 * updateLastCurrentValue before relying on them. The watermark tab binds to this window as
 * DataContext; mouse handlers drag layers in canvas coordinates while CurrentLayer drives
 * selection and the property panel. An aspect lock ties the two size boxes through their
 * TextChanged handlers, with suppressLockUpdate guarding against re-entry.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Shell;

namespace RALNERA
{
    public partial class ImageSizeSet : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Receives the preview rebuild after save and the reference refresh on reset; may be null,
        /// and every use checks for that.
        /// </summary>
        private VideoShow videoShow;
        /// <summary>
        /// Owner main window: read for its preview image, student list, sync manager and project
        /// ID, and written for the preview width and imageMaxSize. Every use checks it for null
        /// first.
        /// </summary>
        private MainWindow window;
        /// <summary>
        /// Passed through unchanged to videoShow.initPhotoShow when the video preview is rebuilt
        /// after save.
        /// </summary>
        public double displayLayerRadio;
        private int defaultWidth = 307;
        private int defaultHeight = 378;
        /// <summary>
        /// 0 means pixels and 1 means millimetres; currentWidth, currentHeight and the text box
        /// values are read in this unit.
        /// </summary>
        private int currentUnitIndex = 0;
        /// <summary>
        /// Last parsed width in the current unit; it is refreshed from inputWidth only by
        /// updateLastCurrentValue or by handlers that set it, so it can lag behind what is typed.
        /// </summary>
        private double currentWidth = 307;
        private double currentHeight = 378;
        private bool isAspectLocked = false;
        /// <summary>
        /// Height the main preview image's width is scaled against; the constructor replaces it
        /// with window.ImagePreview.Height when the main window is available, otherwise 535 is
        /// used.
        /// </summary>
        private double ImagePraviewHeight = 535;
        #region 第三页 (简易编辑器) 属性
        /// <summary>
        /// Both the canvas ItemsControl and the layer list bind to this same collection, so adding
        /// or removing a layer shows in both at once.
        /// </summary>
        public ObservableCollection<WatermarkLayer> WatermarkLayers { get; set; } = new ObservableCollection<WatermarkLayer>();
        private WatermarkLayer _currentLayer;
        /// <summary>
        /// Setting this marks exactly one layer as selected (none for null), which shows the dashed
        /// rectangle through its DataTrigger, and enables the property panel whose bindings all go
        /// through CurrentLayer.
        /// </summary>
        public WatermarkLayer CurrentLayer
        {
            get => _currentLayer;
            set
            {
                _currentLayer = value;
                foreach (var l in WatermarkLayers) l.IsSelected = (l == value);
                // Disable editing if no layer is selected; guide mode always allows editing.
                if (PropPanel != null)
                {
                    PropPanel.IsEnabled = GuideRuntime.IsGuideMode || value != null;
                }
                OnPropertyChanged(nameof(CurrentLayer));
            }
        }
        private double _maxFontSize = 200;

        /// <summary>
        /// Upper bound of the font size slider; CalculateAdaptiveParameters sets it from the photo
        /// height.
        /// </summary>
        public double MaxFontSize
        {
            get { return _maxFontSize; }
            set { _maxFontSize = value; OnPropertyChanged("MaxFontSize"); }
        }

        /// <summary>
        /// Drag state: clickPosition and oldLayerPosition hold the pointer and layer position at
        /// mouse down, so each move computes its offset from the start of the drag rather than from
        /// the previous move.
        /// </summary>
        bool isDragging = false;
        Point clickPosition;
        Point oldLayerPosition;
        #endregion

        public ImageSizeSet(VideoShow videoShow, MainWindow window ,double displayLayerRadio)
        {
            this.window = window;
            InitializeComponent();
            this.videoShow = videoShow;
            this.displayLayerRadio = displayLayerRadio;
            // Pointing DataContext at the window itself is what lets the XAML bindings to
            // WatermarkLayers, CurrentLayer and MaxFontSize resolve.
            this.DataContext = this; 
            // Any failure while reading the main preview or loading settings is logged and
            // swallowed, so the window still opens with whatever controls were filled before the
            // failure.
            try
            {
                if (window != null && window.ImagePreview != null)
                {
                    this.ImagePraviewHeight = window.ImagePreview.Height;

                    if (window.ImagePreview.Source != null && this.WatermarkCanvas != null)
                    {
                        ImageBrush bgDecor = new ImageBrush(window.ImagePreview.Source);
                        bgDecor.Stretch = Stretch.Uniform;
                        this.WatermarkCanvas.Background = bgDecor;
                    }
                }
                // Filling the combo boxes raises their SelectionChanged handlers, so
                // onPhotoSizeSelectChanged already writes window.imageMaxSize while the window is
                // opening.
                LoadConfigFromJson();
                if (window != null && window.ImagePreview != null &&
                    window.ImagePreview.Source != null &&
                    this.WatermarkCanvas != null)
                {
                    // The canvas ends up with this stretch-to-fill brush of the main preview
                    // image; switching to the watermark tab replaces it with a sample student
                    // photo.
                    ImageBrush bg = new ImageBrush(window.ImagePreview.Source);
                    bg.Stretch = Stretch.Fill;
                    this.WatermarkCanvas.Background = bg;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("初始化加载失败: " + e.Message);
                LogReporter.ReportHandled(
                    "ImageSizeSet_Exception",
                    "初始化照片规格设置窗口时发生未预期异常。",
                    e);
            }
        }
        /// <summary>
        /// Width divided by height, captured when the lock is switched on or a preset is applied
        /// while locked; starts at 1.
        /// </summary>
        private double aspectRatio = 1;
        /// <summary>
        /// Index used by getImageCurrentResolution's fallback table (6 maps to 300), kept in step
        /// with the resolution combo box.
        /// </summary>
        private int imageResolutionSelectedIndex = 6;
        /// <summary>
        /// Picks the guide-mode model or the regular settings model and copies it into fields and
        /// controls. Setting IsChecked on the unit radio buttons does not raise their Click
        /// handlers, so no unit conversion runs here; the stored numbers are shown as they are,
        /// without rounding.
        /// </summary>
        private void LoadConfigFromJson()
        {
            ImageSettingsModel model = GuideRuntime.IsGuideMode
                ? GuideRuntime.EnsureGuidePhotoSettings()
                : ConfigManager.EnsureSettings();

            currentWidth = model.Width;
            currentHeight = model.Height;
            currentUnitIndex = model.UnitIndex;
            imageResolutionSelectedIndex = model.ResolutionIndex;

            if (currentUnitIndex == 0)
            {
                if (UnitPixel != null) UnitPixel.IsChecked = true;
                UpdateSuffix("px");
            }
            else
            {
                if (UnitMM != null) UnitMM.IsChecked = true;
                UpdateSuffix("mm");
            }

            if (ImageResolution != null) ImageResolution.SelectedIndex = imageResolutionSelectedIndex;
            if (PhotoSizeSelect != null) PhotoSizeSelect.SelectedIndex = model.MaxSizeIndex;
            if (inputWidth != null) inputWidth.Text = currentWidth.ToString();
            if (inputHeight != null) inputHeight.Text = currentHeight.ToString();
            if (RawPhotoWidth != null) RawPhotoWidth.Text = model.RawWidth;
            if (RawPhotoHeight != null) RawPhotoHeight.Text = model.RawHeight;

            // WatermarkLayers raises no change notification when reassigned, so it is cleared and
            // refilled to keep the bound ItemsControls in step.
            WatermarkLayers.Clear();
            if (model.Watermarks != null)
            {
                foreach (var item in model.Watermarks)
                {
                    WatermarkLayers.Add(item);
                }
            }
        }

        /// <summary>
        /// Save flow: both boxes must parse to numbers above zero, then the fields are reread from
        /// the text, the user confirms the spec, and the pixel size is computed before anything is
        /// written. A failed local save shows a message and keeps the window open; the sync and the
        /// three refresh steps each catch and log their own errors, so the window closes even when
        /// they fail.
        /// </summary>
        private void onSubmit(object sender, RoutedEventArgs e)
        {
            if (!IsInputValid(inputWidth, "宽度"))
            {
                ShowSpecError("照片宽度无效", "当前设置照片宽度为: " + inputWidth?.Text + "。照片的宽度应是数字且大于0");
                return;
            }
            if (!IsInputValid(inputHeight, "高度"))
            {
                ShowSpecError("照片高度无效", "当前设置照片高度为: " + inputHeight?.Text + "。照片的高度应是数字且大于0");
                return;
            }
            // Without this, currentWidth and currentHeight could still hold values from before the
            // last edit, and the range checks and the saved model would use them.
            updateLastCurrentValue();
            if (!ConfirmPhotoSpecBeforeSave())
            {
                return;
            }

            // Pixel size for the previews, e.g. 25 mm at 300 DPI gives 25 / 25.4 × 300 ≈ 295.28,
            // rounded up to 296.
            double widthPixel = convertImageSizetoPixelValue(currentWidth);
            double heightPixel = convertImageSizetoPixelValue(currentHeight);

            try
            {
                // 本地保存必须优先完成，避免同步任务异常影响主流程。
                SaveSettingsLocally();
            }
            catch (Exception ex)
            {
                LogReporter.ReportHandled(
                    "ImageSizeSet_Exception",
                    "保存照片规格设置时发生未预期异常。",
                    ex,
                    BuildSaveContext("save_local"));
                MsgBox.Show("保存配置失败: " + ex.Message, "提示", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }

            TrySyncProjectPhotoSettingInBackground();

            TryRefreshMainPreview(widthPixel, heightPixel);
            TryRefreshVideoPreview(widthPixel, heightPixel);

            TryRefreshOutputView();
            this.Close();
        }

        /// <summary>
        /// Fetches the model through the same Ensure call used on load, writes into it, then
        /// persists it through the store that matches the mode. Sizes are stored in the unit they
        /// were entered in, not converted to pixels, and MaxSizeIndex keeps its old value when the
        /// combo box has no selection.
        /// </summary>
        private void SaveSettingsLocally()
        {
            ImageSettingsModel model = GuideRuntime.IsGuideMode
                ? GuideRuntime.EnsureGuidePhotoSettings()
                : ConfigManager.EnsureSettings();
            model.Width = currentWidth;
            model.Height = currentHeight;
            model.UnitIndex = currentUnitIndex;
            model.ResolutionIndex = GetSelectedResolutionIndex();
            model.MaxSizeIndex = GetSelectedPhotoSizeIndex(model.MaxSizeIndex);

            if (RawPhotoWidth != null) model.RawWidth = RawPhotoWidth.Text;
            if (RawPhotoHeight != null) model.RawHeight = RawPhotoHeight.Text;
            // A new list is built, so the model holds its own list rather than the window's
            // ObservableCollection.
            model.Watermarks = new List<WatermarkLayer>(this.WatermarkLayers);
            if (GuideRuntime.IsGuideMode)
            {
                GuideRuntime.SaveGuidePhotoSettings(model);
            }
            else
            {
                ConfigManager.Save();
            }
        }

        /// <summary>
        /// Sends width, height and unit index for the current project. Each guard returns silently:
        /// no main window or sync manager, CanUseMobileCollectionSyncNow returning false, or a
        /// blank project ID. DPI and the file-size limit are not part of the call.
        /// </summary>
        private void TrySyncProjectPhotoSettingInBackground()
        {
            try
            {
                if (window == null || window._syncManager == null)
                {
                    return;
                }

                if (!window.CanUseMobileCollectionSyncNow())
                {
                    return;
                }

                // 项目 ID 为空时跳过云端同步，保持本地保存优先。
                if (string.IsNullOrWhiteSpace(window.projectID))
                {
                    return;
                }

                window._syncManager.UpdateProjectPhotoSetting(window.projectID, currentWidth, currentHeight, currentUnitIndex);
            }
            catch (Exception ex)
            {
                // 同步失败只记录日志，不影响本地保存结果。
                LogReporter.ReportHandled(
                    "ImageSizeSet_Exception",
                    "保存照片规格设置后同步云端配置时发生未预期异常。",
                    ex,
                    BuildSaveContext("sync_cloud"));
            }

        }

        // 主界面预览图按当前尺寸重新计算宽度。
        // 不在这里头提示，避免打断用户。
        private void TryRefreshMainPreview(double widthPixel, double heightPixel)
        {
            try
            {
                if (window == null || window.ImagePreview == null)
                {
                    return;
                }

                if (heightPixel <= 0)
                {
                    return;
                }

                // Keeps the preview height fixed and derives the width from the photo's
                // proportions, e.g. 535 × 307 / 378 ≈ 434.5; the check above prevents a division
                // by zero.
                double ratio = widthPixel / heightPixel;
                window.ImagePreview.Width = ImagePraviewHeight * ratio;
            }
            catch (Exception ex)
            {
                // 预览刷新异常不影响用户关闭窗口与保存结果。
                LogReporter.ReportHandled(
                    "ImageSizeSet_Exception",
                    "保存照片规格后刷新主界面预览时发生未预期异常。",
                    ex,
                    BuildSaveContext("refresh_main_preview"));
            }
        }

        /// <summary>
        /// 尝试刷新视频预览。
        /// 不在这里头提示，避免打断用户。
        /// </summary>
        private void TryRefreshVideoPreview(double widthPixel, double heightPixel)
        {
            try
            {
                if (videoShow == null)
                {
                    return;
                }

                // The video preview is rebuilt with the new pixel size before updateReferenceSharp
                // runs; in guide mode the main window's guide photos and capture preview are
                // refreshed afterwards, with a layout pass in between.
                videoShow.initPhotoShow(displayLayerRadio, widthPixel, heightPixel);
                videoShow.updateReferenceSharp();
                if (GuideRuntime.IsGuideMode)
                {
                    window?.RefreshGuideStudentPhotosForCurrentSpec();
                    window?.UpdateLayout();
                    window?.ShowGuideCapturePreview();
                }
            }
            catch (Exception ex)
            {
                // 预览刷新异常不影响用户关闭窗口与保存结果。
                LogReporter.ReportHandled(
                    "ImageSizeSet_Exception",
                    "保存照片规格后刷新视频预览时发生未预期异常。",
                    ex,
                    BuildSaveContext("refresh_video_preview"));
            }
        }

        private void TryRefreshOutputView()
        {
            try
            {
                // The export view is only rebuilt when it is currently visible on the main window.
                if (window == null || window.OutputPhotoView == null || window.OutputPhotoView.Visibility != Visibility.Visible)
                {
                    return;
                }

                window.menuOutputImage_click();
            }
            catch (Exception ex)
            {
                LogReporter.ReportHandled(
                    "ImageSizeSet_Exception",
                    "保存照片规格后刷新导出界面时发生未预期异常。",
                    ex,
                    BuildSaveContext("refresh_output_view"));
            }
        }

        /// <summary>
        /// SelectedIndex is -1 when nothing is selected, in which case the last tracked index is
        /// returned instead.
        /// </summary>
        private int GetSelectedResolutionIndex()
        {
            return ImageResolution != null && ImageResolution.SelectedIndex >= 0
                ? ImageResolution.SelectedIndex
                : imageResolutionSelectedIndex;
        }

        private int GetSelectedPhotoSizeIndex(int fallback)
        {
            return PhotoSizeSelect != null && PhotoSizeSelect.SelectedIndex >= 0
                ? PhotoSizeSelect.SelectedIndex
                : fallback;
        }

        /// <summary>
        /// Snapshot of the window's state attached to each logged error and tagged with the failing
        /// stage; photoSizeIndex reads -1 when the combo box has no selection.
        /// </summary>
        private Dictionary<string, object> BuildSaveContext(string stage)
        {
            return new Dictionary<string, object>
            {
                { "stage", stage ?? "" },
                { "width", currentWidth },
                { "height", currentHeight },
                { "unitIndex", currentUnitIndex },
                { "resolutionIndex", GetSelectedResolutionIndex() },
                { "photoSizeIndex", GetSelectedPhotoSizeIndex(-1) },
                { "windowAvailable", window != null },
                { "videoShowAvailable", videoShow != null },
                { "projectIdPresent", window != null && !string.IsNullOrWhiteSpace(window.projectID) },
                { "syncManagerAvailable", window != null && window._syncManager != null }
            };
        }

        /// <summary>
        /// Puts fields and controls back to 307 × 378 px, the seventh DPI item and the fifth
        /// file-size item, clears every watermark layer and resets the main preview width. Nothing
        /// is persisted here, which is why the message asks the user to save.
        /// </summary>
        private void onReset(object sender, RoutedEventArgs e)
        {
            currentWidth = defaultWidth; currentHeight = defaultHeight;
            currentUnitIndex = 0;
            if (UnitPixel != null) UnitPixel.IsChecked = true;

            UpdateSuffix("px");
            if (ImageResolution != null) ImageResolution.SelectedIndex = 6;
            if (inputWidth != null) inputWidth.Text = defaultWidth.ToString();
            if (inputHeight != null) inputHeight.Text = defaultHeight.ToString();
            if (PhotoSizeSelect != null) PhotoSizeSelect.SelectedIndex = 4;
            WatermarkLayers.Clear();


            if (window != null && window.ImagePreview != null)
            {
                double ratio = defaultWidth / (double)defaultHeight;
                window.ImagePreview.Width = this.ImagePraviewHeight * ratio;
            }
            if (videoShow != null) videoShow.updateReferenceSharp();

            MsgBox.Show("已恢复默认设置！ 请保存配置后退出", "提示", MessageBoxButton.OK, MessageBoxImage.Asterisk);
        }

        /// <summary>
        /// Copies the box values into currentWidth and currentHeight only when they parse; a box
        /// that does not parse leaves its field unchanged. Runs before saving, around each unit
        /// switch and when the lock is turned on.
        /// </summary>
        private void updateLastCurrentValue()
        {
            if (inputWidth == null || inputHeight == null) return;

            double w = 300;
            double h = 400;
            if (double.TryParse(inputWidth.Text, out w))
            {
                currentWidth = w;
            }
            if (double.TryParse(inputHeight.Text, out h))
            {
                currentHeight = h;
            }
        }

        /// <summary>
        /// Later unit conversions use the newly chosen DPI, but values already in the boxes are not
        /// rescaled when the DPI changes.
        /// </summary>
        private void onImageResolutionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ImageResolution != null)
            {
                imageResolutionSelectedIndex = ImageResolution.SelectedIndex;
            }
        }

        /// <summary>
        /// Applies the file-size limit to the main window on every selection change, including the
        /// one raised while loading, not only on save.
        /// </summary>
        private void onPhotoSizeSelectChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.window != null)
            {
                this.window.imageMaxSize = this.window.getPhotoMaxCompressSize(this.PhotoSizeSelect.SelectedIndex);

            }
        }

        /// <summary>
        /// Returns true only when the user picks the save button; guide mode skips every check and
        /// the dialog. Otherwise the DPI must parse above zero, millimetre sides must lie between 1
        /// and 200, and pixel sides must not exceed 4080; failing any of these shows an error and
        /// returns false.
        /// </summary>
        private bool ConfirmPhotoSpecBeforeSave()
        {
            if (GuideRuntime.IsGuideMode)
            {
                return true;
            }

            double dpi;
            if (!TryGetCurrentDpi(out dpi))
            {
                ShowSpecError("照片分辨率无效", "当前设置照片分辨率为: " + ImageResolution?.Text + "。照片的分辨率应是数字且大于0");
                return false;
            }

            if (currentUnitIndex == 1)
            {
                if (currentWidth > 200 || currentHeight > 200)
                {
                    ShowSpecError("照片尺寸太大", "【单位mm】照片最长边不能超过200毫米");
                    return false;
                }
                if (currentWidth < 1 || currentHeight < 1)
                {
                    ShowSpecError("照片尺寸太小", "【单位mm】照片最短边不低于1毫米");
                    return false;
                }
            }
            else
            {
                if (currentWidth > 4080 || currentHeight > 4080)
                {
                    ShowSpecError("照片尺寸太大", "【像素】照片最长边不能超过4080像素");
                    return false;
                }
            }

            // The mm-typed-as-pixel test only runs when the size is not already low, so at most
            // one warning applies. Either warning switches the dialog to the warning icon and the
            // amber continue button; without one it is a plain confirmation.
            bool isLowPixelSpec = IsLowPixelSpec();
            bool isLikelyMmTypedAsPixel = !isLowPixelSpec && IsLikelyMmTypedAsPixel();
            bool needsWarning = isLowPixelSpec || isLikelyMmTypedAsPixel;
            // e.g. 307 × 378 px at 300 DPI reads '307 x 378 像素，300 DPI'.
            string specText = FormatSpecNumber(currentWidth)
                + " x "
                + FormatSpecNumber(currentHeight)
                + " "
                + GetCurrentUnitLabel()
                + "，"
                + FormatSpecNumber(dpi)
                + " DPI";

            string title = isLowPixelSpec
                ? "像素尺寸很小"
                : (isLikelyMmTypedAsPixel ? "疑似单位选错" : "请核实照片规格");
            string content = isLowPixelSpec
                ? "当前设置为 " + specText + "。\n\n这个像素尺寸低于常见证件照要求，导出的照片可能非常小或看起来不清晰。如果采集说明明确要求这个像素值，可以继续保存。"
                : (isLikelyMmTypedAsPixel
                    ? "当前设置为 " + specText + "。\n\n这个尺寸非常像毫米规格被填在了像素单位下，照片可能会很小。请核实采集说明中的单位是否为“像素”。"
                    : "当前设置为 " + specText + "。\n\n请确认宽度、高度、分辨率，尤其是单位是否与采集说明一致。");

            List<MsgButton> buttons = new List<MsgButton>
            {
                new MsgButton("返回核实", "review", BtnStyle.Standard),
                new MsgButton(needsWarning ? "继续保存" : "确认保存", "save", needsWarning ? BtnStyle.Warning : BtnStyle.Success)
            };

            object result = MsgBox.ShowCustom(content, title, needsWarning ? MsgIcon.Warn : MsgIcon.Info, buttons);
            // Any result other than the string 'save', including closing the dialog, counts as
            // going back to review.
            return string.Equals(result as string, "save", StringComparison.Ordinal);
        }

        /// <summary>
        /// False when the control is missing, its text does not parse, or the value is zero or
        /// less.
        /// </summary>
        private bool TryGetCurrentDpi(out double dpi)
        {
            dpi = 0;
            return ImageResolution != null && double.TryParse(ImageResolution.Text, out dpi) && dpi > 0;
        }

        private bool IsLowPixelSpec()
        {
            return currentUnitIndex == 0 && (currentWidth <= 50 || currentHeight <= 50);
        }

        private bool IsLikelyMmTypedAsPixel()
        {
            if (currentUnitIndex != 0)
            {
                return false;
            }

            // 常见小二寸规格是 35mm x 49mm。只在像素默认填充值附近给强提醒。
            double shortSide = Math.Min(currentWidth, currentHeight);
            double longSide = Math.Max(currentWidth, currentHeight);
            // Matches pixel sizes with a short side above 50 and up to 60 and a long side from 60
            // to 90, e.g. 55 × 80 px; 35 × 49 px never reaches here because IsLowPixelSpec catches
            // it first.
            return shortSide > 50 && shortSide <= 60 && longSide >= 60 && longSide <= 90;
        }

        private string GetCurrentUnitLabel()
        {
            return currentUnitIndex == 0 ? "像素" : "毫米";
        }

        /// <summary>
        /// Up to two decimals with no trailing zeros: 25.4 gives '25.4' and 300 gives '300'.
        /// </summary>
        private string FormatSpecNumber(double value)
        {
            return value.ToString("#0.##");
        }

        private void ShowSpecError(string title, string content)
        {
            MsgBox.Show(content, title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// Tag format is unit|width|height|resolutionIndex, e.g. 'mm|25|35|6'. Fewer than four
        /// fields or an unparsable width or height ignores the click; an unparsable index falls
        /// back to 6.
        /// </summary>
        private void ApplyPhotoPreset_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            if (button == null || button.Tag == null)
            {
                return;
            }

            string[] parts = button.Tag.ToString().Split('|');
            if (parts.Length < 4)
            {
                return;
            }

            double presetWidth;
            if (!double.TryParse(parts[1], out presetWidth))
            {
                return;
            }

            double presetHeight;
            if (!double.TryParse(parts[2], out presetHeight))
            {
                return;
            }

            int presetResolutionIndex;
            if (!int.TryParse(parts[3], out presetResolutionIndex))
            {
                presetResolutionIndex = 6;
            }

            // Any unit other than 'mm', case ignored, is treated as pixels.
            bool useMm = string.Equals(parts[0], "mm", StringComparison.OrdinalIgnoreCase);

            // While set, the lock's TextChanged handlers do not recompute one box as the other is
            // filled from the preset; the finally clears it even if a setter throws.
            suppressLockUpdate = true;
            try
            {
                currentUnitIndex = useMm ? 1 : 0;
                currentWidth = presetWidth;
                currentHeight = presetHeight;

                if (ImageResolution != null) ImageResolution.SelectedIndex = presetResolutionIndex;
                imageResolutionSelectedIndex = presetResolutionIndex;

                if (useMm)
                {
                    if (UnitMM != null) UnitMM.IsChecked = true;
                    UpdateSuffix("mm");
                }
                else
                {
                    if (UnitPixel != null) UnitPixel.IsChecked = true;
                    UpdateSuffix("px");
                }

                if (inputWidth != null) inputWidth.Text = getSuitaleDecimalforTextBox(currentWidth);
                if (inputHeight != null) inputHeight.Text = getSuitaleDecimalforTextBox(currentHeight);
            }
            finally
            {
                suppressLockUpdate = false;
            }

            // With the lock on, the preset's own ratio is adopted, so later edits keep the new
            // proportions rather than the previous ones.
            if (isAspectLocked && currentHeight > 0)
            {
                aspectRatio = currentWidth / currentHeight;
            }

            UpdatePreviewAspectRatio();
            CalculateAdaptiveParameters();
        }

        /// <summary>
        /// Converts the typed millimetre values to pixels at the current DPI. The boxes show whole
        /// numbers and the fields are then reread from them, so the rounded values become the new
        /// state: 26 mm at 300 DPI gives 307.09 and is kept as 307.
        /// </summary>
        private void onUnitPixel_Click(object sender, RoutedEventArgs e)
        {
            if (currentUnitIndex == 0) return;
            updateLastCurrentValue();
            currentWidth = convertImageSizeMMtoPixel(currentWidth);
            currentHeight = convertImageSizeMMtoPixel(currentHeight);

            inputWidth.Text = getSuitaleDecimalforTextBox(currentWidth);
            inputHeight.Text = getSuitaleDecimalforTextBox(currentHeight);

            currentUnitIndex = 0;
            UpdateSuffix("px");
            updateLastCurrentValue();
        }

        /// <summary>
        /// Mirror of the pixel handler: 307 px at 300 DPI gives 307 × 25.4 / 300 ≈ 25.99 mm, shown
        /// and kept as 26, and 378 px gives 32.
        /// </summary>
        private void onUnitMM_Click(object sender, RoutedEventArgs e)
        {
            if (currentUnitIndex == 1) return;
            updateLastCurrentValue();
            currentWidth = convertImageSizePixeltoMM(currentWidth);
            currentHeight = convertImageSizePixeltoMM(currentHeight);

            inputWidth.Text = getSuitaleDecimalforTextBox(currentWidth);
            inputHeight.Text = getSuitaleDecimalforTextBox(currentHeight);

            currentUnitIndex = 1;
            UpdateSuffix("mm");
            updateLastCurrentValue();
        }

        /// <summary>
        /// The font size cap is half the photo height in pixels but never below 100: 378 px gives
        /// 189, 150 px gives 100. Millimetre heights are converted at the current DPI first.
        /// </summary>
        private void CalculateAdaptiveParameters()
        {
            updateLastCurrentValue();
            double heightPx = currentHeight;
            if (currentUnitIndex == 1)
            {
                heightPx = convertImageSizeMMtoPixel(heightPx);
            }
            MaxFontSize = Math.Max(100, heightPx / 2);
        }

        private void UpdateSuffix(String text)
        {
            if (SuffixW != null) SuffixW.Text = text;
            if (SuffixH != null) SuffixH.Text = text;
        }

        /// <summary>
        /// True only when the box exists and its text parses as a number greater than zero.
        /// </summary>
        private bool IsInputValid(TextBox tb, string fieldName)
        {
            double val;
            if (tb == null) return false;
            if (string.IsNullOrWhiteSpace(tb.Text)) return false;
            if (!double.TryParse(tb.Text, out val) || val <= 0) return false;
            return true;
        }

        /// <summary>
        /// Rounds to a whole number with no decimals, so 25.99 shows as '26'; the size boxes are
        /// filled through this everywhere except reset, which writes the integer defaults directly,
        /// and loading, which shows the stored values unrounded.
        /// </summary>
        private string getSuitaleDecimalforTextBox(double value)
        {
            return value.ToString("#0");
        }

        /// <summary>
        /// Rejects typed text containing anything but digits and '.', so letters and minus signs
        /// cannot be typed; text such as '1.2.3' can still be entered and is rejected by
        /// IsInputValid on save.
        /// </summary>
        private void onOnlyNumberInput(object sender, TextCompositionEventArgs e)
        {
            var regexInt = new Regex("[^0-9.]+");
            e.Handled = regexInt.IsMatch(e.Text);
        }

        /// <summary>
        /// 25.4 mm per inch: 35 mm at 300 DPI is 35 / 25.4 × 300 ≈ 413.4 px.
        /// </summary>
        private double convertImageSizeMMtoPixel(double mmSize)
        {
            double resolution = getImageCurrentResolution(imageResolutionSelectedIndex);
            double pcv = mmSize / 25.4 * resolution;
            return pcv;
        }
        private double convertImageSizePixeltoMM(double pixel)
        {
            double resolution = getImageCurrentResolution(imageResolutionSelectedIndex);
            double mm = pixel * 25.4 / resolution;
            return mm;
        }

        /// <summary>
        /// Converts to pixels when the unit is mm and always rounds up, so 413.39 becomes 414 and
        /// 307.0 stays 307.
        /// </summary>
        private int convertImageSizetoPixelValue(double value)
        {
            if (currentUnitIndex == 1)
            {
                value = convertImageSizeMMtoPixel(value);
            }
            return (int) Math.Ceiling(value);
        }

        /// <summary>
        /// The combo box text wins whenever it parses; the table below follows the order of the
        /// combo box items and is only reached when the text cannot be read, with 300 for unknown
        /// indexes.
        /// </summary>
        private double getImageCurrentResolution(int index)
        {
            double dpi;
            if (ImageResolution != null && double.TryParse(ImageResolution.Text, out dpi))
            {
                return dpi;
            }

            switch (index)
            {
                case 0: return 72.0;
                case 1: return 96.0;
                case 2: return 120.0;
                case 3: return 150.0;
                case 4: return 200.0;
                case 5: return 250.0;
                case 6: return 300.0;
                case 7: return 350.0;
                case 8: return 600.0;
                default: return 300.0; 
            }
        }

        /// <summary>
        /// Looks up the parts Tr, RefLineGird and Mr in the template of the main window's
        /// ThumbPhotoBoard and sizes them to the given values, giving Tr and Mr a top margin of 10%
        /// of the height: height 378 gives a 37 px margin and an Mr height of 341. Returns quietly
        /// when the board or a required part is missing, and any exception is swallowed.
        /// </summary>
        public void setRefLinePosition(int width, int height)
        {
            if (window == null || window.ThumbPhotoBoard == null) return;

            try
            {
                Rectangle rectangleMargin = (Rectangle)window.ThumbPhotoBoard.Template.FindName("Tr", window.ThumbPhotoBoard);
                Grid refLine = (Grid)window.ThumbPhotoBoard.Template.FindName("RefLineGird", window.ThumbPhotoBoard);

                if (rectangleMargin == null || refLine == null) return;

                refLine.Height = height;
                setRefLineMargin(0, (int)(height * 0.1), 0, 0, rectangleMargin);

                rectangleMargin.Width = width;
                refLine.Width = width;

                Rectangle refLine2 = (Rectangle)window.ThumbPhotoBoard.Template.FindName("Mr", window.ThumbPhotoBoard);
                if (refLine2 != null)
                {
                    setRefLineMargin(0, (int)(height * 0.1), 0, 0, refLine2);
                    refLine2.Height = height - (int)(height * 0.1);
                }
            }
            catch { }
        }

        private void setRefLineMargin(int left, int top, int right, int bottom, Rectangle r)
        {
            Thickness tkMargin = new Thickness(left, top, right, bottom);
            r.Margin = tkMargin;
        }
        #region UI Events

        private void SwitchToSize(object sender, RoutedEventArgs e)
        {
            if (View_SizeBody == null) return;
            View_SizeBody.Visibility = Visibility.Visible;
            if (View_WatermarkBody != null) View_WatermarkBody.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Each time the tab is shown, the preview is sized to the current photo in pixels, the
        /// font cap is updated and a sample photo is loaded again, so the background may change on
        /// every switch. In guide mode the property panel is enabled even with no layer selected.
        /// </summary>
        private void SwitchToWatermark(object sender, RoutedEventArgs e)
        {
            if (View_SizeBody != null) View_SizeBody.Visibility = Visibility.Collapsed;
            if (View_WatermarkBody != null) View_WatermarkBody.Visibility = Visibility.Visible;
            if (GuideRuntime.IsGuideMode && PropPanel != null)
            {
                PropPanel.IsEnabled = true;
            }

            UpdatePreviewAspectRatio();
            CalculateAdaptiveParameters();
            LoadRandomUserPhoto();
        }

        /// <summary>
        /// The background falls through: a random student whose studentState is true and whose
        /// photo file exists, else the main preview image, else the packaged default image, else
        /// plain grey. OnLoad makes the bitmap read the whole file during EndInit, so the file is
        /// not held open afterwards.
        /// </summary>
        private void LoadRandomUserPhoto()
        {
            if (window == null || WatermarkCanvas == null) return;

            ImageSource randomPhoto = null;
            try
            {
                if (window.students != null)
                {
                    List<Student> validStudents = new List<Student>();
                    foreach (var s in window.students)
                    {
                        if (s.studentState && !string.IsNullOrEmpty(s.photoPath))
                        {
                            validStudents.Add(s);
                        }
                    }

                    if (validStudents.Count > 0)
                    {
                        Random rnd = new Random();
                        // Ordering by a random key shuffles the candidates, so a missing file
                        // simply moves on to the next one.
                        var shuffled = validStudents.OrderBy(x => rnd.Next()).ToList();

                        foreach (var student in shuffled)
                        {
                            string path = student.photoPath;
                            if (File.Exists(path))
                            {
                                BitmapImage bmp = new BitmapImage();
                                bmp.BeginInit();
                                bmp.CacheOption = BitmapCacheOption.OnLoad;
                                bmp.UriSource = new Uri(path);
                                bmp.EndInit();
                                randomPhoto = bmp;
                                break;
                            }
                        }
                    }
                }

                if (randomPhoto == null && window.ImagePreview != null && window.ImagePreview.Source != null)
                {
                    randomPhoto = window.ImagePreview.Source;
                }

                if (randomPhoto == null)
                {
                    try { randomPhoto = new BitmapImage(new Uri("pack://application:,,,/SysImage/default.jpg")); }
                    catch { WatermarkCanvas.Background = new SolidColorBrush(Color.FromRgb(220, 220, 220)); return; }
                }

                if (randomPhoto != null)
                {
                    ImageBrush ib = new ImageBrush(randomPhoto);
                    // UniformToFill covers the whole canvas, cropping any overflow around the
                    // centre instead of leaving empty bars.
                    ib.Stretch = Stretch.UniformToFill;
                    ib.TileMode = TileMode.None;
                    ib.AlignmentX = AlignmentX.Center;
                    ib.AlignmentY = AlignmentY.Center;
                    WatermarkCanvas.Background = ib;
                }
            }
            catch (Exception ex)
            {
                WatermarkCanvas.Background = new SolidColorBrush(Colors.LightGray);
                Console.WriteLine("加载预览照片异常: " + ex.Message);
                LogReporter.ReportHandled(
                    "ImageSizeSet_Exception",
                    "加载照片规格预览图时发生未预期异常。",
                    ex);
            }
        }

        /// <summary>
        /// Reads the text boxes directly, not currentWidth and currentHeight, and sizes the preview
        /// in pixels. Layers lying within 10 of the right or bottom edge, or beyond it, are moved
        /// back towards the middle: on a 307 px wide canvas an X of 297 or more becomes 103.5.
        /// </summary>
        private void UpdatePreviewAspectRatio()
        {
            if (inputWidth == null || inputHeight == null) return;
            double w, h;
            if (double.TryParse(inputWidth.Text, out w) && double.TryParse(inputHeight.Text, out h))
            {
                if (currentUnitIndex == 1)
                {
                    w = convertImageSizeMMtoPixel(w);
                    h = convertImageSizeMMtoPixel(h);
                }

                if (PreviewContainer != null) { PreviewContainer.Width = w; PreviewContainer.Height = h; }
                if (WatermarkCanvas != null) { WatermarkCanvas.Width = w; WatermarkCanvas.Height = h; }
                foreach (var layer in WatermarkLayers)
                {
                    if (layer.X >= w - 10) layer.X = Math.Max(0, w / 2 - 50);
                    if (layer.Y >= h - 10) layer.Y = Math.Max(0, h / 2 );
                }

                if (MainViewbox != null && PreviewScaleText != null)
                {
                    // Matches the Viewbox's MaxWidth and MaxHeight, so 307 × 378 shows
                    // min(600/307, 550/378) ≈ 145.5%, displayed as '146%'.
                    double availableW = 600;
                    double availableH = 550;
                    double scale = Math.Min(availableW / w, availableH / h);
                    PreviewScaleText.Text = string.Format("{0:F0}%", scale * 100);
                }
            }
        }

        #endregion
        #region 第三页 核心逻辑
        /// <summary>
        /// Positions are taken relative to WatermarkCanvas, so the Viewbox scaling does not distort
        /// drag offsets. Capturing the mouse keeps move and up events coming to this button when
        /// the pointer leaves it, and marking the event handled keeps the button from treating the
        /// press as a click.
        /// </summary>
        private void OnLayerMouseDown(object sender, MouseButtonEventArgs e)
        {
            FrameworkElement element = sender as FrameworkElement;

            WatermarkLayer model = element.DataContext as WatermarkLayer;
            if (model != null)
            {
                CurrentLayer = model;
                isDragging = true;
                clickPosition = e.GetPosition(WatermarkCanvas);
                oldLayerPosition = new Point(model.X, model.Y);
                element.CaptureMouse();
                e.Handled = true;
            }
        }

        private void OnLayerMouseMove(object sender, MouseEventArgs e)
        {
            if (isDragging && CurrentLayer != null)
            {
                FrameworkElement element = sender as FrameworkElement;

                if (element == null) return;

                Point currentMousePos = e.GetPosition(WatermarkCanvas);
                double diffX = currentMousePos.X - clickPosition.X;
                double diffY = currentMousePos.Y - clickPosition.Y;
                double newX = oldLayerPosition.X + diffX;
                double newY = oldLayerPosition.Y + diffY;
                // Clamps so the whole layer stays on the canvas: X runs from 0 to the canvas width
                // minus the layer's width, and Y likewise.
                double maxX = WatermarkCanvas.ActualWidth - element.ActualWidth;
                double maxY = WatermarkCanvas.ActualHeight - element.ActualHeight;
                if (newX < 0) newX = 0;
                if (newX > maxX) newX = maxX;
                if (newY < 0) newY = 0;
                if (newY > maxY) newY = maxY;

                CurrentLayer.X = newX;
                CurrentLayer.Y = newY;
            }
        }

        /// <summary>
        /// Ends the drag and releases the capture taken on mouse down; the layer keeps its last
        /// clamped position.
        /// </summary>
        private void OnLayerMouseUp(object sender, MouseButtonEventArgs e)
        {
            isDragging = false;
            (sender as FrameworkElement).ReleaseMouseCapture();
        }

        /// <summary>
        /// A new layer gets a font size of one fifteenth of the photo height, at least 12, and is
        /// placed near the centre assuming text about four font sizes wide: for 307 × 378 px that
        /// is size 25.2 at X 103.1, Y 176.4, with negative positions clamped to 0. It becomes the
        /// selected layer.
        /// </summary>
        private void BtnAddLayer_Click(object sender, RoutedEventArgs e)
        {
            updateLastCurrentValue();
            double canvasW = currentWidth;
            double canvasH = currentHeight;
            if (currentUnitIndex == 1)
            {
                canvasW = convertImageSizeMMtoPixel(canvasW);
                canvasH = convertImageSizeMMtoPixel(canvasH);
            }

            double defaultFontSize = Math.Max(12.0, canvasH / 15.0);
            double defaultX = (canvasW / 2) - (defaultFontSize * 2);
            double defaultY = (canvasH / 2) - (defaultFontSize / 2);

            WatermarkLayer newLayer = new WatermarkLayer
            {
                Text = "新文字",
                FontSize = defaultFontSize,
                X = defaultX > 0 ? defaultX : 0,
                Y = defaultY > 0 ? defaultY : 0
            };

            WatermarkLayers.Add(newLayer);
            CurrentLayer = newLayer;
        }

        /// <summary>
        /// Deleting the selected layer clears CurrentLayer, which disables the property panel again
        /// outside guide mode.
        /// </summary>
        private void BtnDeleteLayer_Click(object sender, RoutedEventArgs e)
        {
            WatermarkLayer model = (sender as Button).DataContext as WatermarkLayer;
            if (model != null)
            {
                WatermarkLayers.Remove(model);
                if (CurrentLayer == model) CurrentLayer = null;
            }
        }

        /// <summary>
        /// Appends the button's Tag to the selected layer's text; the XAML '{}' escape makes each
        /// Tag a placeholder such as '{学号}'.
        /// </summary>
        private void InsertVar_Click(object sender, RoutedEventArgs e)
        {
            if (CurrentLayer == null) return;
            Button btn = sender as Button;
            if (btn != null && btn.Tag != null)
            {
                CurrentLayer.Text += btn.Tag.ToString();
            }
        }

        /// <summary>
        /// Each colour button carries its hex value in Tag; the transparent '无' options have alpha
        /// 00.
        /// </summary>
        private void SetColor_Click(object sender, RoutedEventArgs e) => SetHexColor(sender, (c) => CurrentLayer.ColorHex = c);
        private void SetBgColor_Click(object sender, RoutedEventArgs e) => SetHexColor(sender, (c) => CurrentLayer.BgColorHex = c);
        private void SetBorderColor_Click(object sender, RoutedEventArgs e) => SetHexColor(sender, (c) => CurrentLayer.BorderColorHex = c);
        private void SetStrokeColor_Click(object sender, RoutedEventArgs e) => SetHexColor(sender, (c) => CurrentLayer.StrokeColorHex = c);

        /// <summary>
        /// Does nothing without a selected layer, so the setters passed in never run with
        /// CurrentLayer null.
        /// </summary>
        private void SetHexColor(object sender, Action<string> action)
        {
            if (CurrentLayer == null) return;
            Button btn = sender as Button;
            if (btn != null && btn.Tag != null)
            {
                action(btn.Tag.ToString());
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the property name when called without one; MaxFontSize passes
        /// its name explicitly.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        private void onUnitSet(object sender, SelectionChangedEventArgs e)
        {

        }

        private void onPhotoProcessWayChanged(object sender, SelectionChangedEventArgs e)
        {

        }

        private void cuttingPhoto_Checked(object sender, RoutedEventArgs e)
        {

        }

        private void cuttingPhoto_Unchecked(object sender, RoutedEventArgs e)
        {

        }
        #endregion
        /// <summary>
        /// Re-entry guard shared by the lock handlers and ApplyPhotoPreset: while it is true,
        /// TextChanged on either size box does not recompute the other.
        /// </summary>
        private bool suppressLockUpdate = false;

        #region 锁定长宽比
        /// <summary>
        /// Turning the lock on rereads the boxes and stores width / height as the ratio, keeping
        /// the previous ratio if the height is zero. Turning it off leaves aspectRatio as it is;
        /// the handlers ignore it until the lock is on again.
        /// </summary>
        private void onToggleAspectLock(object sender, RoutedEventArgs e)
        {
            isAspectLocked = !isAspectLocked;

            if (isAspectLocked)
            {

                updateLastCurrentValue();


                if (currentHeight > 0)
                {
                    aspectRatio = currentWidth / currentHeight;
                }
            }

            UpdateLockButtonVisual();
        }

        /// <summary>
        /// Recolours the named parts of the lock button's template and swaps the shackle path: when
        /// locked its right leg runs down to y 9, inside the body that starts at 8; when unlocked
        /// it stops at 6, leaving a gap. Parts that are not found are skipped and any exception is
        /// swallowed, so only the tooltip is certain to change.
        /// </summary>
        private void UpdateLockButtonVisual()
        {
            if (BtnAspectLock == null) return;

            BtnAspectLock.ToolTip = isAspectLocked ? "已锁定宽高比例（点击解锁）" : "未锁定宽高比例（点击锁定）";

            try
            {
                var tpl = BtnAspectLock.Template;
                Border bd = tpl.FindName("lockBd", BtnAspectLock) as Border;
                Rectangle body = tpl.FindName("lockBody", BtnAspectLock) as Rectangle;
                System.Windows.Shapes.Path shackle = tpl.FindName("lockShackle", BtnAspectLock) as System.Windows.Shapes.Path;
                Ellipse hole = tpl.FindName("lockHole", BtnAspectLock) as Ellipse;

                if (isAspectLocked)
                {
                    if (bd != null) { bd.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F0FAF9")); bd.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#38AEAA")); }
                    if (body != null) { body.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#38AEAA")); }
                    if (shackle != null)
                    {
                        shackle.Stroke = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#38AEAA"));
                        shackle.Data = Geometry.Parse("M4.5,9 L4.5,5 C4.5,2 6.5,0.5 8,0.5 C9.5,0.5 11.5,2 11.5,5 L11.5,9");
                    }
                    if (hole != null) { hole.Fill = new SolidColorBrush(Colors.White); }
                }
                

                else
                {
                    if (bd != null) { bd.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F5F5F5")); bd.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#DDD")); }
                    if (body != null) { body.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#CCC")); }
                    if (shackle != null)
                    {
                        shackle.Stroke = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#BBB"));
                        shackle.Data = Geometry.Parse("M4.5,9 L4.5,5 C4.5,2 6.5,0.5 8,0.5 C9.5,0.5 11.5,2 11.5,5 L11.5,6");
                    }
                    if (hole != null) { hole.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#999")); }

                }

            }
            catch { }
        }

        #endregion
        /// <summary>
        /// With the lock on, each valid width sets the height to width / ratio, rounded: with 307 ×
        /// 378 locked, typing 358 gives 358 / 0.812 ≈ 440.8, shown as 441. suppressLockUpdate stops
        /// the height box's handler from then recomputing the width.
        /// </summary>
        private void onWidthTextChanged(object sender, TextChangedEventArgs e)
        {
            if (!isAspectLocked || suppressLockUpdate) return;
            if (inputWidth == null || inputHeight == null) return;

            double w;
            if (!double.TryParse(inputWidth.Text, out w) || w <= 0) return;
            if (aspectRatio <= 0) return;

            suppressLockUpdate = true;
            double newH = w / aspectRatio;
            inputHeight.Text = getSuitaleDecimalforTextBox(newH);
            suppressLockUpdate = false;
        }

        /// <summary>
        /// Mirror of the width handler: height × ratio becomes the width, so with 307 × 378 locked,
        /// 441 gives about 358.2, shown as 358.
        /// </summary>
        private void onHeightTextChanged(object sender, TextChangedEventArgs e)
        {
            if (!isAspectLocked || suppressLockUpdate) return;
            if (inputWidth == null || inputHeight == null) return;

            double h;
            if (!double.TryParse(inputHeight.Text, out h) || h <= 0) return;
            if (aspectRatio <= 0) return;

            suppressLockUpdate = true;
            double newW = h * aspectRatio;
            inputWidth.Text = getSuitaleDecimalforTextBox(newW);
            suppressLockUpdate = false;
        }
    }
}
