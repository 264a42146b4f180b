/*
 * Sells licence upgrades. CreateQrcode asks the payment service for a QR code on a background
 * worker, trying up to three times. On success it draws the code, restarts the countdown and calls
 * queryPayResult. The poll worker checks every order number collected so far until one reports
 * success, then syncs the licence, refreshes the user identity and emails the sale details.
 * UI-thread handlers swap the payment panel for a result panel whose wording depends on
 * active.userType. Each new QR request adds an order number, which makes any older poll loop stop,
 * so only the newest one keeps running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Controls.Primitives;
using System.Windows.Controls;
using System.Drawing.Imaging;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using System.Windows.Media.Animation;

namespace RALNERA {
    internal class ActivePay {
        private Active active;
        private BackgroundWorker backgroundWorker;
        /// <summary>
        /// Poll worker; replaced with a new instance each time queryPayResult runs.
        /// </summary>
        private BackgroundWorker bw;
        private NetWork netWork = new NetWork();
        private Crypto crypto = new Crypto();
        private Qrcode qrcode = new Qrcode();
        private FileOperate fo = new FileOperate();
        private string license_type;
        private string body;
        private string subject = "有新激活用户";
        /// <summary>
        /// Counts service replies that came back with a status other than success; null replies are
        /// not counted.
        /// </summary>
        protected int failedTimes = 0;
        /// <summary>
        /// Every order number issued since construction. Nothing here clears it, so each poll round
        /// covers all earlier codes too.
        /// </summary>
        protected List<string> allActivePayNo;
        private TimesForActive times;
        private MainWindow window;
        /// <summary>
        /// Written on the worker thread and read by the UI handlers after the worker completes.
        /// </summary>
        private string lastQrErrorMessage = "";

        public ActivePay(Active active, MainWindow window) {
            this.active = active;
            this.window = window;
            //初始化集合
            allActivePayNo = new List<string>();
        }

        /// <summary>
        /// 创建支付二维码
        /// </summary>
        /// <param name="license_type"></param>
        public void CreateQrcode(string license_type) {
            // In guide mode no payment request is made and the screen is left as it is.
            if (GuideRuntime.IsGuideMode) {
                return;
            }

            // Kept so reFreshQrcode can request the same product again.
            this.license_type = license_type;
            backgroundWorker = new BackgroundWorker();
            backgroundWorker.WorkerReportsProgress = true;
            backgroundWorker.WorkerSupportsCancellation = true;
            backgroundWorker.DoWork += new DoWorkEventHandler(getActiveQrcodeUrlForDoWork);
            backgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(updateActiveQrcodeUI);
            backgroundWorker.RunWorkerAsync();
        }

        private void getActiveQrcodeUrlForDoWork(object sender, DoWorkEventArgs e) {
            PaymentResponse paymentResponse = null;
            int retries = 3;
            int attempts = 0;
            // Cleared at the start so a message from an earlier run cannot reach this run's
            // failure box.
            lastQrErrorMessage = "";

            while (attempts < retries) {
                paymentResponse = qrcode.GetActiveQrcodeUrl(license_type, crypto.getSNCode());

                // A null reply uses up an attempt, but it skips the 500 ms pause and does not
                // count toward failedTimes.
                if (paymentResponse == null) {
                    lastQrErrorMessage = "支付服务未返回数据。";
                    attempts++;
                    continue;
                }

                if (paymentResponse.status == "success") {
                    e.Result = paymentResponse;
                    // The order number is recorded only on success. Adding it changes the list
                    // count, which ends any poll loop already running.
                    allActivePayNo.Add(paymentResponse.order_no);
                    break;
                }

                lastQrErrorMessage = GetReadablePaymentMessage(paymentResponse);
                failedTimes++;
                attempts++;
                // Example: null, then two failed replies uses all three attempts. e.Result stays
                // null and the completion handler shows the last message.
                Thread.Sleep(500);
            }
        }

        private void updateActiveQrcodeUI(object sender, RunWorkerCompletedEventArgs e) {
            // A null result means all three attempts failed.
            if (e.Result == null) {
                active.Active_loading.Visibility = Visibility.Hidden;
                ShowPaymentLoadFailure();
                return;
            }

            PaymentResponse paymentResponse = e.Result as PaymentResponse;
            string qrCode = paymentResponse == null ? "" : paymentResponse.qr_code;

            // Only an http or https URL is drawn. An empty or other value counts as a failure,
            // with the message taken from the reply.
            if (paymentResponse != null && !string.IsNullOrWhiteSpace(qrCode) &&
                (qrCode.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
                 qrCode.StartsWith("http://", StringComparison.OrdinalIgnoreCase))) {
                BitmapImage bitImg = qrcode.CreateQrcode(qrCode);
                active.Active_Qrcode.Source = bitImg;
                active.Active_loading.Visibility = Visibility.Hidden;
                // The old countdown is stopped first so that only one timer drives Active_time.
                if (times != null) {
                    times.stopCountTimeDown();
                }
                times = new TimesForActive(active, active.Active_time);
                times.countTimeDown();
                // Polling begins only once a code is on screen.
                queryPayResult();
            } else {
                active.Active_loading.Visibility = Visibility.Hidden;
                lastQrErrorMessage = GetReadablePaymentMessage(paymentResponse);
                ShowPaymentLoadFailure();
            }
        }

        /// <summary>
        /// Picks a message in priority order: the reply's msg, then the message stored by earlier
        /// attempts, then a generic default. For example, a null reply after "no data" returns that
        /// stored text.
        /// </summary>
        private string GetReadablePaymentMessage(PaymentResponse paymentResponse) {
            if (paymentResponse == null) {
                if (!string.IsNullOrWhiteSpace(lastQrErrorMessage)) {
                    return lastQrErrorMessage;
                }
                return "支付服务未返回有效结果。";
            }

            if (!string.IsNullOrWhiteSpace(paymentResponse.msg)) {
                return paymentResponse.msg;
            }

            if (!string.IsNullOrWhiteSpace(lastQrErrorMessage)) {
                return lastQrErrorMessage;
            }

            return "支付服务未返回可用二维码。";
        }

        private void ShowPaymentLoadFailure() {
            // With no stored detail, the generic text also points to online support; otherwise the
            // detail is appended after a blank line.
            MsgBox.Show(
                string.IsNullOrWhiteSpace(lastQrErrorMessage)
                    ? "获取二维码失败，请检查网络后重试；若仍失败，请联系在线客服。"
                    : "获取二维码失败，请检查网络后重试。\n\n详细信息：" + lastQrErrorMessage,
                "异常",
                MessageBoxButton.OK,
                MessageBoxImage.Error
            );
        }

        /// <summary>
        /// 点击刷新
        /// </summary>
        public void reFreshQrcode() {
            if (GuideRuntime.IsGuideMode) {
                return;
            }

            // The loading overlay is shown before the new request; updateActiveQrcodeUI hides it
            // on both success and failure.
            active.Active_loading.Visibility = Visibility.Visible;
            this.CreateQrcode(license_type);
        }

        /// <summary>
        /// 查询支付结果
        /// </summary>
        public void queryPayResult() {
            if (GuideRuntime.IsGuideMode) {
                return;
            }

            // ProgressChanged lets the result panel switch as soon as payment is found, while the
            // licence sync and email still run on the worker.
            bw = new BackgroundWorker();
            bw.WorkerReportsProgress = true;
            bw.WorkerSupportsCancellation = true;
            bw.DoWork += new DoWorkEventHandler(queryResult);
            bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(updateResultUI);
            bw.ProgressChanged += new ProgressChangedEventHandler(updatePayResultUi);
            bw.RunWorkerAsync();
        }

        private void queryResult(object sender, DoWorkEventArgs e) {
            bool isContinueQueryPayResult = true;
            string payResult = "";
            // Snapshot of the order count; the loop runs only while no new order has been added.
            int nums = allActivePayNo.Count;
            while (isContinueQueryPayResult) {
                // A refresh adds an order, so this loop exits with e.Result null and
                // updateResultUI does nothing. The poll started for the new code takes over.
                if (nums != allActivePayNo.Count) {
                    break; //增加或改变了新的订单号停止执行
                }
                else {
                    // Every recorded order is checked on each round, so paying an earlier,
                    // still-displayed code is still detected.
                    for (int i = 0; i < allActivePayNo.Count; i++) {
                        payResult = netWork.queryPayResult(allActivePayNo[i]);
                        if (payResult == "success") {
                            // The "A" prefix marks an activation result; updateResultUI matches it
                            // against "Asuccess".
                            e.Result = "A" + payResult;
                            isContinueQueryPayResult = false;
                            bw.ReportProgress(1);

                            // 支付成功，立即与服务器同步授权状态
                            window.licenseManager.SyncWithServerAsync(true, null).Wait();
                            window.UpdateUserIdentity();

                            // 确定升级商品文本
                            string productDesc = "未知版本";
                            // userType picks the product label, and values other than 5, 3, 2 and
                            // 1 keep the unknown label. For 1, dayPassSubTier 0 and 2 have their
                            // own labels and any other value falls to the third.
                            switch (active.userType) {
                                case 5:
                                    productDesc = "算力拓展包 (99元/1500点)";
                                    break;
                                case 3:
                                    productDesc = "公务版 (599元/永久)";
                                    break;
                                case 2:
                                    productDesc = "永久专业版 (265元)";
                                    break;
                                case 1:
                                    if (active.dayPassSubTier == 0) productDesc = "1天专业版基础包 (9.9元/120张)";
                                    else if (active.dayPassSubTier == 2) productDesc = "1天专业版畅享包 (29.9元/500张)";
                                    else productDesc = "1天专业版超值包 (19.9元/300张)";
                                    break;
                            }

                            // 在线激活成功后给作者发邮件
                            string title = "有新激活用户 - " + productDesc;
                            string content = "";
                            content += "<b>【订单号】</b>" + allActivePayNo[i] + "<br />";
                            content += "<b>【电脑名】</b>" + crypto.getComputerName() + "<br />";
                            content += "<b>【SNCode】</b>" + crypto.getSNCode() + "<br />";
                            content += "<b>【购买版本】</b><span style='color:red; font-weight:bold;'>" + productDesc + "</span><br />";
                            content += "<b>【当前状态】</b>" + window.licenseManager.GetDisplayInfo(ProfileInfoType.IdentityName) + "<br />";

                            // One send plus up to three retries, so at most four sends. Sending
                            // stops at the first true result.
                            int sendCount = 3;
                            bool isSend = netWork.sendEmailContenttoServer(title, content);
                            while (sendCount > 0 && !isSend) {
                                sendCount--;
                                isSend = netWork.sendEmailContenttoServer(title, content);
                            }
                            // The break leaves the for loop, and the cleared flag ends the while
                            // loop, so the worker completes with "Asuccess".
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Raised on the UI thread by ReportProgress(1), before the worker finishes its licence
        /// sync and email.
        /// </summary>
        private void updatePayResultUi(object sender, ProgressChangedEventArgs e) {
            active.PaySNInfo.Visibility = Visibility.Hidden;
            active.PaySNTips.Visibility = Visibility.Hidden;
            active.PayResultInfo.Visibility = Visibility.Visible;

            if (active.userType == 5) {
                active.PayResultTitle.Text = "算力拓展包已生效";
                active.PayResultSubtitle.Text = "获赠 1,500 点云端计算节点，即刻畅用";
            } else if (active.userType == 3) {
                active.PayResultTitle.Text = "已升级至政务公务版";
                active.PayResultSubtitle.Text = "政校企专属标识 · 尊享旗舰级优先算力";
            } else if (active.userType == 2) {
                active.PayResultTitle.Text = "已升级至永久专业版";
                active.PayResultSubtitle.Text = "专家兜底支持 · 专属专属客服通道";
            } else {
                active.PayResultTitle.Text = "可用额度已补充";
                active.PayResultSubtitle.Text = "扣费前置阻断已解除，保障您的处理流不断";
            }

            // 根据当前业务身份展示入口选项
            if (window.licenseManager._currentProfile.IdentityType >= 3) {
                active.BtnInvoice.Visibility = Visibility.Visible;
                active.BtnHome.Visibility = Visibility.Collapsed;
                window.AplayBillMenu.Visibility = Visibility.Visible;
            } else {
                active.BtnInvoice.Visibility = Visibility.Collapsed;
                active.BtnHome.Visibility = Visibility.Visible;
                window.AplayBillMenu.Visibility = Visibility.Collapsed;
            }

            // Stopping the countdown keeps its expiry from acting on a code that has already been
            // paid.
            if (times != null) {
                times.stopCountTimeDown();
            }
        }

        private void updateResultUI(object sender, RunWorkerCompletedEventArgs e) {
            // Any other result, including null from a poll that an added order interrupted, leaves
            // the screen untouched.
            if ((string)e.Result == "Asuccess") {
                active.PaySNInfo.Visibility = Visibility.Hidden;
                active.PaySNTips.Visibility = Visibility.Hidden;
                active.PayResultInfo.Visibility = Visibility.Visible;

                if (active.userType == 5) {
                    active.PayResultTitle.Text = "算力拓展包已生效";
                    active.PayResultSubtitle.Text = "获赠 1,500 点云端计算节点，即刻畅用";
                } else if (active.userType == 3) {
                    active.PayResultTitle.Text = "已升级至政务公务版";
                    active.PayResultSubtitle.Text = "政校企专属标识 · 尊享旗舰级优先算力";
                } else if (active.userType == 2) {
                    active.PayResultTitle.Text = "已升级至永久专业版";
                    active.PayResultSubtitle.Text = "专家兜底支持 · 专属专属客服通道";
                } else {
                    active.PayResultTitle.Text = "可用额度已补充";
                    active.PayResultSubtitle.Text = "扣费前置阻断已解除，保障您的处理流不断";
                }

                if (times != null) {
                    times.stopCountTimeDown();
                }

                // The confirmation box comes after the result panel has been set again for the
                // final state.
                MsgBox.Show("授权已激活！感谢您的支持。", "激活成功", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
    }
}
