/*
 * Handles paid printing and downloads. createQrcode asks the payment service for a QR code priced
 * at totalPrice, trying up to three times, then shows it, starts a Times countdown and begins
 * polling. The poll worker checks every collected order number every 500 ms until one succeeds,
 * and tags the result according to payType. The completion handler then either shows the result
 * panel or hands the paid order number to paperPhoto. StopAndReset raises isDisposed, which every
 * worker loop and handler checks so late results are dropped, and it clears the orders, the timer
 * and the QR image. createQrcode lowers the flag again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Imaging;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;
using System.Windows.Media.Effects;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace RALNERA {
    public class Pay {
        private BackgroundWorker backgroundWorker;
        private BackgroundWorker bw;
        private NetWork network = new NetWork();
        private Qrcode qrcode = new Qrcode();
        /// <summary>
        /// Orders issued by successful QR requests; each poll round checks all of them.
        /// </summary>
        protected List<string> allPayNo = new List<string>();
        protected int failedTimes = 0;
        public Times times;
        /// <summary>
        /// Set only when payType is 2 and a payment succeeds; passed to
        /// paperPhoto.ProcessSuccessOrder.
        /// </summary>
        public string paySucessNo = "";
        /// <summary>
        /// Keeps the poll loop going; cleared by a success or by StopAndReset.
        /// </summary>
        public bool isContinueQueryPayResult = false;
        public int studentPayNumber = 1000;
        /// <summary>
        /// Decides the prefix of a successful poll result and whether the order number is kept for
        /// paperPhoto.
        /// </summary>
        public int payType = 2;//默认方式：0、拍照小程序支付；1、在线获取原图下载二维码；2、生成文档排版购买
        public PaperPhoto paperPhoto;
        /// <summary>
        /// Passed unchanged to the payment request as the amount.
        /// </summary>
        public string totalPrice = "";
        private Image alipayQrcode;
        private Grid alipayLoading;
        private Border payResult;
        private MainWindow window;
        public TextBlock alipayTimes;
        private RotateTransform alipayLoadingRotate;
        private Crypto crypto = new Crypto();
        /// <summary>
        /// Volatile because StopAndReset writes it on the UI thread while worker threads read it.
        /// </summary>
        private volatile bool isDisposed;
        private string lastQrErrorMessage = "";
        private readonly object payNoLock = new object();
        private volatile int resetGeneration;

        /// <summary>
        /// 初始化生成二维码对象
        /// </summary>
        /// <param name="window">主界面</param>
        /// <param name="alipayQrcode">支付宝二维码容器</param>
        /// <param name="alipayLoading">支付宝加载动画容器</param>
        /// <param name="payResult">支付结果容器</param>
        /// <param name="alipayTimes">支付宝二维码倒数时间容器</param>
        public Pay(MainWindow window, Image alipayQrcode, Grid alipayLoading, Border payResult, TextBlock alipayTimes, RotateTransform alipayLoadingRotate) {
            this.window = window;
            this.alipayQrcode = alipayQrcode;
            this.alipayLoading = alipayLoading;
            this.alipayTimes = alipayTimes;
            this.payResult = payResult;
            this.alipayLoadingRotate = alipayLoadingRotate;
        }

        /// <summary>
        /// 创建支付宝二维码
        /// </summary>
        public void createQrcode() {
            // Re-enables an instance after StopAndReset; without this, a reset instance would drop
            // every later result.
            isDisposed = false;
            ShowQrLoading();
            backgroundWorker = new BackgroundWorker();
            backgroundWorker.WorkerReportsProgress = true;
            backgroundWorker.WorkerSupportsCancellation = true;
            backgroundWorker.DoWork += new DoWorkEventHandler(getAlipayQrcodeUrlForDoWork);
            backgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(updateAlipayQrcodeUI);
            backgroundWorker.RunWorkerAsync();
        }

        private void getAlipayQrcodeUrlForDoWork(object sender, DoWorkEventArgs e) {
            PaymentResponse paymentResponse = null;
            int retries = 3;
            int attempts = 0;
            lastQrErrorMessage = "";

            while (attempts < retries) {
                // Checked before every attempt; returning here leaves e.Result null.
                if (isDisposed) {
                    return;
                }

                paymentResponse = qrcode.GetPrintQrcodeUrl(crypto.getSNCode(), totalPrice);

                if (paymentResponse == null) {
                    lastQrErrorMessage = "支付服务未返回数据。";
                    attempts++;
                    continue;
                }

                if (paymentResponse.status == "success") {
                    e.Result = paymentResponse; // 返回包含 qr_code URL 和 order_no 的整个响应对象
                    // Adding the order changes the count, which stops a poll loop that is already
                    // running.
                    lock (payNoLock) {
                        allPayNo.Add(paymentResponse.order_no);
                    }
                    break;
                }

                lastQrErrorMessage = GetReadablePaymentMessage(paymentResponse);
                failedTimes++;
                attempts++;
                // After three failed attempts e.Result stays null, and the completion handler
                // shows the failure box.
                Thread.Sleep(500);
            }
        }

        private void updateAlipayQrcodeUI(object sender, RunWorkerCompletedEventArgs e) {
            // Results that arrive after a reset are dropped so the cleared screen stays as it is.
            if (isDisposed) {
                return;
            }

            if (e.Result == null) {
                HideQrLoading();
                ShowPaymentLoadFailure();
                return;
            }

            PaymentResponse paymentResponse = e.Result as PaymentResponse;
            string qrUrl = paymentResponse == null ? "" : paymentResponse.qr_code;

            // Only an http or https URL is drawn; anything else is shown as a failure using the
            // reply's message.
            if (paymentResponse != null && !string.IsNullOrWhiteSpace(qrUrl) &&
                (qrUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
                 qrUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase))) {
                BitmapImage bitImg = qrcode.CreateQrcode(qrUrl);
                alipayQrcode.Source = bitImg;
                HideQrLoading();
                if (times != null) {
                    times.stopCountTimeDown();
                }
                // The old countdown is stopped before a new one is built over this instance, so
                // only one runs.
                times = new Times(this);
                times.countTimeDown();
                queryPayResult();
            } else {
                HideQrLoading();
                lastQrErrorMessage = GetReadablePaymentMessage(paymentResponse);
                ShowPaymentLoadFailure();
            }
        }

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
        /// 查询支付结果
        /// </summary>
        public void queryPayResult() {
            if (isDisposed) {
                return;
            }

            bw = new BackgroundWorker();
            // Progress is not reported; the whole outcome is delivered in the completion result.
            bw.WorkerReportsProgress = false;
            bw.WorkerSupportsCancellation = true;
            bw.DoWork += new DoWorkEventHandler(queryResult);
            bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(updateResultUI);
            bw.RunWorkerAsync();
        }

        private void queryResult(object sender, DoWorkEventArgs e) {
            this.isContinueQueryPayResult = true;
            string payResult = "";
            // Snapshot of the order count; a new order or a reset ends this loop.
            int nums = allPayNo.Count;
            int generation = resetGeneration;
            while (this.isContinueQueryPayResult) {
                if (isDisposed || generation != resetGeneration || nums != allPayNo.Count) {
                    break; //增加或改变了新的订单号停止执行
                }
                else {
                    string[] orders;
                    lock (payNoLock) {
                        orders = allPayNo.ToArray();
                    }
                    for (int i = 0; i < orders.Length; i++) {
                        // Reset before each check, so the result stays empty unless this round
                        // finds a paid order.
                        e.Result = "";
                        payResult = network.queryPayResult(orders[i]);
                        if (payResult == "success") {
                            // Example: with payType 2, a paid order yields "PPsuccess" and its
                            // number is stored in paySucessNo. A payType outside 0 to 2 leaves the
                            // result empty but still ends the loop.
                            if (payType == 0) {//拍照小程序支付
                                e.Result = "P" + payResult;
                            }
                            else if (payType == 1) {//在线获取原图下载二维码
                                e.Result = "O" + payResult;
                            }
                            else if (payType == 2) {//生成文档排版购买
                                e.Result = "PP" + payResult;
                                paySucessNo = orders[i];//生成包含订单号的图片
                            }
                            if (generation == resetGeneration) {
                                isContinueQueryPayResult = false;
                            }

                            break;
                        }
                    }
                    // A 500 ms pause between full rounds over all orders.
                    Thread.Sleep(500);
                }
            }
        }

        private void updateResultUI(object sender, RunWorkerCompletedEventArgs e) {
            if (isDisposed) {
                return;
            }

            // "Psuccess" shows the result panel; an empty result, such as one from a reset or a
            // newer order, changes nothing.
            if ((string)e.Result == "Psuccess") {
                payResult.Visibility = Visibility.Visible;
                if (times != null) {
                    times.stopCountTimeDown();
                }
            }
            else if ((string)e.Result == "PPsuccess") {//整体文档排版购买模式，支付成功一定要生成照片
                if (times != null) {
                    times.stopCountTimeDown();
                }
                // paperPhoto is null after StopAndReset, so there is nothing to process then.
                if (paperPhoto != null) {
                    paperPhoto.ProcessSuccessOrder(paySucessNo);
                }
            }
        }

        /// <summary>
        /// 刷新支付宝二维码
        /// </summary>
        public void reFreshQrcode() {
            // The countdown label goes back to its starting text before the new request.
            alipayTimes.Text = "5分00秒";
            createQrcode();
        }

        private void ShowQrLoading() {
            if (alipayLoading != null) {
                alipayLoading.Visibility = Visibility.Visible;
            }
            StartSpinner(alipayLoadingRotate);
        }

        private void HideQrLoading() {
            if (alipayLoading != null) {
                alipayLoading.Visibility = Visibility.Hidden;
            }
            StopSpinner(alipayLoadingRotate);
        }

        private static void StartSpinner(RotateTransform rotateTransform) {
            if (rotateTransform == null) {
                return;
            }

            // One full turn per second, repeated until StopSpinner removes the animation.
            rotateTransform.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation {
                From = 0,
                To = 360,
                Duration = new Duration(TimeSpan.FromSeconds(1)),
                RepeatBehavior = RepeatBehavior.Forever
            });
        }

        private static void StopSpinner(RotateTransform rotateTransform) {
            if (rotateTransform == null) {
                return;
            }

            // Passing null removes the running animation, and setting the angle to 0 leaves the
            // spinner upright.
            rotateTransform.BeginAnimation(RotateTransform.AngleProperty, null);
            rotateTransform.Angle = 0;
        }

        public void StopAndReset() {
            isDisposed = true;
            resetGeneration++;
            isContinueQueryPayResult = false;

            if (times != null) {
                times.stopCountTimeDown();
                times = null;
            }

            // Unhooks the handlers so a worker that is still finishing cannot call back; any
            // exception is swallowed so the reset always continues.
            try {
                if (backgroundWorker != null) {
                    backgroundWorker.DoWork -= getAlipayQrcodeUrlForDoWork;
                    backgroundWorker.RunWorkerCompleted -= updateAlipayQrcodeUI;
                }
            } catch {
            }

            try {
                if (bw != null) {
                    bw.DoWork -= queryResult;
                    bw.RunWorkerCompleted -= updateResultUI;
                }
            } catch {
            }

            HideQrLoading();

            if (alipayQrcode != null) {
                alipayQrcode.Source = null;
            }

            if (alipayTimes != null) {
                alipayTimes.Text = "5分00秒";
            }

            // Clearing the list changes its count, which also ends a poll loop still running; the
            // failure count and pending order are reset with it.
            lock (payNoLock) {
                allPayNo.Clear();
            }
            paySucessNo = "";
            failedTimes = 0;
            paperPhoto = null;
        }
    }
}
