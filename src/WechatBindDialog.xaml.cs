/*
 * Runs one scan-to-confirm licence action. The constructor sets the titles for the action. When
 * the window loads, it either shows an offline demo code or fetches a token and base64 QR image
 * from the server on a worker thread. After the image fades in, a two-second DispatcherTimer polls
 * the server with that token until it reports success, failure or expiry, or until the tick limit
 * passes. Network calls run through Task.Run, while every UI update stays on the dispatcher
 * thread. OperationSuccess and DialogResult tell the caller how it ended.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Net;
using System.Collections.Specialized;
using System.Text;
using Newtonsoft.Json;

namespace RALNERA
{
    public partial class WechatBindDialog : Window
    {
        /// <summary>
        /// Set from the server reply, or to a fixed demo value in tutorial mode. PollStatus sends
        /// it on every poll.
        /// </summary>
        private string _token;
        private string _action;
        private DispatcherTimer _pollTimer;
        /// <summary>
        /// Counts timer ticks, including ticks skipped because a poll was still running.
        /// </summary>
        private int _pollCount;
        /// <summary>
        /// At two seconds per tick, 150 ticks give the code about 300 seconds. The check runs after
        /// incrementing, so the 151st tick stops the timer without polling.
        /// </summary>
        private const int MAX_POLL = 150;
        /// <summary>
        /// Only DispatcherTimer ticks read and write this, and they all run on the UI thread, so a
        /// plain bool is enough to keep async ticks from overlapping.
        /// </summary>
        private bool _isPolling;

        // 操作成功后置为true，供调用方判断
        public bool OperationSuccess { get; private set; }

        public WechatBindDialog(string action, string snCode)
        {
            InitializeComponent();
            _action = action;

            // Any other action string leaves the title and subtitle empty but still requests a
            // code for that action.
            switch (action)
            {
                case "bind":
                    TxtTitle.Text = "绑定公务版授权";
                    TxtSubTitle.Text = "请使用微信扫一扫完成绑定";
                    break;
                case "migrate":
                    TxtTitle.Text = "迁移公务版授权";
                    TxtSubTitle.Text = "请使用已绑定的微信扫码授权迁移";
                    break;
                case "unbind":
                    TxtTitle.Text = "解绑微信";
                    TxtSubTitle.Text = "请使用已绑定的微信扫码确认解绑";
                    break;
            }

            Storyboard spinAnim = (Storyboard)this.FindResource("SpinnerAnimation");
            spinAnim.Begin();

            // Deferred to Loaded so the spinner is visible while the request runs, and so
            // ShowError can touch controls that are already rendered.
            this.Loaded += async (s, e) =>
            {
                // Tutorial mode returns before any request and never starts polling.
                if (GuideRuntime.IsGuideMode)
                {
                    ShowGuideDemoQrCode(action);
                    return;
                }
                try
                {
                    // RequestQrCode blocks on WebClient, so it runs off the UI thread. The await
                    // resumes on the dispatcher, so the lines after it may update controls.
                    var result = await Task.Run(() => RequestQrCode(snCode, action));

                    if (result == null)
                    {
                        ShowError("生成二维码失败，请重试");
                        return;
                    }

                    _token = result.token;
                    // A malformed base64 string throws here. The catch below then reports it with
                    // the network-error prefix.
                    BitmapImage bmp = Base64ToBitmapImage(result.qr_base64);
                    QrCodeImage.Source = bmp;

                    Storyboard fadeOutLoading = (Storyboard)this.FindResource("FadeOutLoading");
                    Storyboard fadeInQr = (Storyboard)this.FindResource("FadeInQr");

                    // The handler is attached before Begin so it is in place when the 0.3-second
                    // fade ends. Only then is the loading panel collapsed and the endless spinner
                    // stopped.
                    fadeOutLoading.Completed += (s2, e2) =>
                    {
                        LoadingPanel.Visibility = Visibility.Collapsed;
                        spinAnim.Stop();
                    };

                    // Both storyboards start together, so the spinner and the QR code crossfade
                    // over the same 0.3 seconds.
                    fadeOutLoading.Begin();
                    fadeInQr.Begin();

                    ShowWaiting("等待扫码");
                    // Polling starts only after a token has been stored.
                    StartPolling();
                }
                catch (Exception ex)
                {
                    ShowError("网络错误: " + ex.Message);
                }
            };
        }

        // ==================== 二维码请求 ====================

        private void ShowGuideDemoQrCode(string action)
        {
            try
            {
                // The fake token is never sent to the server, because no timer is started in this
                // path.
                _token = "GUIDE-WECHAT-" + action;
                LoadingPanel.Visibility = Visibility.Collapsed;
                LoadingPanel.Opacity = 0;
                QrCodeImage.Source = new RALNERA.Qrcode().CreateQrcode("guide-wechat-" + action + "-demo");
                QrCodeImage.Opacity = 1;
                ShowWaiting("教程模式演示二维码，不连接微信服务");
            }
            catch
            {
                LoadingPanel.Visibility = Visibility.Collapsed;
                QrCodeImage.Opacity = 1;
                ShowWaiting("教程模式演示二维码");
            }
        }
        private void ShowWaiting(string text)
        {
            TxtStatusIcon.Text = "";
            TxtStatus.Text = text;
            // Gray 107,114,128 is the same #6B7280 used in the XAML. The dots copy this brush so
            // both read as one line.
            TxtStatus.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(107, 114, 128));
            TxtDots.Foreground = TxtStatus.Foreground;
            TxtDots.Visibility = Visibility.Visible;
            Storyboard dotsAnim = (Storyboard)this.FindResource("DotsAnimation");
            // Calling Begin again restarts the dots cycle from an empty string.
            dotsAnim.Begin();
        }

        private void ShowSuccess(string text)
        {
            StopDotsAnimation();
            TxtStatusIcon.Text = "✓ ";
            TxtStatusIcon.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(16, 185, 129));
            TxtStatus.Text = text;
            TxtStatus.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(16, 185, 129));
            TxtDots.Visibility = Visibility.Collapsed;
            // Cancel is hidden because the dialog closes itself two seconds after success. The ✕
            // button stays visible.
            BtnCancel.Visibility = Visibility.Collapsed;
        }

        private void ShowError(string text)
        {
            StopDotsAnimation();
            TxtStatusIcon.Text = "";
            TxtStatus.Text = text;
            TxtStatus.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(239, 68, 68));
            // Cancel stays visible, and nothing restarts polling, so the user leaves by closing.
            TxtDots.Visibility = Visibility.Collapsed;
        }

        private void StopDotsAnimation()
        {
            try
            {
                Storyboard dotsAnim = (Storyboard)this.FindResource("DotsAnimation");
                dotsAnim.Stop();
                // Stopping the storyboard releases the animated value. Clearing Text keeps
                // leftover dots from showing.
                TxtDots.Text = "";
            }
            catch { }
        }

        // QR 请求结果
        private class QrResult
        {
            public string token;
            public string qr_base64;
        }

        private QrResult RequestQrCode(string snCode, string action)
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    NameValueCollection data = new NameValueCollection();
                    data.Add("sn_code", snCode);
                    data.Add("action", action);

                    byte[] response = client.UploadValues(
                        new Uri(NetWork.baseServer + "/info/wechat_bindurl.php"),
                        "POST", data);

                    string json = Encoding.UTF8.GetString(response);
                    dynamic result = JsonConvert.DeserializeObject(json);

                    // The status is compared as a dynamic value, so a missing field or a non-200
                    // code falls through to the error branch.
                    if (result != null && result.status == 200)
                    {
                        return new QrResult
                        {
                            token = (string)result.token,
                            qr_base64 = (string)result.qr_base64
                        };
                    }
                    else
                    {
                        // This method runs on a worker thread, so the error message must be
                        // marshalled to the dispatcher before it touches a TextBlock.
                        Dispatcher.Invoke(() =>
                        {
                            string err = result?.error ?? "未知错误";
                            ShowError(err);
                        });
                        return null;
                    }
                }
            }
            catch (Exception)
            {
                // Any exception, from the request or from parsing, becomes null. The caller treats
                // null as a failure to generate the code.
                return null;
            }
        }

        // ==================== 轮询 ====================

        private void StartPolling()
        {
            _pollTimer = new DispatcherTimer();
            _pollTimer.Interval = TimeSpan.FromSeconds(2);
            _pollTimer.Tick += PollTick;
            _pollTimer.Start();
        }

        private async void PollTick(object sender, EventArgs e)
        {
            if (_isPolling) return;
            _isPolling = true;
            _pollCount++;

            if (_pollCount > MAX_POLL)
            {
                _pollTimer.Stop();
                ShowError("二维码已过期，请重新操作");
                _isPolling = false;
                return;
            }

            try
            {
                var pollResult = await Task.Run(() => PollStatus(_token));

                // Null means a network error or a non-200 reply. This tick is dropped and the
                // timer keeps going.
                if (pollResult == null) { _isPolling = false; return; }

                string status = pollResult;
                // Any other status string, such as one still waiting for a scan, also leaves the
                // timer running.
                if (status == "success")
                {
                    _pollTimer.Stop();
                    OperationSuccess = true;
                    ShowSuccess("操作成功");

                    // A separate one-shot timer gives the user two seconds to see the success
                    // message before the dialog closes.
                    DispatcherTimer closeTimer = new DispatcherTimer();
                    closeTimer.Interval = TimeSpan.FromSeconds(2);
                    closeTimer.Tick += (s2, e2) =>
                    {
                        closeTimer.Stop();
                        try
                        {
                            // The user may have closed the window during the delay. Setting
                            // DialogResult throws when the window was not opened with ShowDialog,
                            // and the catch absorbs that.
                            if (this.IsLoaded)
                            {
                                DialogResult = true;
                                Close();
                            }
                        }
                        catch { }
                    };
                    closeTimer.Start();
                }
                else if (status == "expired")
                {
                    _pollTimer.Stop();
                    ShowError("二维码已过期，请重新操作");
                }
                else if (status == "failed")
                {
                    _pollTimer.Stop();
                    ShowError("操作失败，请重试");
                }
            }
            catch { }
            finally { _isPolling = false; }
        }

        private string PollStatus(string token)
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    // The token is escaped so that characters in it cannot break the query string.
                    string url = NetWork.baseServer + "/info/wechat_poll.php?token=" +
                                 Uri.EscapeDataString(token);

                    string json = client.DownloadString(url);
                    dynamic result = JsonConvert.DeserializeObject(json);

                    if (result != null && result.status == 200)
                    {
                        return (string)result.poll_status;
                    }
                }
            }
            catch { }
            return null;
        }

        private BitmapImage Base64ToBitmapImage(string base64)
        {
            string data = base64;
            if (data.Contains(","))
                data = data.Substring(data.IndexOf(",") + 1);

            byte[] bytes = Convert.FromBase64String(data);
            BitmapImage img = new BitmapImage();
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream(bytes))
            {
                img.BeginInit();
                // OnLoad decodes the whole image during EndInit, so the MemoryStream can be
                // disposed right after.
                img.CacheOption = BitmapCacheOption.OnLoad;
                img.StreamSource = ms;
                img.EndInit();
            }
            // Freezing makes the bitmap read-only and usable from any thread.
            img.Freeze();
            return img;
        }

        // ==================== 事件 ====================

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws if the left button is no longer down when it runs, so the exception
            // is ignored.
            try { this.DragMove(); } catch { }
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            _pollTimer?.Stop();
            StopDotsAnimation();
            // OperationSuccess stays false here, so the caller sees a cancel.
            DialogResult = false;
            Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            // Also runs when the window closes by another route, such as the success timer, so
            // polling never outlives the dialog.
            _pollTimer?.Stop();
            StopDotsAnimation();
            base.OnClosed(e);
        }
    }
}
