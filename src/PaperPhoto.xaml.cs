/*
 * Walks staff through a five-step order for printed photo sheets: intro, layout choice, size and
 * glue options, recipient details, then payment. stepIndex drives DoStepLogic, which shows one
 * step panel at a time and loads or frees what that step needs, such as layout thumbnails and the
 * Pay object. currentLayout, selectedSizes and finalPrice are shared state: layout and size clicks
 * change them, CalculatePrice derives the per-sheet price from them, and InitStep5 and
 * CreateOrderData read them to bill and record the order. ProcessSuccessOrder ends the flow by
 * uploading photos, posting the order and mailing a summary. Guide mode swaps every outside call
 * for fixed demo values.
 */
namespace RALNERA
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Media.Animation;
    using System.Windows.Media.Imaging;

    public partial class PaperPhoto : UserControl
    {
        /// <summary>
        /// Decode width in pixels for the large preview; WPF scales the height to keep the aspect
        /// ratio, so this width bounds the memory used by each decoded layout picture.
        /// </summary>
        private const int PreviewDecodePixelWidth = 720;
        /// <summary>
        /// Decode width for the seven layout thumbnails, which are all decoded together whenever
        /// the layout step is shown.
        /// </summary>
        private const int ThumbnailDecodePixelWidth = 220;
        // ============================================================
        // 状态管理
        // ============================================================
        private int stepIndex = 1;
        /// <summary>
        /// Size names currently chosen, in display order; InitStep3 resets it from the layout,
        /// HandleSizeClick edits it, and it feeds the price, the bill and the order specs.
        /// </summary>
        private List<string> selectedSizes = new List<string>();
        /// <summary>
        /// Set by SelectLayout, which the constructor calls with index 0, so it is non-null before
        /// any step logic runs.
        /// </summary>
        private LayoutData currentLayout;
        /// <summary>
        /// Per-sheet price written by CalculatePrice; InitStep5 multiplies it by the photographed
        /// student count and CreateOrderData stores it as the unit price.
        /// </summary>
        private double finalPrice = 2.0; // 初始价格
        private MainWindow window;
        private FileOperate fo;
        private Crypto crypto;
        /// <summary>
        /// Created for step 5 by EnsurePayInitialized and dropped by CleanupPaymentResources
        /// whenever DoStepLogic shows any other step.
        /// </summary>
        private Pay pay;
        // ============================================================
        // 版式数据配置
        // ============================================================
        private List<LayoutData> layouts = new List<LayoutData>
        {
            new LayoutData { Id = 1, Name = "版式一", Desc = "8张/版 · 常用标准", Type = "g-type-1",
                CanGlue = true, IsMixed = false, IsCut = false, SizeMode = "single",
                DefaultSizes = new List<string>{"1寸"} },

            new LayoutData { Id = 2, Name = "版式二", Desc = "8张/版 · 底部含文字", Type = "g-type-2",
                CanGlue = true, IsMixed = false, IsCut = false, SizeMode = "single",
                DefaultSizes = new List<string>{"1寸"} },

            new LayoutData { Id = 3, Name = "版式三", Desc = "6张/版 · 4张1寸+2张2寸", Type = "g-type-3",
                CanGlue = true, IsMixed = true, IsCut = false, SizeMode = "double",
                DefaultSizes = new List<string>{"1寸", "2寸"} },

            new LayoutData { Id = 4, Name = "版式四", Desc = "12张/版 · 1寸2寸混排", Type = "g-type-4",
                CanGlue = true, IsMixed = true, IsCut = false, SizeMode = "double",
                DefaultSizes = new List<string>{"1寸", "2寸"} },

            // 裁切 & 固定尺寸
            new LayoutData { Id = 5, Name = "版式五", Desc = "8张/版 · 已裁切·带背胶", Type = "g-type-5",
                CanGlue = false, IsGlueForced = true, IsMixed = false, IsCut = true, SizeMode = "fixed",
                FixedSizes = new List<string>{"1寸"} },

            new LayoutData { Id = 6, Name = "版式六", Desc = "6张/版 · 已裁切·带背胶 · 4张1寸+2张2寸", Type = "g-type-6",
                CanGlue = false, IsGlueForced = true, IsMixed = true, IsCut = true, SizeMode = "fixed",
                FixedSizes = new List<string>{"1寸", "2寸"} },

            new LayoutData { Id = 7, Name = "版式七", Desc = "4张/版 ·2寸·已裁切·带背胶", Type = "g-type-7",
                CanGlue = false, IsGlueForced = true, IsMixed = false, IsCut = true, SizeMode = "fixed",
                FixedSizes = new List<string>{"2寸"} }
        };
        // 尺寸分类 (用于互斥逻辑)
        private List<string> sizeCat1 = new List<string> { "小1寸", "1寸", "大1寸" };
        /// <summary>
        /// The two size families: in a two-size layout HandleSizeClick keeps one name from each,
        /// and any name from the second family adds the 2寸 surcharge in CalculatePrice.
        /// </summary>
        private List<string> sizeCat2 = new List<string> { "小2寸", "2寸", "大2寸" };

        /// <summary>
        /// Takes the host window, whose students collection, view panels and guide state this page
        /// reads and changes.
        /// </summary>
        public PaperPhoto(MainWindow window)
        {
            this.window = window;
            // Must run before any named control is touched, because ApplyImageQualitySettings and
            // SelectLayout write to controls created here.
            InitializeComponent();

            crypto = new Crypto();
            fo = new FileOperate();

            // Unloading releases payment, the overlay and the decoded images, so a page removed
            // from the host keeps no running Pay or bitmaps.
            this.Unloaded += PaperPhoto_Unloaded;
            ApplyImageQualitySettings();
            // 默认选第一个版式
            SelectLayout(0);
            // In guide mode this prefills the recipient boxes with demo values; otherwise they
            // stay empty until LoadUserInfo runs on leaving step 3.
            ApplyGuideModeDemoRecipient();
        }

        /// <summary>
        /// Sets high-quality scaling on the preview and every thumbnail, since the images are
        /// decoded at a fixed width and then stretched to fit their controls.
        /// </summary>
        private void ApplyImageQualitySettings()
        {
            if (PreviewImage != null)
            {
                RenderOptions.SetBitmapScalingMode(PreviewImage, BitmapScalingMode.HighQuality);
            }

            foreach (Image image in GetLayoutThumbnailImages())
            {
                RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
            }
        }

        private static string GetLayoutImageUri(int layoutId)
        {
            // The resource name is the layout Id padded to three digits, so Id 3 maps to
            // SysImage/003.jpg among the application's pack resources.
            return "pack://application:,,,/SysImage/" + layoutId.ToString("D3") + ".jpg";
        }

        private static BitmapImage LoadLayoutBitmap(int layoutId, int decodePixelWidth)
        {
            Uri resourceUri = new Uri(GetLayoutImageUri(layoutId), UriKind.Absolute);
            var resourceStream = Application.GetResourceStream(resourceUri);
            // A missing wrapper or stream is turned into FileNotFoundException carrying the
            // resource URI.
            if (resourceStream == null || resourceStream.Stream == null)
            {
                throw new FileNotFoundException("未找到版式图片资源", resourceUri.ToString());
            }

            using (Stream imageStream = resourceStream.Stream)
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.StreamSource = imageStream;
                // OnLoad decodes the whole image during EndInit, which is what lets the using
                // block dispose the resource stream right after.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                bitmap.DecodePixelWidth = decodePixelWidth;
                bitmap.EndInit();
                // Freezing makes the bitmap read-only and usable from any thread.
                bitmap.Freeze();
                return bitmap;
            }
        }

        /// <summary>
        /// Yields the thumbnail controls in card order; LoadLayoutThumbnails pairs the n-th one
        /// with layout Id n+1, so this order must match the layouts list.
        /// </summary>
        private IEnumerable<Image> GetLayoutThumbnailImages()
        {
            yield return LayoutThumb0;
            yield return LayoutThumb1;
            yield return LayoutThumb2;
            yield return LayoutThumb3;
            yield return LayoutThumb4;
            yield return LayoutThumb5;
            yield return LayoutThumb6;
        }

        private void LoadLayoutThumbnails()
        {
            // Layout Ids start at 1 while the cards start at 0, so LayoutThumb0 gets 001.jpg and
            // LayoutThumb6 gets 007.jpg.
            int layoutId = 1;
            foreach (Image image in GetLayoutThumbnailImages())
            {
                image.Source = LoadLayoutBitmap(layoutId, ThumbnailDecodePixelWidth);
                layoutId++;
            }
        }

        private void ClearLayoutThumbnails()
        {
            foreach (Image image in GetLayoutThumbnailImages())
            {
                // Dropping the sources releases the decoded thumbnails; DoStepLogic calls this for
                // every step except 2, and LoadLayoutThumbnails decodes them again on return.
                image.Source = null;
            }
        }

        private void PaperPhoto_Unloaded(object sender, RoutedEventArgs e)
        {
            CleanupPageResources(clearPreviewImage: true);
        }

        // --- 交互逻辑 ---
        private void OnLayoutCardClick(object sender, MouseButtonEventArgs e)
        {
            // The card's Tag holds the zero-based layout index as text, 0 to 6; a Tag that does
            // not parse as a number is ignored.
            if (sender is Border borer && borer.Tag != null)
            {
                if (int.TryParse(borer.Tag.ToString(), out int idx))
                {
                    SelectLayout(idx);
                }
            }
        }

        private void OnLayoutCardButtonClick(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement element && element.Tag != null)
            {
                if (int.TryParse(element.Tag.ToString(), out int idx))
                {
                    SelectLayout(idx);
                    // Stops the routed Click event from bubbling further up the element tree.
                    e.Handled = true;
                }
            }
        }

        private void SelectLayout(int index)
        {
            // index is a list position, not a layout Id, so Tag 4 selects the layout with Id 5; an
            // index outside 0 to 6 makes the List indexer throw ArgumentOutOfRangeException.
            currentLayout = layouts[index];

            // 更新 UI 文字
            SelectedLayoutName.Text = currentLayout.Name;
            PreviewLabel.Text = $"{currentLayout.Name} {currentLayout.Desc}";
            UpdatePreviewGrid(currentLayout);

            // 更新选中状态 (遍历所有 Border 重置样式)
            int i = 0;
            // i counts every child, Border or not, so the highlighted card is the child whose
            // position equals index; the card order in LayoutListContainer must match the layouts
            // list.
            foreach (var child in LayoutListContainer.Children)
            {
                if (child is Border border)
                {
                    var g = border.Child as Grid;
                    if (g != null)
                    {
                        UIElement overlay = null;
                        // Each card grid holds the thumbnail first and the check-mark grid second,
                        // so child 1 is the mark shown only on the selected card.
                        if (g.Children.Count > 1)
                            overlay = g.Children[1]; // 对勾是第二个子元素
                        if (i == index)
                        {
                            border.BorderBrush = (Brush)FindResource("TealColor");
                            border.BorderThickness = new Thickness(2);
                            border.Background = (Brush)FindResource("TealLight");
                            if (overlay != null) overlay.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            border.BorderBrush = (Brush)FindResource("BorderColor");
                            border.BorderThickness = new Thickness(1);
                            border.Background = Brushes.White;
                            if (overlay != null) overlay.Visibility = Visibility.Collapsed;
                        }
                    }
                }
                i++;
            }
        }

        private void UpdatePreviewGrid(LayoutData data)
        {
            if (PreviewImage != null)
            {
                try
                {
                    // Decodes the same resource as the thumbnail, but at the larger preview width.
                    PreviewImage.Source = LoadLayoutBitmap(data.Id, PreviewDecodePixelWidth);
                }
                catch (Exception ex)
                {
                    // On any load error the message goes to the console and the preview is
                    // cleared, so a missing image leaves an empty preview instead of failing the
                    // step.
                    Console.WriteLine("加载预览图失败: " + ex.Message);
                    PreviewImage.Source = null;
                }
            }
        }

        // --- 尺寸交互 ---
        private void OnSizeCardClick(object sender, MouseButtonEventArgs e)
        {
            // Size card Tags hold the size name itself, such as 1寸, which is the key used in
            // selectedSizes and UpdateSizeUI.
            if (sender is Border b && b.Tag != null)
            {
                HandleSizeClick(b.Tag.ToString());
            }
        }

        private void OnSizeCardButtonClick(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement element && element.Tag != null)
            {
                HandleSizeClick(element.Tag.ToString());
                e.Handled = true;
            }
        }

        private void HandleSizeClick(string sizeName)
        {
            // Fixed layouts reject any change; UpdateSizeUI also disables their size cards.
            if (currentLayout.SizeMode == "fixed")
            {
                MessageBox.Show("当前版式尺寸固定，无法修改");
                return;
            }

            if (currentLayout.SizeMode == "single")
            {
                // A single-size layout always keeps exactly one entry, the last one clicked.
                selectedSizes.Clear();
                selectedSizes.Add(sizeName);
            }
            else if (currentLayout.SizeMode == "double")
            {
                // 互斥逻辑：如果点击了同类，替换掉另一个同类
                if (sizeCat1.Contains(sizeName))
                {
                    // Example: with [1寸, 2寸], clicking 大1寸 removes 1寸 and inserts at the front,
                    // giving [大1寸, 2寸]; the first-family entry always stays first.
                    selectedSizes.RemoveAll(s => sizeCat1.Contains(s));
                    selectedSizes.Insert(0, sizeName); // 保证第一个位置
                }
                else
                {
                    // Any name outside the first family takes this branch: with [1寸, 2寸], clicking
                    // 小2寸 gives [1寸, 小2寸].
                    selectedSizes.RemoveAll(s => sizeCat2.Contains(s));
                    selectedSizes.Add(sizeName);
                }

                // If more than two names remain, only the first two are kept.
                if (selectedSizes.Count > 2)
                {
                    selectedSizes = selectedSizes.Take(2).ToList();
                }
            }

            // The highlight and the price are refreshed after every accepted click.
            UpdateSizeUI();
            CalculatePrice();
        }

        private void UpdateSizeUI()
        {
            // Maps each size name to its card so selected names can be highlighted; a selected
            // name without a card is skipped.
            var allCards = new Dictionary<string, Border>
            {
                { "小1寸", SizeCard_Small1 }, { "1寸", SizeCard_1 }, { "大1寸", SizeCard_Big1 },
                { "小2寸", SizeCard_Small2 }, { "2寸", SizeCard_2 }, { "大2寸", SizeCard_Big2 }
            };

            // 重置
            foreach (var kvp in allCards)
            {
                Border b = kvp.Value;
                b.BorderBrush = (Brush)FindResource("BorderColor");
                b.Background = Brushes.White;
                b.BorderThickness = new Thickness(1);
                // Fixed layouts show every card dimmed and disabled; the loop below brings
                // selected cards back to full opacity.
                if (currentLayout.SizeMode == "fixed")
                {
                    b.Opacity = 0.3;
                    b.IsEnabled = false; // 不可点击
                }
                else
                {
                    b.Opacity = 1;
                    b.IsEnabled = true;
                }
            }

            // 高亮选中
            foreach (var key in selectedSizes)
            {
                if (allCards.ContainsKey(key))
                {
                    Border b = allCards[key];
                    b.BorderBrush = (Brush)FindResource("TealColor");
                    b.Background = (Brush)FindResource("TealLight");
                    b.BorderThickness = new Thickness(2);
                    if (currentLayout.SizeMode == "fixed") b.Opacity = 1; // 固定尺寸保持高亮显示
                }
            }

            // 更新 Label
            if (s3_size_label != null)
            {
                if (selectedSizes.Count > 0)
                {
                    // Names are joined in list order, for example 已选：1寸 + 2寸; an empty list shows
                    // the prompt instead.
                    s3_size_label.Text = "已选：" + string.Join(" + ", selectedSizes);
                }
                else
                {
                    s3_size_label.Text = "请选择尺寸";
                }
            }
        }

        // --- 步骤导航 ---
        private void onNextStep(object sender, RoutedEventArgs e)
        {
            // Step 1 blocks unless at least one student has studentState true, since there would
            // be nothing to print.
            if (stepIndex == 1)
            {
                if (getHavePhotoedStudentsNumber(window.students) <= 0)
                {
                    MsgBox.Show("没有发现有照片可冲印", "提示", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }
            }
            // Leaving step 3 refills the recipient boxes from saved settings, or from demo values
            // in guide mode, replacing whatever they held.
            if (stepIndex == 3)
            {
                LoadUserInfo();
            }
            // Leaving step 4 requires valid recipient text and saves it before the payment step is
            // built.
            if (stepIndex == 4)
            {
                if (!VerifyReciveInfo())
                {
                    return;
                }
                SaveUserInfo();
            }

            stepIndex++;
            // Clamped at 5, so the payment step is never passed by this handler.
            if (stepIndex > 5) stepIndex = 5;
            DoStepLogic(stepIndex);
        }

        private void onLastStep(object sender, RoutedEventArgs e)
        {
            stepIndex--;
            if (stepIndex < 0) stepIndex = 0;
            // Going back runs DoStepLogic, which stops payment whenever the new step is not 5.
            DoStepLogic(stepIndex);
        }

        private void onBackHome(object sender, RoutedEventArgs e)
        {
            // Releases payment, the overlay and images, then sets the panels back to the step 1
            // view and hands control to the main view.
            CleanupPageResources(clearPreviewImage: true);
            Grid_Success.Visibility = Visibility.Collapsed;
            Grid_Step1.Visibility = Visibility.Visible;
            Grid_Step5.Visibility = Visibility.Collapsed;
            window.MainView.Visibility = Visibility.Visible;
            window.PrintPhotoView.Visibility = Visibility.Collapsed;
            window.OrdersView.Visibility = Visibility.Collapsed;
            window.OutputPhotoView.Visibility = Visibility.Collapsed;
            // Clearing the host's content removes this page from the visual tree, which also
            // raises Unloaded and its cleanup.
            window.PrintPhotoContent.Content = null;
            window.ResumeCaptureAfterAuxiliaryView();
        }

        private void DoStepLogic(int step)
        {
            // Any step other than 5 stops and drops the Pay object, so re-entering step 5 builds a
            // new one with a new QR code.
            if (step != 5)
            {
                CleanupPaymentResources();
            }
            HideSubmittingOverlay();
            // Thumbnails stay decoded only while step 2 is visible.
            if (step != 2)
            {
                ClearLayoutThumbnails();
            }

            Grid_Step1.Visibility = Visibility.Collapsed;
            Grid_Step2.Visibility = Visibility.Collapsed;
            Grid_Step3.Visibility = Visibility.Collapsed;
            Grid_Step4.Visibility = Visibility.Collapsed;
            Grid_Step5.Visibility = Visibility.Collapsed;

            switch (step)
            {
                case 1:
                    Grid_Step1.Visibility = Visibility.Visible;
                    // Step 1 resets the label text but leaves the preview image as it was.
                    PreviewLabel.Text = "当前预览：版式一";
                    break;
                case 2:
                    Grid_Step2.Visibility = Visibility.Visible;
                    // Reloaded on every entry to step 2 because every other step cleared them.
                    LoadLayoutThumbnails();
                    PreviewLabel.Text = "预览：" + currentLayout.Name;
                    UpdatePreviewGrid(currentLayout);
                    break;
                case 3:
                    Grid_Step3.Visibility = Visibility.Visible;
                    InitStep3();
                    break;
                case 4:
                    Grid_Step4.Visibility = Visibility.Visible;
                    PreviewLabel.Text = "收件人信息";
                    break;
                case 5:
                    Grid_Step5.Visibility = Visibility.Visible;
                    InitStep5();
                    break;
            }
        }

        private void InitStep3()
        {
            // Entering step 3 rebuilds its state from currentLayout: glue is unchecked and sizes
            // go back to the layout's list, so returning from step 4 discards earlier size and
            // glue choices.
            UpdatePreviewGrid(currentLayout);
            PreviewLabel.Text = "配置：" + currentLayout.Name;

            // 背胶控制
            GlueOptionBox.Visibility = currentLayout.CanGlue ? Visibility.Visible : Visibility.Collapsed;
            // The glue option shows only when the layout allows optional glue; glue-forced layouts
            // hide it but are still charged in CalculatePrice.
            GlueOptionBoxTitle.Visibility = currentLayout.CanGlue ? Visibility.Visible : Visibility.Collapsed;
            if (currentLayout.CanGlue)
            {
                GlueCheckBox.IsChecked = false;
            }

            // 尺寸初始化
            if (currentLayout.SizeMode == "fixed")
            {
                // Copies the list, so later edits to selectedSizes never change the layout's own
                // FixedSizes or DefaultSizes.
                selectedSizes = new List<string>(currentLayout.FixedSizes);
                FixedAlertBox.Visibility = Visibility.Visible;
                FixedAlertText.Text = $"当前版式仅支持 {string.Join("+", selectedSizes)} 规格，已自动锁定";
            }
            else
            {
                selectedSizes = new List<string>(currentLayout.DefaultSizes);
                FixedAlertBox.Visibility = Visibility.Collapsed;
            }

            UpdateSizeUI();
            CalculatePrice();
        }

        private void OnGlueChecked(object sender, RoutedEventArgs e)
        {
            // Every click on the glue checkbox reprices, whether it checks or unchecks.
            CalculatePrice();
        }

        private void CalculatePrice()
        {
            // Worked example: layout six has a second-family size, is mixed, cut and glue-forced,
            // so 2.0 + 0.4 + 0.2 + 1.0 + 0.5 = 4.1, shown as 4.10; layout one with glue checked
            // gives 2.5.
            double p = 2.0;
            List<string> details = new List<string> { "基础价 ¥2.0" };

            // 2寸溢价
            if (selectedSizes.Any(s => sizeCat2.Contains(s)))
            {
                // Added once, however many second-family sizes are selected.
                p += 0.4;
                details.Add("2寸规格 +¥0.4");
            }
            // 混合
            if (currentLayout.IsMixed)
            {
                p += 0.2;
                details.Add("混合版式 +¥0.2");
            }
            // 裁切
            if (currentLayout.IsCut)
            {
                p += 1.0;
                details.Add("裁切 +¥1.0");
            }

            // 背胶
            if ((currentLayout.CanGlue && (GlueCheckBox.IsChecked == true)) || currentLayout.IsGlueForced)
            {
                // Same glue rule as in InitStep5 and CreateOrderData; the three must agree so
                // price, bill and stored order match.
                p += 0.5;
                details.Add("背胶 +¥0.5");
            }

            // finalPrice keeps the unrounded double, while the text shows two decimals.
            finalPrice = p;
            CalculatedPrice.Text = p.ToString("0.00");
            PriceDetailText.Text = string.Join(" | ", details);
        }

        private void InitStep5()
        {
            // 汇总
            PreviewLabel.Text = $"{currentLayout.Name} + {string.Join(" + ", selectedSizes)}";

            BillLayout.Text = $"{currentLayout.Name} + {string.Join(" + ", selectedSizes)}";
            // Shows the per-sheet price text from step 3 and the number of photographed students.
            BillPriceDetail.Text = CalculatedPrice.Text + "元/版，共" + getHavePhotoedStudentsNumber(window.students).ToString() + "人";

            int num = getHavePhotoedStudentsNumber(window.students);
            // Example: 4.1 per sheet for 30 photographed students gives 123.00; this formatted
            // string is also the amount passed to Pay.
            double total = finalPrice * num;
            string totalStr = total.ToString("0.00");

            // 支付页与明细页都展示当前订单金额
            BillTotal.Text = totalStr;
            Total_Price.Text = totalStr;

            List<string> svc = new List<string>();
            if (currentLayout.IsCut) svc.Add("已裁切");
            if ((currentLayout.CanGlue && (GlueCheckBox.IsChecked == true)) || currentLayout.IsGlueForced) svc.Add("带背胶");
            // A non-blank remark is listed as an extra service entry, untrimmed.
            if (InputRemark.Text.Trim().Length > 0) svc.Add(InputRemark.Text);
            BillSvc.Text = svc.Count > 0 ? string.Join("、", svc) : "--";

            BillUser.Text = InputName.Text + "  " + InputPhone.Text;
            BillAddr.Text = InputAddress.Text;

            // Guide mode shows a local demo QR image and a fixed demo order number and never
            // creates a Pay object.
            if (GuideRuntime.IsGuideMode)
            {
                if (AlipayQrcode != null)
                {
                    AlipayQrcode.Source = LoadGuideDemoPaymentQr();
                    AlipayQrcode.Visibility = Visibility.Visible;
                }
                if (AlipayLoading != null)
                {
                    AlipayLoading.Visibility = Visibility.Hidden;
                }
                if (AlipayTime != null)
                {
                    AlipayTime.Text = "DEMO202605040001";
                }
                window.SetGuideAutomationState("Ready:PaperPaymentDemo;OrderNo=DEMO202605040001");
            }
            else
            {
                // Pay is reused if it still exists, else built, and receives the total as
                // formatted text before createQrcode.
                EnsurePayInitialized();
                pay.totalPrice = totalStr;
                pay.createQrcode();
            }
        }

        private BitmapImage LoadGuideDemoPaymentQr()
        {
            // A blank or missing demo path returns null, which leaves the QR image empty.
            if (string.IsNullOrWhiteSpace(GuideRuntime.DemoMobileQrPath) ||
                !File.Exists(GuideRuntime.DemoMobileQrPath))
            {
                return null;
            }

            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the file fully during EndInit, so the file is not held open afterward.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.UriSource = new Uri(GuideRuntime.DemoMobileQrPath, UriKind.Absolute);
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }

        private void EnsurePayInitialized()
        {
            // An existing Pay is kept and only pointed back at this page.
            if (pay != null)
            {
                pay.paperPhoto = this;
                return;
            }

            // Pay is handed the step-5 QR image, loading indicator and its rotation, the success
            // panel and the status text.
            pay = new Pay(window, AlipayQrcode, AlipayLoading, Grid_Success, AlipayTime, AlipayLoadingRotate);
            pay.payType = 2;
            pay.paperPhoto = this;
        }

        private void CleanupPaymentResources()
        {
            if (pay != null)
            {
                // StopAndReset runs before the reference is dropped, and a null pay makes this a
                // no-op, so it can run on every step change.
                pay.StopAndReset();
                pay = null;
            }
        }

        private void CleanupPageResources(bool clearPreviewImage)
        {
            // Shared by unload, back-home and order details: payment, overlay and thumbnails are
            // always released, the preview only when asked.
            CleanupPaymentResources();
            HideSubmittingOverlay();
            ClearLayoutThumbnails();

            if (Grid_Success != null)
            {
                Grid_Success.Visibility = Visibility.Collapsed;
            }

            if (clearPreviewImage && PreviewImage != null)
            {
                PreviewImage.Source = null;
            }
        }

        private void ShowSubmittingOverlay()
        {
            if (Grid_Submitting != null)
            {
                Grid_Submitting.Visibility = Visibility.Visible;
            }
            // Showing the overlay and starting its spinner go together; HideSubmittingOverlay
            // undoes both.
            StartRotationAnimation(SubmitRotate);
        }

        private void HideSubmittingOverlay()
        {
            if (Grid_Submitting != null)
            {
                Grid_Submitting.Visibility = Visibility.Collapsed;
            }
            StopRotationAnimation(SubmitRotate);
        }

        private static void StartRotationAnimation(RotateTransform rotateTransform)
        {
            if (rotateTransform == null)
            {
                return;
            }
            // One full turn per second, repeated until stopped.
            DoubleAnimation animation = new DoubleAnimation(0, 360, new Duration(TimeSpan.FromSeconds(1)));
            animation.RepeatBehavior = RepeatBehavior.Forever;
            rotateTransform.BeginAnimation(RotateTransform.AngleProperty, animation);
        }

        private static void StopRotationAnimation(RotateTransform rotateTransform)
        {
            if (rotateTransform == null)
            {
                return;
            }
            // Passing null removes the animation, then Angle is set back to 0 so the spinner
            // starts level next time.
            rotateTransform.BeginAnimation(RotateTransform.AngleProperty, null);
            rotateTransform.Angle = 0;
        }

        private void ApplyGuideModeDemoRecipient()
        {
            if (!GuideRuntime.IsGuideMode)
            {
                return;
            }

            // Demo recipient values, each long enough to pass VerifyReciveInfo.
            InputName.Text = "Zhang San";
            InputPhone.Text = "13800000000";
            InputAddress.Text = "Demo Province Demo City Demo Road 1";
            InputRemark.Text = "Guide mode demo order";
        }

        private bool VerifyReciveInfo()
        {
            // Checks raw, untrimmed lengths in order and stops at the first failure; with
            // InputPhone's MaxLength of 11 the phone must be exactly 11 characters.
            if (InputName.Text.Length < 2)
            {
                MsgBox.Show("请填写 有效的收货人姓名", "提示", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return false;
            }
            if (InputPhone.Text.Length < 11)
            {
                MsgBox.Show("请填写有效的手机号", "提示", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return false;
            }
            if (InputAddress.Text.Length < 5)
            {
                MsgBox.Show("请填写有效的详细地址", "提示", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return false;
            }
            return true;
        }

        private void SaveUserInfo()
        {
            // Guide mode never writes settings, so demo values never replace a saved recipient.
            if (GuideRuntime.IsGuideMode)
            {
                return;
            }

            ConfigManager.Settings.ReceiverName = InputName.Text.Trim();
            ConfigManager.Settings.ReceiverPhone = InputPhone.Text.Trim();
            ConfigManager.Settings.ReceiverAddress = InputAddress.Text.Trim();
            ConfigManager.Settings.ReceiverRemark = InputRemark.Text.Trim();
            // Values are trimmed before saving, so LoadUserInfo brings back trimmed text.
            ConfigManager.Save();
        }

        private void LoadUserInfo()
        {
            if (GuideRuntime.IsGuideMode)
            {
                ApplyGuideModeDemoRecipient();
                return;
            }

            // With no settings object the boxes keep their current text.
            if (ConfigManager.Settings != null)
            {

                InputName.Text = ConfigManager.Settings.ReceiverName;
                InputPhone.Text = ConfigManager.Settings.ReceiverPhone;
                InputAddress.Text = ConfigManager.Settings.ReceiverAddress;
                InputRemark.Text = ConfigManager.Settings.ReceiverRemark;
            }
        }

        private int getHavePhotoedStudentsNumber(System.Collections.ObjectModel.ObservableCollection<Student> students)
        {
            // Counts only students whose studentState is true; a null collection counts as zero,
            // which blocks step 1.
            if (students == null) return 0;
            return students.AsEnumerable().Count(s => s.studentState == true);
        }

        public void showProgressAnduploadPhotos()
        {
            if (GuideRuntime.IsGuideMode)
            {
                window.SetGuideAutomationState("Ready:PaperUploadDemo;NoUpload=true");
                return;
            }

            // Upload gets the shared FileOperate and Crypto instances.
            Upload up = new Upload(window, fo, crypto)
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = window
            };

            // ShowDialog blocks, so the caller continues only after the Upload dialog has closed.
            up.ShowDialog();
            up.Close();
        }

        /// <summary>
        /// Outside guide mode this reads pay for the order number and total, so it must run while
        /// pay is still set; a total that does not parse becomes 0.
        /// </summary>
        private PrintOrderData CreateOrderData()
        {
            // 整理订单数据
            PrintOrderData o = new PrintOrderData
            {
                OrderNo = GuideRuntime.IsGuideMode ? "DEMO202605040001" : pay.paySucessNo,
                SnCode = crypto.getSNCode(),
                TradeNo = null, // 留空
                PhotoCount = getHavePhotoedStudentsNumber(window.students),

                // 照片服务
                LayoutName = currentLayout.Name,
                LayoutSpecs = string.Join(",", selectedSizes),
                IsCut = currentLayout.IsCut,
                IsGlued = (currentLayout.CanGlue && (GlueCheckBox.IsChecked == true)) || currentLayout.IsGlueForced,

                UnitPrice = (decimal)finalPrice,
                TotalPrice = decimal.TryParse(GuideRuntime.IsGuideMode ? Total_Price.Text : pay.totalPrice, out decimal tp) ? tp : 0,

                // 收件人
                ReceiverName = InputName.Text.Trim(),
                ReceiverPhone = InputPhone.Text.Trim(),
                ReceiverAddress = InputAddress.Text.Trim(),
                Remark = InputRemark.Text.Trim(),
                CreatedAt = DateTime.Now
            };
            return o;
        }

        /// <summary>
        /// 生成发送给服务器的邮件正文
        /// </summary>
        private string GenerateMailBody(PrintOrderData order)
        {
            // Builds an HTML fragment, one bold label and value per line ending in <br />; the
            // total is left out here and goes into the subject built by ProcessSuccessOrder.
            string sBody = "<b>【电脑名称】</b>" + Environment.MachineName + "<br />" +
                        "<b>【照片数量】</b>" + order.PhotoCount.ToString() + "<br />" +
                        "<b>【版  式】</b>" + order.LayoutName + "<br />" +
                        "<b>【规  格】</b>" + order.LayoutSpecs + "<br />" +
                        "<b>【裁  切】</b>" + (order.IsCut ? "已裁切" : "未裁切") + "<br />" +
                        "<b>【背  胶】</b>" + (order.IsGlued ? "带背胶" : "无背胶") + "<br />" +
                        "<b>【单 价】</b>" + order.UnitPrice.ToString() + "<br />" +
                        "<b>【订单号】</b>" + order.OrderNo + "<br />" +
                        "<b>【收件人】</b>" + order.ReceiverName + "<br />" +
                        "<b>【电  话】</b>" + order.ReceiverPhone + "<br />" +
                        "<b>【地  址】</b>" + order.ReceiverAddress + "<br />" +
                        "<b>【备  注】</b>" + order.Remark + "<br />";
            return sBody;

        }

        public async void ProcessSuccessOrder(string payNo)
        {
            // Built first, while pay still holds the payment number and total text.
            PrintOrderData orderData = CreateOrderData();

            // Guide mode skips upload, server and mail and goes straight to the success panel.
            if (GuideRuntime.IsGuideMode)
            {
                HideSubmittingOverlay();
                CleanupPaymentResources();
                window.SetGuideAutomationState("Ready:PaperOrderSuccessDemo;OrderNo=" + orderData.OrderNo);
                if (Grid_Success != null)
                {
                    Grid_Success.Visibility = Visibility.Visible;
                }
                return;
            }

            // NetWork gets the window and the shared Crypto instance.
            NetWork net = new NetWork(window, crypto);

            // 前台直接显示：上传图片的进度条
            showProgressAnduploadPhotos();

            // 前台等待进度：显示提交等待信息
            ShowSubmittingOverlay();

            // 给UI线程渲染等待层的时间，避免切页后提交状态未及时显示
            await Task.Delay(100);

            // 后台线程：上传订单信息 + 发送邮件
            Exception backgroundError = null;
            await Task.Run(() =>
            {
                // Runs on a thread-pool thread and reads only orderData and net, not controls; a
                // failed order upload is only written to the console and the mail is still sent.
                try
                {
                    // 上传订单到服务器后台
                    if (!net.UploadPaperOrder(orderData))
                        Console.WriteLine("订单保存失败，建议记录日志");

                    string sSubject = "新订单【洗照片】 总金额：" + orderData.TotalPrice.ToString();
                    string sBody = GenerateMailBody(orderData);
                    // num-- > 0 passes for 3, 2 and 1, so the mail is tried at most three times
                    // and stops at the first true result.
                    int num = 3;
                    bool res = false;
                    while ((num-- > 0) && !res)
                    {
                        res = net.sendEmailContenttoServer(sSubject, sBody);
                    }

                }
                catch (Exception ex)
                {
                    // Any exception ends the background work with a console message and is kept
                    // so the user is told after the overlay closes.
                    Console.WriteLine("后台任务异常：" + ex.Message);
                    backgroundError = ex;
                }
            });

            // 提交流程结束后关闭等待层
            HideSubmittingOverlay();
            if (backgroundError != null)
            {
                MsgBox.Show("支付已成功，但订单提交出现异常，请记下订单号并联系客服：" + orderData.OrderNo, "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            // pay is released only now, after CreateOrderData has read it.
            CleanupPaymentResources();

            // 显示成功界面
            if (Grid_Success != null)
            {
                Grid_Success.Visibility = Visibility.Visible;
            }
        }

        private void onCheckOrderDetails(object sender, RoutedEventArgs e)
        {
            // Releases page resources, detaches the page from its host and hands over to the
            // window's order view.
            CleanupPageResources(clearPreviewImage: true);
            window.PrintPhotoContent.Content = null;
            window.onMyOrder(sender, e);
        }

    }
}
