/*
 * A payment dialog that shows the purchase options, turns the chosen option into a price and a
 * digest tag, and then shows a QR payment panel or, after payment, an invoice form. userType (0
 * free, 1 day pass, 2 permanent personal, 3 institution, 5 AI pack) and dayPassSubTier are the
 * shared state: tab and card handlers set them, UpdatePersonalText and UpdateDayPassCardsUI redraw
 * from them, and updatePayInfo reads them to pick the tag passed to pay.CreateQrcode. The caller
 * must set userType before the window loads, because Active_Loaded reads it once to choose the
 * first view. In guide mode every path fills demo values and reports a state string to the main
 * window instead of paying or sending anything.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Effects;
using System.Windows.Navigation;
using System.Windows.Media;
using Brushes = System.Windows.Media.Brushes;
using Image = System.Windows.Controls.Image;


namespace RALNERA
{
    /// <summary>
    /// Active.xaml 的交互逻辑
    /// </summary>
    public partial class Active
    {
        /// <summary>
        /// Shared by every path: it makes the tier tags, supplies the SN code and computer name for
        /// the invoice body, and is passed to NetWork.
        /// </summary>
        private Crypto crypto = new Crypto();
        private FileOperate fo = new FileOperate();

        /// <summary>
        /// Replaced with a new instance on each non-guide call to updatePayInfo; it supplies the
        /// trade number and trade date and is bound to the Active_time label.
        /// </summary>
        private TimesForActive times;
        /// <summary>
        /// Built in the constructor with this window and the main window, so it exists before any
        /// payment call.
        /// </summary>
        private ActivePay pay;
        private MainWindow window;
        /// <summary>
        /// false means the 24-hour pass is selected and true means the permanent licence;
        /// UpdatePersonalText turns this flag into userType 1 or 2.
        /// </summary>
        private bool isPersonalLife;
        /// <summary>
        /// 0 basic, 1 pro, 2 max. The default of 1 matches the XAML, where CardDayPro starts with
        /// the brand border; any other value is treated as 1 by both updatePayInfo and
        /// UpdateDayPassCardsUI.
        /// </summary>
        public int dayPassSubTier = 1;

        public Active(MainWindow window)
        {
            InitializeComponent();
            this.window = window;
            pay = new ActivePay(this, window);
            this.Loaded += Active_Loaded;
        }

        public int userType = 1;

        /// <summary>
        /// Runs once when the window loads, so a later change to userType does not switch the view.
        /// Case 2 is ordered on purpose: OnTabClick calls UpdatePersonalText while isPersonalLife
        /// is still false, which sets userType to 1; setting the flag to true and redrawing again
        /// puts userType back to 2.
        /// </summary>
        private void Active_Loaded(object sender, RoutedEventArgs e)
        {
            if (userType == 5)
            {
                this.Title = "购买 AI 算力包";
                // TabFree's parent is the three-column Grid, and that Grid's parent is the Border
                // holding the whole tab strip, so collapsing that Border hides all three tabs in
                // AI-pack mode.
                var grid = this.TabFree.Parent as Grid;
                if (grid != null)
                {
                    var border = grid.Parent as Border;
                    if (border != null) border.Visibility = Visibility.Collapsed;
                }
                ViewFree.Visibility = Visibility.Collapsed;
                ViewPersonal.Visibility = Visibility.Collapsed;
                ViewGov.Visibility = Visibility.Collapsed;
                ViewAiPack.Visibility = Visibility.Visible;
            }
            else if (userType == 2)
            {
                OnTabClick(TabPersonal, null);
                isPersonalLife = true;
                UpdatePersonalText();
            }
            else if (userType == 3)
            {
                OnTabClick(TabGov, null);
            }
            else if (userType == 1)
            {
                OnTabClick(TabPersonal, null);
                isPersonalLife = false;
                UpdatePersonalText();
            }
        }

        /// <summary>
        /// Sets the price text and detail line and picks the tier key for crypto.getMd5Hash from
        /// userType, and for userType 1 also from dayPassSubTier. Example: userType 1 with
        /// dayPassSubTier 2 gives ￥29.9 and the key "1-2"; userType 0, the free tab, falls to the
        /// else branch and gets the ￥19.9 day-pass text and key "1-1".
        /// </summary>
        public void updatePayInfo()
        {
            string tag = crypto.getMd5Hash("1-1");

            if (userType == 1)
            {
                if (dayPassSubTier == 0)
                {
                    Total_Price.Text = "￥9.9";
                    Active_Price_Detail_Info.Text = "9.9元 / 24小时（120张）";
                    tag = crypto.getMd5Hash("1-0");
                }
                else if (dayPassSubTier == 2)
                {
                    Total_Price.Text = "￥29.9";
                    Active_Price_Detail_Info.Text = "29.9元 / 24小时（500张）";
                    tag = crypto.getMd5Hash("1-2");
                }
                else
                {
                    Total_Price.Text = "￥19.9";
                    Active_Price_Detail_Info.Text = "19.9元 / 24小时（300张）";
                    tag = crypto.getMd5Hash("1-1");
                }
            }
            else if (userType == 2)
            {
                Total_Price.Text = "￥265";
                Active_Price_Detail_Info.Text = "265元 / 永久（基础不限量 + 5000 AI 点）";
                tag = crypto.getMd5Hash("2");
            }
            else if (userType == 3)
            {
                Total_Price.Text = "￥599";
                Active_Price_Detail_Info.Text = "599元 / 永久（基础不限量 + 15000 AI 点）";
                tag = crypto.getMd5Hash("3");
            }
            else if (userType == 5)
            {
                Total_Price.Text = "￥99";
                Active_Price_Detail_Info.Text = "AI 算力包 · 1,500 点";
                tag = crypto.getMd5Hash("5");
            }
            else
            {
                Total_Price.Text = "￥19.9";
                Active_Price_Detail_Info.Text = "19.9元 / 24小时（300张）";
                tag = crypto.getMd5Hash("1-1");
            }

            // Shows the starting countdown text before any timer updates it.
            Active_time.Text = "5分00秒";
            // Guide mode fills demo values, hides the loading overlay, clears the QR image and
            // returns before a trade or QR code is created.
            if (GuideRuntime.IsGuideMode)
            {
                Active_time.Text = "DEMO";
                Active_NO.Text = "DEMO202605040002";
                Active_Trade_Date.Text = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                if (Active_loading != null) Active_loading.Visibility = Visibility.Hidden;
                if (Active_Qrcode != null) Active_Qrcode.Source = null;
                window.SetGuideAutomationState("Ready:ActivePaymentDemo;NoPayment=true");
                return;
            }
            // Order matters: the new TimesForActive supplies the trade number and date shown, and
            // the QR code is requested only after them, using the tag chosen above.
            times = new TimesForActive(this, Active_time);
            Active_NO.Text = times.getTrade_no();
            Active_Trade_Date.Text = times.getTradeDate();
            pay.CreateQrcode(tag);
        }

        /// <summary>
        /// In guide mode nothing is requested from pay, so the demo panel is simply rebuilt;
        /// otherwise the refresh goes to the ActivePay instance.
        /// </summary>
        public void reFreshQrcode()
        {
            if (GuideRuntime.IsGuideMode)
            {
                updatePayInfo();
                return;
            }
            pay.reFreshQrcode();
        }

        private void onBackHome(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Shared by all three pay buttons in the XAML. The price comes from userType at click
        /// time, so tab and card handlers must have already set it. In guide mode the dialog skips
        /// the QR panel and goes straight to the success panel with the invoice and home buttons.
        /// </summary>
        private void onActive(object sender, RoutedEventArgs e)
        {
            updatePayInfo();
            if (GuideRuntime.IsGuideMode)
            {
                PaySNTips.Visibility = Visibility.Hidden;
                PaySNInfo.Visibility = Visibility.Hidden;
                PayResultInfo.Visibility = Visibility.Visible;
                BtnInvoice.Visibility = Visibility.Visible;
                BtnHome.Visibility = Visibility.Visible;
                window.SetGuideAutomationState("Ready:ActivationResultDemo;NoPayment=true");
                return;
            }
            PaySNTips.Visibility = Visibility.Hidden;
            PaySNInfo.Visibility = Visibility.Visible;
            PayResultInfo.Visibility = Visibility.Hidden;
        }

        private void paySNInfoSkip(object sender, RoutedEventArgs e)
        {
            this.Close();
            return;
        }

        //判断输入  弹框提示
        private Boolean checkTextBoxValueValid(TextBox textBox)
        {
            if (textBox.Text.Length > 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public void changeTextBoxBorderColor(TextBox textBox)
        {
            textBox.BorderBrush = Brushes.DarkRed;
        }

        /// <summary>
        /// Swaps the whole payment area for the invoice area; Bill_Info starts visible in the XAML,
        /// so the form opens on its first page.
        /// </summary>
        public void aplayBill()
        {
            PaySN.Visibility = Visibility.Hidden;
            Bill.Visibility = Visibility.Visible;
        }

        private void onAplayBill(object sender, RoutedEventArgs e)
        {
            aplayBill();
        }

        /// <summary>
        /// Every empty required field is marked red first and then one message is shown, so the
        /// user sees all missing fields at once instead of one per click.
        /// </summary>
        private void onBillNextStep(object sender, RoutedEventArgs e)
        {
            if (!checkTextBoxValueValid(Bill_Name)) { changeTextBoxBorderColor(Bill_Name); }
            if (!checkTextBoxValueValid(Bill_NO)) { changeTextBoxBorderColor(Bill_NO); }

            if (!checkTextBoxValueValid(Bill_Name) || !checkTextBoxValueValid(Bill_NO))
            {
                MsgBox.Show("请完成必填字段", "提示", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            Bill_Info.Visibility = Visibility.Hidden;
            Bill_PostAdress.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Same check-then-mark pattern for the four required mailing fields. The result panel is
        /// shown before the send starts; in guide mode nothing is sent.
        /// </summary>
        private void onSubmit(Object sender, RoutedEventArgs e)
        {
            if (!checkTextBoxValueValid(Bill_PostName)) { changeTextBoxBorderColor(Bill_PostName); }
            if (!checkTextBoxValueValid(Bill_PostAddress)) { changeTextBoxBorderColor(Bill_PostAddress); }
            if (!checkTextBoxValueValid(Bill_PostPhone)) { changeTextBoxBorderColor(Bill_PostPhone); }
            if (!checkTextBoxValueValid(Bill_Email)) { changeTextBoxBorderColor(Bill_Email); }

            if (!checkTextBoxValueValid(Bill_PostName) || !checkTextBoxValueValid(Bill_PostAddress) || !checkTextBoxValueValid(Bill_PostPhone) || !checkTextBoxValueValid(Bill_Email))
            {
                MsgBox.Show("请完成必填字段", "提示", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            Bill_Info.Visibility = Visibility.Hidden;
            Bill_PostAdress.Visibility = Visibility.Hidden;
            Bill_PostResult.Visibility = Visibility.Visible;
            if (GuideRuntime.IsGuideMode)
            {
                window.SetGuideAutomationState("Ready:InvoiceDemo;NoEmail=true");
                return;
            }

            NetWork network = new NetWork(this.window, crypto);

            string subject = "发票信息";
            // The body is HTML built from <b> and <br /> tags, with the SN code and computer name
            // first and then the invoice and mailing fields; the text box values are concatenated
            // as typed.
            string body = "";

            body += "<b>【SNCode】</b>" + (crypto.getSNCode()) + "<br />";
            body += "<b>【电脑名】</b>" + crypto.getComputerName() + "<br /><br />";
            body += "<b>--------------------------------------</b><br /><br />";
            body += "<b>【抬头】</b>" + Bill_Name.Text + "<br />";
            body += "<b>【税号】</b>" + Bill_NO.Text + "<br />";
            body += "<b>【地址】</b>" + Bill_Address.Text + "<br />";
            body += "<b>【开户行】</b>" + Bill_Bank.Text + "<br />";
            body += "<b>【开户行账号】</b>" + Bill_BankNO.Text + "<br />";
            body += "<b>【发票电话】</b>" + Bill_Phone.Text + "<br /><br />";
            body += "<b>--------------------------------------</b><br /><br />";
            body += "<b>【收件人】</b>" + Bill_PostName.Text + "<br />";
            body += "<b>【发票邮递地址】</b>" + Bill_PostAddress.Text + "<br />";
            body += "<b>【电话】</b>" + Bill_PostPhone.Text + "<br />";
            body += "<b>【邮箱】</b>" + Bill_Email.Text + "<br />";

            // One first call plus up to three retries, so the send is tried at most four times and
            // stops at the first call that returns true. Each call runs on the UI thread, and the
            // final result is not shown to the user.
            int time = 3;
            Boolean result = network.sendEmailContenttoServer(subject, body);
            while (time > 0 && !result)
            {
                time--;
                result = network.sendEmailContenttoServer(subject, body);
            }
        }

        private void onCloseActive(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Opens the link with the default system handler. Any exception is swallowed so the dialog
        /// stays open, and Handled is set only when the start succeeded.
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start(e.Uri.AbsoluteUri);
                e.Handled = true;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Clipboard.SetText can throw when another process holds the clipboard; the catch then
        /// drops the error and skips the success message.
        /// </summary>
        private void CopyWebUrl_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Clipboard.SetText("https://photo-helper.example/mp");
                MsgBox.Show("网址已成功复制到剪贴板！", "复制成功", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
            catch { }
        }

        /// <summary>
        /// Resets all three tabs and views, then lights up the one named by the Border's Tag. The
        /// Personal branch leaves userType to UpdatePersonalText, which sets 1 or 2 from
        /// isPersonalLife; Free sets 0 and Gov sets 3 directly.
        /// </summary>
        private void OnTabClick(object sender, MouseButtonEventArgs e)
        {
            Border border = sender as Border;
            string tag = border.Tag.ToString();

            ResetTab(TabFree, TxtFree);
            ResetTab(TabPersonal, TxtPersonal);
            ResetTab(TabGov, TxtGov);

            ViewFree.Visibility = Visibility.Collapsed;
            ViewPersonal.Visibility = Visibility.Collapsed;
            ViewGov.Visibility = Visibility.Collapsed;

            if (tag == "Free")
            {
                userType = 0;
                HighlightTab(TabFree, TxtFree);
                ViewFree.Visibility = Visibility.Visible;
            }
            else if (tag == "Personal")
            {
                HighlightTab(TabPersonal, TxtPersonal);
                ViewPersonal.Visibility = Visibility.Visible;
                UpdatePersonalText();
            }
            else if (tag == "Gov")
            {
                userType = 3;
                HighlightTab(TabGov, TxtGov);
                ViewGov.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Redraws only when the selection actually changes from permanent to day pass; a repeated
        /// click does nothing.
        /// </summary>
        private void OnSelectDayPass(object sender, MouseButtonEventArgs e)
        {
            if (isPersonalLife)
            {
                isPersonalLife = false;
                UpdatePersonalText();
            }
        }

        private void OnSelectPermPass(object sender, MouseButtonEventArgs e)
        {
            if (isPersonalLife == false)
            {
                isPersonalLife = true;
                UpdatePersonalText();
            }
        }

        /// <summary>
        /// Takes effect only while the day pass is the active personal option (userType 1) and the
        /// clicked tier differs from the current one. The same rule holds for the pro and max cards
        /// below.
        /// </summary>
        private void OnSelectDayBasic(object sender, MouseButtonEventArgs e)
        {
            if (userType == 1 && dayPassSubTier != 0)
            {
                dayPassSubTier = 0;
                UpdatePersonalText();
            }
        }

        private void OnSelectDayPro(object sender, MouseButtonEventArgs e)
        {
            if (userType == 1 && dayPassSubTier != 1)
            {
                dayPassSubTier = 1;
                UpdatePersonalText();
            }
        }

        private void OnSelectDayMax(object sender, MouseButtonEventArgs e)
        {
            if (userType == 1 && dayPassSubTier != 2)
            {
                dayPassSubTier = 2;
                UpdatePersonalText();
            }
        }

        /// <summary>
        /// Paints all three cards gray first and then repaints the selected one in brand colors, so
        /// exactly one card is highlighted. It also sets the action button text and quota line for
        /// that tier. FindResource throws if any of the named brushes cannot be found.
        /// </summary>
        private void UpdateDayPassCardsUI()
        {
            if (CardDayBasic == null || CardDayPro == null || CardDayMax == null) return;

            var grayBorder = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#D1D5DB"));
            var whiteBg = new SolidColorBrush(System.Windows.Media.Colors.White);
            Brush blackText = (Brush)this.FindResource("ColorTextMain");
            Brush graySubText = (Brush)this.FindResource("ColorTextSub");

            Brush brandBorder = (Brush)this.FindResource("BrandColor");
            Brush brandBg = (Brush)this.FindResource("BrandLightColor");
            Brush brandText = (Brush)this.FindResource("BrandColor");

            Action<Border, Brush, Brush, Brush, Brush> updateCard = (border, borderBrush, bgBrush, textBrush, subTextBrush) =>
            {
                border.BorderBrush = borderBrush;
                // The brand brush is compared by reference, so only a card painted with that exact
                // resource gets the thicker border.
                border.BorderThickness = new Thickness(borderBrush == brandBorder ? 2 : 1);
                border.Background = bgBrush;
                // Relies on the XAML card layout: child 0 is the title, child 1 the quota line and
                // child 2 the price. Title and price share the main brush and the quota line gets
                // the secondary brush.
                if (border.Child is StackPanel sp && sp.Children.Count >= 3)
                {
                    (sp.Children[0] as TextBlock).Foreground = textBrush;
                    (sp.Children[1] as TextBlock).Foreground = subTextBrush;
                    (sp.Children[2] as TextBlock).Foreground = textBrush;
                }
            };

            updateCard(CardDayBasic, grayBorder, whiteBg, blackText, graySubText);
            updateCard(CardDayPro, grayBorder, whiteBg, blackText, graySubText);
            updateCard(CardDayMax, grayBorder, whiteBg, blackText, graySubText);

            if (dayPassSubTier == 0)
            {
                updateCard(CardDayBasic, brandBorder, brandBg, brandText, brandText);
                BtnPersonalAction.Content = "¥9.9 立即开通基础包";
                if (TxtDayPassQuota != null) TxtDayPassQuota.Text = "120 张额度（导出 / 换背景 / AI裁切）";
            }
            else if (dayPassSubTier == 2)
            {
                updateCard(CardDayMax, brandBorder, brandBg, brandText, brandText);
                BtnPersonalAction.Content = "¥29.9 立即开通畅享包";
                if (TxtDayPassQuota != null) TxtDayPassQuota.Text = "500 张额度（导出 / 换背景 / AI裁切）";
            }
            else
            {
                updateCard(CardDayPro, brandBorder, brandBg, brandText, brandText);
                BtnPersonalAction.Content = "¥19.9 立即开通超值包";
                if (TxtDayPassQuota != null) TxtDayPassQuota.Text = "300 张额度（导出 / 换背景 / AI裁切）";
            }
        }

        /// <summary>
        /// The only place in the personal view that sets userType, so the price updatePayInfo
        /// charges follows the day or permanent choice drawn here. For the day pass the button text
        /// comes from UpdateDayPassCardsUI; for the permanent licence it is set directly.
        /// </summary>
        private void UpdatePersonalText()
        {
            if (isPersonalLife == false)
            {
                userType = 1;
                if (DayPassOptions != null) DayPassOptions.Visibility = Visibility.Visible;
                if (PermPassPrice != null) PermPassPrice.Visibility = Visibility.Collapsed;
                if (ProFeaturesPerm != null) ProFeaturesPerm.Visibility = Visibility.Collapsed;
                if (ProFeaturesDay != null) ProFeaturesDay.Visibility = Visibility.Visible;

                UpdateDayPassCardsUI();

                if (CardDay != null && CardPerm != null)
                {
                    CardDay.Background = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#E5E7EB"));
                    TextCardDay.Foreground = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#111827"));
                    CardPerm.Background = new SolidColorBrush(Colors.Transparent);
                    TextCardPerm.Foreground = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#6B7280"));
                }
            }
            else
            {
                userType = 2;
                if (DayPassOptions != null) DayPassOptions.Visibility = Visibility.Collapsed;
                if (PermPassPrice != null) PermPassPrice.Visibility = Visibility.Visible;
                if (ProFeaturesPerm != null) ProFeaturesPerm.Visibility = Visibility.Visible;
                if (ProFeaturesDay != null) ProFeaturesDay.Visibility = Visibility.Collapsed;

                BtnPersonalAction.Content = "¥265 开通永久专业版";
                if (CardDay != null && CardPerm != null)
                {
                    CardPerm.Background = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#E5E7EB"));
                    TextCardPerm.Foreground = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#111827"));
                    CardDay.Background = new SolidColorBrush(Colors.Transparent);
                    TextCardDay.Foreground = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#6B7280"));
                }
            }
        }

        /// <summary>
        /// Returns a tab to the unselected look; OnTabClick calls it for all three tabs before
        /// highlighting one.
        /// </summary>
        private void ResetTab(Border tab, TextBlock txt)
        {
            tab.Background = Brushes.Transparent;
            tab.Effect = null;
            txt.Foreground = (System.Windows.Media.Brush)this.FindResource("ColorTextSub");
            txt.FontWeight = FontWeights.Normal;
        }

        /// <summary>
        /// Gives the selected tab a white background, a light drop shadow and bold main-color text,
        /// which stand out against the gray strip.
        /// </summary>
        private void HighlightTab(Border tab, TextBlock txt)
        {
            tab.Background = Brushes.White;
            tab.Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 4,
                Opacity = 0.08,
                ShadowDepth = 1
            };
            txt.Foreground = (System.Windows.Media.Brush)this.FindResource("ColorTextMain");
            txt.FontWeight = FontWeights.Bold;
        }

        private void onPayActivePro(object sender, RoutedEventArgs e) { }

        private void onActivePro(object sender, RoutedEventArgs e) { }
    }
}
